using System.IO.Compression;

namespace WelbeNo.Core;

public static partial class AppleCursorCodec
{
    /// <summary>
    /// Inflates a zlib-wrapped cursor image; null when the data is not zlib or holds more than
    /// <paramref name="expected"/> bytes, so a hostile stream cannot grow the buffer.
    /// </summary>
    private static byte[]? Inflate(ReadOnlySpan<byte> compressed, int expected)
    {
        try
        {
            using var input = new MemoryStream(compressed.ToArray(), writable: false);
            using var zlib = new ZLibStream(input, CompressionMode.Decompress);
            var output = new byte[expected];
            var filled = 0;
            while (filled < expected)
            {
                var read = zlib.Read(output, filled, expected - filled);
                if (read == 0) break;
                filled += read;
            }
            // One byte past the expected size means the shape does not match its header.
            if (filled == expected && zlib.ReadByte() != -1) return null;
            return filled == expected ? output : output[..filled];
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }
}
