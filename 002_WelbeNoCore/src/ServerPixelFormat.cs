using System;

namespace WelbeNo.Core;

/// <summary>
/// The pixel format the server reads from its framebuffer and transmits.
/// From ServerInit, not from anything the client asks for.
/// </summary>
public sealed record ServerPixelFormat(byte BitsPerPixel, byte Depth, bool BigEndian, bool TrueColour)
{
	public static ServerPixelFormat Parse(ReadOnlySpan<byte> format)
	{
		// Fewer than four bytes cannot hold the fields read below, so the format is rejected
		// rather than guessed.
		if (format.Length < 4)
		{
			throw new RfbProtocolException("The Mac's ServerInit pixel format is truncated.");
		}

		// Only the first four bytes are read: bits per pixel, depth, and the big-endian and
		// true-colour flags, where any nonzero byte counts as set.
		return new ServerPixelFormat(format[0], format[1], format[2] != 0, format[3] != 0);
	}

	/// <summary>
	/// Whether the rest of the receive path can handle this without change.
	/// Everything past the socket assumes four bytes a pixel, so anything else
	/// has to be renegotiated until the display layer reads its own format.
	/// </summary>
	public bool IsReadableByTheStandardRoute => BitsPerPixel == 32 && TrueColour;
}
