using System;
using System.Collections.Generic;
using System.IO;

namespace WelbeNo.Core;

/// <summary>
/// Turns an H.264 access unit into an Annex B byte stream for ffmpeg's input.
///
/// Each NAL unit gets a start code, parameter sets carried inside the unit are
/// dropped, and on a key frame the known SPS and PPS are written in front.
/// </summary>
public static class AvcAnnexB
{
	private const int NalSps = 7;
	private const int NalPps = 8;

	private static readonly byte[] StartCode = { 0, 0, 0, 1 };

	/// <summary>
	/// Whether an access unit is a key frame: it holds an IDR slice or an I slice.
	/// </summary>
	public static bool IsKey(IReadOnlyList<AvcNalUnit> units)
	{
		ArgumentNullException.ThrowIfNull(units);
		foreach (AvcNalUnit unit in units)
		{
			if (AvcSliceParser.IsIntraSlice(unit.Data))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Every remaining unit gets a four-byte start code, so its data must carry no length prefix or
	/// start code of its own.
	/// </summary>
	public static byte[] Build(IReadOnlyList<AvcNalUnit> units, byte[]? sps, byte[]? pps, bool isKey)
	{
		ArgumentNullException.ThrowIfNull(units);
		using MemoryStream stream = new();
		// Parameter sets go in front only when both are known and non-empty, so a key frame never
		// gets a lone SPS or PPS.
		if (isKey && sps is { Length: > 0 } && pps is { Length: > 0 })
		{
			stream.Write(StartCode);
			stream.Write(sps);
			stream.Write(StartCode);
			stream.Write(pps);
		}

		foreach (AvcNalUnit unit in units)
		{
			// An empty unit has no header byte to read, and writing a bare start code would give
			// the decoder an empty NAL.
			if (unit.Data.Length == 0)
			{
				continue;
			}

			int nal = unit.Data[0] & 0x1F;
			// In-band SPS and PPS are dropped, so the only parameter sets the decoder sees are the
			// ones passed in.
			if (nal is NalSps or NalPps)
			{
				continue;
			}

			stream.Write(StartCode);
			stream.Write(unit.Data);
		}

		return stream.ToArray();
	}
}
