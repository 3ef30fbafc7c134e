using System;
using System.Collections.Generic;

namespace WelbeNo.Core;

/// <summary>
/// Reads just enough of an H.264 slice header to tell whether a NAL unit
/// carries an intra slice.
/// </summary>
public static class AvcSliceParser
{
	private const int NalSliceNonIdr = 1;
	private const int NalSliceIdr = 5;

	/// <summary>
	/// Whether the NAL unit is an IDR slice, or a non-IDR slice whose slice_type is I.
	/// A header that will not parse counts as not intra.
	/// </summary>
	public static bool IsIntraSlice(ReadOnlySpan<byte> nal)
	{
		if (nal.Length < 2)
		{
			return false;
		}

		int nalType = nal[0] & 0x1F;
		if (nalType == NalSliceIdr)
		{
			return true;
		}

		if (nalType != NalSliceNonIdr)
		{
			return false;
		}

		try
		{
			// Slice header fields are read after the one-byte NAL header, with
			// emulation-prevention bytes removed so the bit positions match the raw payload.
			var reader = new BitReader(RemoveEmulationPrevention(nal[1..]));
			// first_mb_in_slice is skipped; only slice_type matters here.
			reader.ReadUnsignedExpGolomb();
			ulong sliceType = reader.ReadUnsignedExpGolomb();
			// Slice types 2 and 7 are both I; 7 tells the decoder that every slice of the picture
			// is I.
			return sliceType is 2 or 7;
		}
		catch (InvalidOperationException)
		{
			return false;
		}
	}

	/// <summary>
	/// Drops each emulation-prevention byte, the 0x03 that follows two zero bytes,
	/// to recover the raw payload.
	/// </summary>
	internal static byte[] RemoveEmulationPrevention(ReadOnlySpan<byte> data)
	{
		var output = new List<byte>(data.Length);
		int zeroRun = 0;
		foreach (byte cur in data)
		{
			// Only a 0x03 after at least two zero bytes is dropped, and the zero run restarts so
			// 00 00 03 00 00 03 loses both 0x03 bytes.
			if (zeroRun >= 2 && cur == 0x03)
			{
				zeroRun = 0;
				continue;
			}

			output.Add(cur);
			zeroRun = cur == 0x00 ? zeroRun + 1 : 0;
		}

		return output.ToArray();
	}

	private ref struct BitReader
	{
		private readonly ReadOnlySpan<byte> _data;
		private int _position;

		public BitReader(ReadOnlySpan<byte> data)
		{
			_position = 0;
			_data = data;
		}

		private int ReadBit()
		{
			int b = _position / 8, offset = _position % 8;
			if (b >= _data.Length)
			{
				throw new InvalidOperationException("Slice header is truncated.");
			}

			int bit = (_data[b] >> 7 - offset) & 1;
			_position++;
			return bit;
		}

		public ulong ReadUnsignedExpGolomb()
		{
			int leading = 0;
			while (ReadBit() == 0)
			{
				// More than 31 leading zeros would overflow the 64-bit shift below, so it is
				// treated as a bad header.
				if (++leading > 31)
				{
					throw new InvalidOperationException("Exp-Golomb code is too long.");
				}
			}

			// For example, the bits 00101 give two leading zeros, a base of 3 and a suffix of 1,
			// so the value is 4.
			ulong value = (1UL << leading) - 1;
			for (int bit = 0; bit < leading; bit++)
			{
				value += (ulong)ReadBit() << leading - 1 - bit;
			}

			return value;
		}
	}
}
