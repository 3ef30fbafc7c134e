using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace WelbeNo.Core;

/// <summary>
/// Rewrites an H.264 sequence parameter set by walking it field by field and writing
/// it back, raising the level and reference count and, when asked, declaring that
/// frames are never reordered, so a decoder need not hold frames back.
/// </summary>
public static class AvcSpsPatcher
{
	/// <summary>
	/// The level written into a rewritten SPS.
	/// </summary>
	private const int LowDelayLevel = 60;

	/// <summary>
	/// The reference frame count written into a rewritten SPS when the source declares fewer.
	/// </summary>
	private const int LowDelayDpb = 16;

	/// <summary>
	/// Raises the level and the reference frame count, leaving reordering as declared.
	/// Returns the SPS unchanged when it is not one or cannot be parsed.
	/// </summary>
	public static byte[] PatchDpb(byte[] sps)
	{
		ArgumentNullException.ThrowIfNull(sps);
		if (sps.Length < 4 || (sps[0] & 0x1F) != 7)
		{
			return sps;
		}

		return TryRewrite(sps, forbidReordering: false) ?? sps;
	}

	/// <summary>
	/// Like <see cref="PatchDpb"/>, but also writes a bitstream restriction that declares
	/// zero reorder frames, adding a VUI when the source had none. Falls back to
	/// <see cref="PatchDpb"/> when that rewrite fails.
	/// </summary>
	public static byte[] PatchForLowDelay(byte[] sps)
	{
		ArgumentNullException.ThrowIfNull(sps);
		if (sps.Length < 4 || (sps[0] & 0x1F) != 7)
		{
			return sps;
		}

		// If the low-delay rewrite fails, the caller still gets the DPB-only rewrite, and failing
		// that the original bytes.
		return TryRewrite(sps, forbidReordering: true) ?? PatchDpb(sps);
	}

	private static byte[]? TryRewrite(byte[] sps, bool forbidReordering)
	{
		try
		{
			var walker = new SpsWalker(Unescape(sps), SpsMode.Rewrite, forbidReordering);
			walker.Walk();
			// The NAL header byte is kept as it was and left out of escaping, since Unescape
			// starts after it.
			byte header = sps[0];
			byte[] escaped = Escape(walker.Output());
			var result = new byte[1 + escaped.Length];
			result[0] = header;
			((ReadOnlySpan<byte>)escaped).CopyTo(result.AsSpan(1));
			return result;
		}
		catch (Exception exception) when (exception is IndexOutOfRangeException or ArgumentOutOfRangeException or InvalidDataException)
		{
			return null;
		}
	}

	/// <summary>
	/// Reads the fields of an SPS that matter here without changing anything.
	/// </summary>
	public static AvcSpsSummary Describe(byte[] sps)
	{
		ArgumentNullException.ThrowIfNull(sps);
		if (sps.Length < 4 || (sps[0] & 0x1F) != 7)
		{
			throw new InvalidDataException("Not an SPS NAL unit.");
		}

		try
		{
			var walker = new SpsWalker(Unescape(sps), SpsMode.Read, forbidReordering: false);
			walker.Walk();
			return walker.Summary();
		}
		catch (Exception exception) when (exception is IndexOutOfRangeException or ArgumentOutOfRangeException)
		{
			throw new InvalidDataException("Truncated SPS.", exception);
		}
	}

	private static byte[] Unescape(byte[] nal)
	{
		var rbsp = new List<byte>(nal.Length);
		int zeroRun = 0;
		for (int i = 1; i < nal.Length; i++)
		{
			byte value = nal[i];
			if (zeroRun >= 2 && value == 0x03)
			{
				zeroRun = 0;
				continue;
			}

			rbsp.Add(value);
			zeroRun = value == 0x00 ? zeroRun + 1 : 0;
		}

		return rbsp.ToArray();
	}

	private static byte[] Escape(byte[] rbsp)
	{
		var result = new List<byte>(rbsp.Length + 4);
		int zeroRun = 0;
		foreach (byte value in rbsp)
		{
			// An escape byte goes before any byte of 0x03 or less that follows two zeros, so the
			// rewritten SPS cannot contain a start code.
			if (zeroRun >= 2 && value <= 0x03)
			{
				result.Add(0x03);
				zeroRun = 0;
			}

			result.Add(value);
			zeroRun = value == 0x00 ? zeroRun + 1 : 0;
		}

		return result.ToArray();
	}

	private enum SpsMode
	{
		Read,
		Rewrite,
	}

	/// <summary>
	/// The read and write paths share one walk: in Read mode every Write is a no-op, so fields are
	/// parsed the same way whichever mode is used.
	/// </summary>
	private sealed class SpsWalker(byte[] rbsp, SpsMode mode, bool forbidReordering)
	{
		private readonly bool _rewrite = mode == SpsMode.Rewrite;
		private readonly List<bool> _out = [];
		private int _position;
		private int _profile, _level, _refs, _widthMbs, _heightUnits;
		private bool _vui;
		private bool? _fullRange;
		private int? _matrix, _reorder, _dpb;

		public void Walk()
		{
			// Profile 66 still flows through this walker, because the MBAFF and frame-size
			// fields after the constraints byte are common; only the optional-tools block
			// which follows it is skipped, at the end of the branch below.
			_profile = Copy(8);
			Copy(8);
			_level = Read(8);
			// The level is raised along with the reference count, so that the larger
			// buffer stays within what the declared level allows.
			Write(8, _rewrite ? LowDelayLevel : _level);
			CopyUe();
			int chromaFormat;
			switch (_profile)
			{
				// Only these high profiles carry the chroma format, bit depths and scaling
				// matrices.
				case 44:
				case 83:
				case 86:
				case 100:
				case 110:
				case 118:
				case 122:
				case 128:
				case 134:
				case 135:
				case 138:
				case 139:
				case 244:
					chromaFormat = CopyUe();
					if (chromaFormat == 3)
					{
						Copy(1);
					}

					CopyUe();
					CopyUe();
					Copy(1);
					if (Copy(1) == 1)
					{
						// Twelve lists with 4:4:4 chroma, otherwise eight; the first six are 4x4
						// and the rest 8x8.
						int lists = chromaFormat == 3 ? 12 : 8;
						for (int index = 0; index < lists; index++)
						{
							if (Copy(1) != 1)
							{
								continue;
							}

							CopyScalingList(index < 6 ? 16 : 64);
						}
					}

					break;

				default:
					break;
			}

			CopyUe();
			int pocType = CopyUe();
			// POC type 2 carries no further fields, so it falls through with nothing read.
			switch (pocType)
			{
				case 0:
					CopyUe();
					break;
				case 1:
					Copy(1);
					CopySe();
					CopySe();
					int cycle = CopyUe();
					// The cycle length is bounded at 255 so a corrupt value cannot make the loop
					// run for a very long time.
					if (cycle > 255)
					{
						throw new InvalidDataException("POC cycle too long.");
					}

					for (int index = 0; index < cycle; index++)
					{
						CopySe();
					}

					break;
			}

			// The reference count is read and written apart from Copy, so it can be raised to 16
			// without lowering a larger source value.
			_refs = ReadUe();
			WriteUe(_rewrite ? Math.Max(_refs, LowDelayDpb) : _refs);
			Copy(1);
			_widthMbs = CopyUe() + 1;
			_heightUnits = CopyUe() + 1;
			// frame_mbs_only_flag of zero is followed by the MBAFF flag.
			if (Copy(1) == 0)
			{
				Copy(1);
			}

			Copy(1);
			if (Copy(1) == 1)
			{
				for (int index = 0; index < 4; index++)
				{
					CopyUe();
				}
			}

			_vui = Read(1) == 1;
			// The VUI flag is set if the source had a VUI or if a restriction has to be added.
			Write(1, _vui || forbidReordering ? 1 : 0);
			if (_vui)
			{
				WalkVui();
			}
			else if (forbidReordering)
			{
				WriteVuiWithOnlyRestriction();
			}
		}

		private void WalkVui()
		{
			// Aspect ratio idc 255 is the extended SAR, which carries a 16-bit width and height.
			if (Copy(1) == 1 && Copy(8) == 255)
			{
				Copy(16);
				Copy(16);
			}

			if (Copy(1) == 1)
			{
				Copy(1);
			}

			if (Copy(1) == 1)
			{
				Copy(3);
				_fullRange = Copy(1) == 1;
				if (Copy(1) == 1)
				{
					Copy(8);
					Copy(8);
					_matrix = Copy(8);
				}
			}

			if (Copy(1) == 1)
			{
				CopyUe();
				CopyUe();
			}

			if (Copy(1) == 1)
			{
				Copy(32);
				Copy(32);
				Copy(1);
			}

			bool hrdParams = Copy(1) == 1;
			if (hrdParams)
			{
				CopyHrd();
			}

			bool nalHrd = Copy(1) == 1;
			if (nalHrd)
			{
				CopyHrd();
			}

			if (hrdParams || nalHrd)
			{
				Copy(1);
			}

			Copy(1);
			// The restriction is read rather than copied, because it may be rewritten or added to
			// below.
			bool contained = Read(1) == 1;
			int motionVectorsOverBoundaries = 1;
			int maxBytesPerPicDenom = 2;
			int maxBitsPerMbDenom = 1;
			int log2MaxMvLengthHorizontal = 16;
			int log2MaxMvLengthVertical = 16;
			// When the source has no restriction, these defaults fill the restriction that is
			// written from scratch.
			int maxDecFrameBuffering = LowDelayDpb;
			if (contained)
			{
				motionVectorsOverBoundaries = Read(1);
				maxBytesPerPicDenom = ReadUe();
				maxBitsPerMbDenom = ReadUe();
				log2MaxMvLengthHorizontal = ReadUe();
				log2MaxMvLengthVertical = ReadUe();
				_reorder = ReadUe();
				_dpb = maxDecFrameBuffering = ReadUe();
			}

			if (!forbidReordering)
			{
				Write(1, contained ? 1 : 0);
				if (contained)
				{
					Write(1, motionVectorsOverBoundaries);
					WriteUe(maxBytesPerPicDenom);
					WriteUe(maxBitsPerMbDenom);
					WriteUe(log2MaxMvLengthHorizontal);
					WriteUe(log2MaxMvLengthVertical);
					// _reorder is always set whenever contained is true, since both are read in
					// the same block.
					WriteUe(_reorder!.Value);
					WriteUe(Math.Max(maxDecFrameBuffering, Math.Max(_refs, LowDelayDpb)));
				}

				return;
			}

			// With reordering forbidden the restriction is always written: no reorder
			// frames, and a buffer at least as large as the references need.
			Write(1, 1);
			Write(1, motionVectorsOverBoundaries);
			WriteUe(maxBytesPerPicDenom);
			WriteUe(maxBitsPerMbDenom);
			WriteUe(log2MaxMvLengthHorizontal);
			WriteUe(log2MaxMvLengthVertical);
			WriteUe(0);
			WriteUe(Math.Max(maxDecFrameBuffering, Math.Max(_refs, LowDelayDpb)));
		}

		/// <summary>
		/// The whole VUI, for a source that omitted it: every optional section's
		/// presence flag zero and the bitstream restriction flag one, with the restriction
		/// written whole rather than an aspect ratio invented to carry one flag.
		/// </summary>
		private void WriteVuiWithOnlyRestriction()
		{
			// The eight optional VUI sections are marked absent: aspect ratio, overscan, video
			// signal, chroma location, timing, NAL and VCL HRD, and picture structure.
			for (int index = 0; index < 8; index++)
			{
				Write(1, 0);
			}

			Write(1, 1);
			Write(1, 1);
			// These are the default restriction values: bytes per picture denom 2, bits per
			// macroblock denom 1, and 16 for both motion vector lengths.
			WriteUe(2);
			WriteUe(1);
			WriteUe(LowDelayDpb);
			WriteUe(LowDelayDpb);
			WriteUe(0);
			WriteUe(Math.Max(_refs, LowDelayDpb));
		}

		private void CopyHrd()
		{
			int cpbCount = CopyUe() + 1;
			// The CPB count is capped at 32 so a corrupt count cannot drive an unbounded loop.
			if (cpbCount > 32)
			{
				throw new InvalidDataException("Too many CPB specifications.");
			}

			Copy(4);
			Copy(4);
			for (int index = 0; index < cpbCount; index++)
			{
				CopyUe();
				CopyUe();
				Copy(1);
			}

			Copy(5);
			Copy(5);
			Copy(5);
			Copy(5);
		}

		private void CopyScalingList(int size)
		{
			const int defaultScale = 8;
			int lastScale = 8, nextScale = defaultScale;
			for (int index = 0; index < size; index++)
			{
				if (nextScale != 0)
				{
					int delta = CopySe();
					// A next scale of zero stops reading deltas, and the rest of the list repeats
					// the last scale.
					nextScale = (lastScale + delta + 256) % 256;
				}

				lastScale = nextScale == 0 ? lastScale : nextScale;
			}
		}

		public AvcSpsSummary Summary() => new(_profile, _level, _refs, _widthMbs, _heightUnits,
											_vui, _fullRange, _matrix, _reorder, _dpb);

		public byte[] Output()
		{
			// The trailing stop bit is added, and the output is padded with zeros to a whole byte.
			var bits = new List<bool>(_out) { true };
			while (bits.Count % 8 != 0)
			{
				bits.Add(false);
			}

			var result = new byte[bits.Count / 8];
			for (int index = 0; index < bits.Count; index++)
			{
				if (bits[index])
				{
					result[index / 8] |= (byte)(0x80 >> index % 8);
				}
			}

			return result;
		}

		private int Bit()
		{
			// Reading past the end throws IndexOutOfRangeException, which the callers turn into a
			// fallback or InvalidDataException.
			int value = rbsp[_position >> 3] >> 7 - (_position & 7) & 1;
			_position++;
			return value;
		}

		private int Read(int count)
		{
			long value = 0;
			for (int index = 0; index < count; index++)
			{
				value = value << 1 | (uint)Bit();
			}

			return (int)value;
		}

		private int ReadUe()
		{
			int leadingZeros = 0;
			while (Bit() == 0)
			{
				if (++leadingZeros > 31)
				{
					throw new InvalidDataException("Exp-Golomb code too long.");
				}
			}

			// For example, 0001001 has three leading zeros and a suffix of 1, giving 7 + 1 = 8.
			return leadingZeros == 0 ? 0 : (int)((1L << leadingZeros) - 1 + Read(leadingZeros));
		}

		private void Write(int count, int value)
		{
			if (!_rewrite)
			{
				return;
			}

			for (int index = count - 1; index >= 0; index--)
			{
				_out.Add(((value >> index) & 1) == 1);
			}
		}

		private void WriteUe(int value)
		{
			if (!_rewrite)
			{
				return;
			}

			// For example, 3 is coded as 100, three bits, so it is written as 00100.
			uint code = (uint)(value + 1);
			int bits = 32 - BitOperations.LeadingZeroCount(code);
			for (int index = 0; index < bits - 1; index++)
			{
				_out.Add(false);
			}

			for (int index = bits - 1; index >= 0; index--)
			{
				_out.Add(((code >> index) & 1) == 1);
			}
		}

		private int Copy(int count)
		{
			int value = Read(count);
			Write(count, value);
			return value;
		}

		private int CopyUe()
		{
			int value = ReadUe();
			WriteUe(value);
			return value;
		}

		private int CopySe()
		{
			int coded = CopyUe();
			// Odd codes map to positive values and even codes to negative ones: 1 gives 1, 2 gives
			// -1 and 3 gives 2.
			return (coded & 1) == 1 ? (coded + 1) / 2 : -(coded / 2);
		}
	}
}
