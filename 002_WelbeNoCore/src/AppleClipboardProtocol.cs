using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace WelbeNo.Core;

/// <summary>One representation exchanged on the pasteboard: the UTI and its raw bytes.</summary>
public sealed record ClipboardItem(string PrimaryUti, byte[] PrimaryData);

/// <summary>The fixed part preceding the compressed body of a ClipboardSend, 16 bytes.</summary>
public readonly record struct ClipboardSendHeader(int Promise, long Reserved, int UncompressedSize, int CompressedSize);

/// <summary>
/// Encodes and decodes the messages used to share the clipboard with a macOS computer.
///
/// This type only produces and interprets the bodies placed inside the envelope. Integers are big-endian.
/// </summary>
public static class AppleClipboardCodec
{
    public const byte MsgAutoPasteboard = 21;   // client to host: enables automatic synchronization
    public const byte MsgClipboardRequest = 11; // client to host: requests one representation
    public const byte MsgClipboardSend = 31;    // carries a set of representations
    public const byte MsgMiscStatus = 20;       // host to client: notifications, among them the clipboard change

    /// <summary>The only notification consumed in this context.</summary>
    public const int MiscStatusClipboardChanged = 2;

    public const string Utf8TextUti = "public.utf8-plain-text";

    /// <summary>The 16-bit mode field of the automatic activation.</summary>
    private const ushort EnableMode = 1;

    /// <summary>Decompression limit, against an envelope that announces a gigantic uncompressed body.</summary>
    private const int MaxDecompressedBytes = 16 * 1024 * 1024;
    private const int MaxItems = 256;

    /// <summary>The largest body a single record carries.</summary>
    private const int MaxRecordBodyBytes = 65498;

    public static byte[] BuildAutoPasteboard()
    {
        // Bytes 1, 4 and 5 to 7 stay zero; only the type and the 16-bit mode at offset 2 are set.
        var body = new byte[8];
        body[0] = MsgAutoPasteboard;
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(2), EnableMode);
        return body;
    }

    /// <param name="promiseOnly">True only to ask for the promised UTIs, without copying their content.</param>
    public static byte[] BuildRequest(bool promiseOnly)
        => [MsgClipboardRequest, promiseOnly ? (byte)1 : (byte)0, 0, 0, 0, 0, 0, 0];

    /// <summary>True when the message fits in a single envelope record as the host expects.</summary>
    public static bool FitsOneRecord(byte[] message) =>
        2 + message.Length + 15 + 20 <= 65520;

    /// <summary>True when the announced uncompressed size is within the limit the receiver accepts.</summary>
    public static bool WithinSendLimit(byte[] message)
    {
        var parsed = TryParseSendHeader(message);
        return parsed is { } header && header.UncompressedSize <= MaxDecompressedBytes;
    }

    /// <summary>
    /// Cuts a message, in order, into the bodies of the records that carry it, each of at most
    /// <see cref="MaxRecordBodyBytes"/> bytes.
    /// </summary>
    public static IReadOnlyList<ReadOnlyMemory<byte>> SplitIntoRecordBodies(ReadOnlyMemory<byte> message)
    {
        // Capacity is the ceiling of Length / MaxRecordBodyBytes: a 70000-byte message gives 2
        // segments, and an empty message gives none.
        var segments = new List<ReadOnlyMemory<byte>>((message.Length + MaxRecordBodyBytes - 1) / MaxRecordBodyBytes);
        for (var offset = 0; offset < message.Length; offset += MaxRecordBodyBytes)
        {
            // The last slice takes the remainder, so 70000 bytes split into 65498 and 4502.
            segments.Add(message.Slice(offset, Math.Min(MaxRecordBodyBytes, message.Length - offset)));
        }
        return segments;
    }

    /// <summary>
    /// Normalizes text before it leaves the host: every carriage return, alone or followed by a line feed,
    /// becomes a single line feed.
    /// </summary>
    public static string ToMacText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Replacing the pair first keeps CRLF from turning into two line feeds; a lone CR is then
        // converted on its own.
        return text.Contains('\r') ? text.Replace("\r\n", "\n").Replace('\r', '\n') : text;
    }

    /// <summary>
    /// Builds a ClipboardSend that carries one UTF-8 text representation, with its line breaks normalized by
    /// <see cref="ToMacText"/>.
    /// </summary>
    public static byte[] BuildSendText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var ascii = Encoding.ASCII.GetBytes(Utf8TextUti);
        var utf8 = Encoding.UTF8.GetBytes(ToMacText(text));

        // Layout: item count, UTI length and bytes, type flags, promise count, data length and
        // bytes. The 8 covers the count and the UTI length.
        var inner = new byte[8 + ascii.Length + 4 + 4 + 4 + utf8.Length];
        var offset = 0;
        WriteU32(inner, ref offset, 1);                   // one item
        WriteU32(inner, ref offset, ascii.Length); ascii.CopyTo(inner, offset); offset += ascii.Length;
        WriteU32(inner, ref offset, 0);                   // type flags
        WriteU32(inner, ref offset, 0);                   // promise count
        WriteU32(inner, ref offset, utf8.Length); utf8.CopyTo(inner, offset); offset += utf8.Length;

        // The header records both the uncompressed and the compressed size, so compression must
        // happen before the header is written.
        var compressed = Compress(inner);
        var body = new byte[16 + compressed.Length];
        body[0] = MsgClipboardSend;                       // promise 0 and reserved 0: remainder of the header
        // Bytes 1 to 7 stay zero, which leaves the promise byte and the reserved field at zero.
        BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(8), (uint)inner.Length);
        BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(12), (uint)compressed.Length);
        compressed.CopyTo(body, 16);
        return body;
    }

    public static ClipboardSendHeader? TryParseSendHeader(ReadOnlySpan<byte> data)
    {
        if (data.Length < 16 || data[0] != MsgClipboardSend)
        {
            return null;
        }

        var uncompressed = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(8, 4));
        var compressed = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(12, 4));
        // An unsigned value above int.MaxValue would become negative when cast, so it is rejected
        // here rather than passed on.
        if (uncompressed > int.MaxValue || compressed > int.MaxValue)
        {
            return null; // beyond anything that can be held; lengths are read as signed
        }
        // Promise comes from the single byte at offset 2, and Reserved from the unsigned 32 bits
        // at offset 4.
        return new ClipboardSendHeader(data[2], BinaryPrimitives.ReadUInt32BigEndian(data.Slice(4, 4)), (int)uncompressed, (int)compressed);
    }

    /// <summary>
    /// Decompresses the body of a ClipboardSend. Returns whatever was decoded when the payload is truncated or
    /// corrupt, including a body that ends without the end-of-stream marker.
    /// </summary>
    public static byte[] Decompress(ReadOnlySpan<byte> payload)
    {
        if (payload.IsEmpty)
        {
            return [];
        }

        using var compressed = new MemoryStream(payload.ToArray(), writable: false);
        using var stream = new ZLibStream(compressed, CompressionMode.Decompress);
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        try
        {
            int read;
            // The limit is tested before each read, so output can pass MaxDecompressedBytes by at
            // most one 64 KiB buffer before the loop stops.
            while (output.Length <= MaxDecompressedBytes && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
        }
        catch (InvalidDataException)
        {
            // Keep what was already decoded.
        }
        // A truncated or corrupt stream still returns the bytes decoded up to the failure. The
        // caller sees no error.
        return output.ToArray();
    }

    public static IReadOnlyList<ClipboardItem> ParseItems(ReadOnlySpan<byte> decompressed)
    {
        if (decompressed.Length < 4)
        {
            return [];
        }

        var items = new List<ClipboardItem>();
        var offset = 0;
        // A count above int.MaxValue fails the read and yields an empty list.
        if (!TryReadU32(decompressed, ref offset, out var count))
        {
            return items;
        }

        // At most MaxItems items are read whatever the announced count. A malformed item stops
        // parsing and keeps the items already read.
        for (var index = 0; index < count && index < MaxItems; index++)
        {
            if (!TryReadLengthPrefixed(decompressed, ref offset, out var uti)
                || !TryReadU32(decompressed, ref offset, out _) // type flags, unused
                || !TryReadU32(decompressed, ref offset, out var promiseCount))
            {
                break;
            }

            var badPromise = false;
            // Each promise is a pair of length-prefixed fields that are skipped. Their number is
            // also capped at MaxItems.
            for (var i = 0; i < promiseCount && i < MaxItems; i++)
            {
                if (!TryReadLengthPrefixed(decompressed, ref offset, out _) || !TryReadLengthPrefixed(decompressed, ref offset, out _))
                {
                    badPromise = true;
                    break;
                }
            }
            if (badPromise || !TryReadLengthPrefixed(decompressed, ref offset, out var data))
            {
                break;
            }

            items.Add(new ClipboardItem(Encoding.UTF8.GetString(uti), data));
        }
        return items;
    }

    /// <summary>
    /// The miscellaneous status it carries, or null when the message is another one. The 16-bit value is read
    /// from bytes 6 and 7 of the body.
    /// </summary>
    public static int? TryReadMiscStatusCommand(ReadOnlySpan<byte> body) =>
        body.Length >= 8 && body[0] == MsgMiscStatus
            ? BinaryPrimitives.ReadUInt16BigEndian(body.Slice(6, 2))
            : null;

    /// <summary>The value of the text representation, when the clipboard contains one.</summary>
    public static string? TryExtractText(IReadOnlyList<ClipboardItem> items)
    {
        foreach (var item in items)
        {
            if (item.PrimaryUti == Utf8TextUti)
            {
                return Encoding.UTF8.GetString(item.PrimaryData);
            }
        }
        return null;
    }

    private static byte[] Compress(byte[] inner)
    {
        using var output = new MemoryStream();
        using var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true);
        zlib.Write(inner, 0, inner.Length);
        // zlib is disposed before the bytes are read from output, which writes the final block and
        // checksum; leaveOpen keeps output usable once zlib is disposed.
        zlib.Flush();
        zlib.Dispose();
        return output.ToArray();
    }

    private static void WriteU32(byte[] buffer, ref int offset, int value)
    {
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(offset), (uint)value);
        offset += 4;
    }

    private static bool TryReadU32(ReadOnlySpan<byte> data, ref int offset, out int value)
    {
        // Written as data.Length - 4 rather than offset + 4, so a large offset cannot overflow the
        // comparison.
        if (offset < 0 || offset > data.Length - 4)
        {
            value = 0;
            return false;
        }
        var raw = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset));
        if (raw > int.MaxValue)
        {
            value = 0;
            return false;
        }
        value = (int)raw;
        offset += 4;
        return true;
    }

    private static bool TryReadLengthPrefixed(ReadOnlySpan<byte> data, ref int offset, out byte[] value)
    {
        value = [];
        // The size is checked against the bytes remaining after the prefix, so a length that
        // overruns the buffer fails without reading.
        if (!TryReadU32(data, ref offset, out var size) || size < 0 || size > data.Length - offset)
        {
            return false;
        }
        value = data.Slice(offset, size).ToArray();
        offset += size;
        return true;
    }
}
