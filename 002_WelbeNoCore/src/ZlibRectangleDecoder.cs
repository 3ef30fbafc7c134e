using System.IO.Compression;

namespace WelbeNo.Core;

/// <summary>
/// Decodes zlib rectangle data while retaining the zlib dictionary between rectangles.
/// </summary>
public sealed class ZlibRectangleDecoder : IDisposable
{
    public int Restarts { get; private set; }


    public byte[] Decode(ReadOnlySpan<byte> chunk, int expectedBytes)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentOutOfRangeException.ThrowIfNegative(expectedBytes);
        Feed(chunk);

        var pixels = new byte[expectedBytes];
        // With zero expected bytes nothing is inflated, but the trailing-data check below still
        // runs.
        var inflated = expectedBytes == 0 ? 0 : Inflate(pixels);

        // A chunk that yields nothing but starts with a zlib header begins a fresh stream.
        if (expectedBytes > 0 && inflated == 0 && _inflater is not null && LooksLikeZlibHeader(chunk))
        {
            // The old stream is dropped and the same chunk is fed again, now treated as a new
            // stream past its header.
            ++Restarts;
            _inflater.Dispose();
            _inflater = null;
            Feed(chunk);
            inflated = Inflate(pixels);
        }

        if (inflated < expectedBytes)
            throw new RfbProtocolException("Zlib rectangle ended before its declared pixels.");

        // Geometry that understates the stream must be a protocol error rather than a
        // silently accepted short frame.
        Span<byte> extra = stackalloc byte[1];
        // Reading one more byte after the declared pixels detects data the geometry did not
        // account for.
        if (ReadGuarded(extra) != 0)
            throw new RfbProtocolException("Zlib rectangle carries more pixels than its geometry.");

        return pixels;
    }


    /// <summary>
    /// Replaces the input buffer with the chunk and, for a new stream, starts inflating after
    /// its two-byte zlib header.
    /// </summary>
    private void Feed(ReadOnlySpan<byte> chunk)
    {
        // Writing, then setting the length, replaces all earlier data even when the new chunk is
        // shorter.
        _input.Position = 0;
        _input.Write(chunk);
        _input.SetLength(chunk.Length);
        _input.Position = 0;

        if (_inflater is null)
        {
            if (!LooksLikeZlibHeader(chunk))
                throw new RfbProtocolException("Zlib rectangle does not start a zlib stream.");

            // DeflateStream reads raw deflate, so the two-byte zlib header is skipped; the stream
            // then continues across later chunks with the same dictionary.
            _input.Position = 2;
            _inflater = new DeflateStream(_input, CompressionMode.Decompress, leaveOpen: true);
        }
    }

    /// <summary>Pulls the rectangle's declared pixels, or as many as the stream offers.</summary>
    private int Inflate(byte[] pixels)
    {
        int produced = 0;
        while (produced < pixels.Length)
        {
            var read = ReadGuarded(pixels.AsSpan(produced));
            if (read == 0) break;
            produced += read;
        }
        return produced;
    }

    /// <summary>
    /// Checks for a zlib header: the deflate method, a window of at most 32 KiB and a valid
    /// header checksum.
    /// </summary>
    internal static bool LooksLikeZlibHeader(ReadOnlySpan<byte> chunk) =>
        chunk is [var cmf, var flg, ..] &&
        (cmf & 0x0F) == 8 && cmf >> 4 <= 7 && (cmf * 256 + flg) % 31 == 0;

    private int ReadGuarded(Span<byte> destination)
    {
        // Callers reach this only after Feed has created an inflater.
        try { return _inflater!.Read(destination); }
        catch (InvalidDataException error)
        { throw new RfbProtocolException("Zlib rectangle is not valid deflate data: " + error.Message);
        }
    }

    private readonly MemoryStream _input = new();
    private DeflateStream? _inflater;
    private bool _disposed;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _inflater?.Dispose();
        _input.Dispose();
    }
}
