/*
 * Scans a media-setup answer for every embedded binary property list marker, tries candidate end
 * positions until one parses as a dictionary, then inflates its zlib media blob and reads width,
 * height and tile count from a nested protobuf message. Analyze drives the scan and keeps
 * counters, ParseCanvas keeps only its canvas, and NegotiatedCanvas adds the display-layout
 * fallback on top. DescribeMediaBlobs walks the same markers but returns hex previews of the
 * inflated blobs. Every size, count and attempt is capped by the constants below, and a malformed
 * blob is skipped rather than failing the whole answer.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Claunia.PropertyList;

namespace WelbeNo.Core;

public sealed record AppleMediaOffer(byte[] Message, AppleMediaKeys Keys, Guid SessionId, uint AudioSsrc, uint VideoSsrc);

/// <summary>
/// Reads the negotiated canvas out of Apple's media-setup answer: binary
/// property lists that carry a zlib-compressed protobuf media blob.
/// </summary>
public static class AppleMediaAnswerParser
{
    private static readonly byte[] BinaryPlistMarker = "bplist00"u8.ToArray();
    public const int MaximumTileCount = 16;
    private const int MaximumMarkersExamined = 32;
    private const int MaximumParseAttemptsPerMarker = 64;
    private const int MaximumAnswerSize = 1024 * 1024;
    private const int MaximumMediaBlobBytes = 4 * 1024 * 1024;
    private const int MaximumImageWidth = 16384;
    private const int MaximumImageHeight = 16384;
    /// <summary>
    /// Only the first 512 inflated bytes of each blob are hex-encoded, so each preview is at most
    /// 1024 hex characters.
    /// </summary>
    private const int HexPreviewHead = 512;

    /// <summary>
    /// The canvas negotiation for adaptive display frames.
    ///
    /// When a Message2 answer does not carry a canvas, the display layout's
    /// backing size stands in, as long as it stays within the 0x4000 texture
    /// ceiling.
    /// </summary>
    public static AdaptiveCanvasInfo NegotiatedCanvas(
        byte[] answer, bool isMessage2, AppleDisplayLayout? layout, AppleVideoCodec codec)
        => NegotiatedCanvas(answer, isMessage2, layout, codec, out _);

    /// <summary>
    /// <see cref="NegotiatedCanvas(byte[], bool, AppleDisplayLayout, AppleVideoCodec)"/>
    /// with the fallback occasion reported out-of-band: when the answer carried
    /// no canvas and the display layout was considered, the note names the layout
    /// dimensions; null means the parsed canvas was used as-is.
    /// </summary>
    internal static AdaptiveCanvasInfo NegotiatedCanvas(
        byte[] answer, bool isMessage2, AppleDisplayLayout? layout, AppleVideoCodec codec,
        out string? note)
    {
        ArgumentNullException.ThrowIfNull(answer);
        note = null;
        var parsed = ParseCanvas(answer);
        // The parsed canvas stands whenever it is ready, the answer is not Message2, or the layout
        // is absent or has a non-positive backing side; note stays null in all three cases.
        if (parsed.IsReady || !isMessage2 || layout is not { BackingWidth: > 0, BackingHeight: > 0 })
            return parsed;
        // A layout past the image ceiling is reported in the note but never
        // used, so the empty parsed canvas is returned.
        if (layout.BackingWidth > MaximumImageWidth || layout.BackingHeight > MaximumImageHeight)
        {
            note = $"the answer carries no canvas, and the display layout's "
                + $"{layout.BackingWidth}x{layout.BackingHeight} is past the texture ceiling";
            return parsed;
        }
        note = $"the answer carries no canvas; using the display layout's "
            + $"{layout.BackingWidth}x{layout.BackingHeight}";
        // The tile count follows the codec: 1 for Avc420 and 4 for any other codec.
        return new AdaptiveCanvasInfo(
            layout.BackingWidth, layout.BackingHeight,
            codec == AppleVideoCodec.Avc420 ? 1 : 4);
    }

    public static AdaptiveCanvasInfo ParseCanvas(ReadOnlySpan<byte> answer)
        => Analyze(answer).Canvas;

    public static AdaptiveAnswerDiagnostics Analyze(ReadOnlySpan<byte> answer)
    {
        int offset = 0, markersExamined = 0, candidateBlobs = 0, decodableBlobs = 0;
        var canvas = new AdaptiveCanvasInfo(0, 0, 0);
        // The scan stops when fewer than eight bytes remain, when no further marker is found, or
        // after 32 markers.
        while (offset <= answer.Length - BinaryPlistMarker.Length
               && markersExamined < MaximumMarkersExamined)
        {
            int candidate = answer[offset..].IndexOf(BinaryPlistMarker);
            if (candidate < 0)
                break;
            int markerOffset = offset + candidate;
            markersExamined++;
            var parsed = ParsePlistAt(answer, markerOffset);
            if (parsed.candidate)
                candidateBlobs++;
            if (parsed.inner is not null)
                decodableBlobs++;
            // A canvas with any positive side replaces the earlier one even if it is not ready, so
            // the last partial canvas is what survives a full scan.
            if (parsed.canvas.Width > 0 || parsed.canvas.Height > 0)
                canvas = parsed.canvas;
            // The first ready canvas ends the scan; its counters cover only the markers seen so
            // far.
            if (parsed.canvas.IsReady)
                return new AdaptiveAnswerDiagnostics(
                    markersExamined, candidateBlobs, decodableBlobs, parsed.canvas);
            // Resuming just past the marker, not past the parsed list, lets a marker nested inside
            // an earlier list still be examined.
            offset = markerOffset + BinaryPlistMarker.Length;
        }
        return new AdaptiveAnswerDiagnostics(
            markersExamined, candidateBlobs, decodableBlobs, canvas);
    }

    /// <summary>
    /// A bounded hexadecimal preview of Apple's candidate media blobs.
    /// </summary>
    public static string DescribeMediaBlobs(ReadOnlySpan<byte> answer)
    {
        var maps = new List<string>();
        int offset = 0;
        int markersExamined = 0;
        while (offset <= answer.Length - BinaryPlistMarker.Length
               && markersExamined++ < MaximumMarkersExamined)
        {
            int candidate = answer[offset..].IndexOf(BinaryPlistMarker);
            if (candidate < 0)
                break;
            int markerOffset = offset + candidate;
            byte[]? blob = ParsePlistAt(answer, markerOffset).inner;
            if (blob is not null)
            {
                var head = blob.AsSpan(0, Math.Min(HexPreviewHead, blob.Length));
                maps.Add($"blob{maps.Count}(len={blob.Length})="
                    + Convert.ToHexString(head));
            }
            offset = markerOffset + BinaryPlistMarker.Length;
        }
        return maps.Count == 0 ? "none" : string.Join(' ', maps);
    }

    private static (bool candidate, byte[]? inner, AdaptiveCanvasInfo canvas) ParsePlistAt(
        ReadOnlySpan<byte> answer, int marker)
    {
        // Candidate lists may reach at most 1 MiB past the marker and never past the answer's end.
        int maxEnd = Math.Min(answer.Length, checked(marker + MaximumAnswerSize));
        int parseAttempts = 0;
        // Forty bytes is the smallest span holding the eight-byte header and the 32-byte trailer,
        // and each longer end offset is tried in turn.
        for (int end = checked(marker + 32 + 8); end <= maxEnd; end++)
        {
            int start = marker;
            if (!HasValidBinaryPlistTrailer(answer[start..end]))
                continue;
            // Only ends whose trailer looks valid count toward the 64 attempts, so cheap trailer
            // rejections never exhaust the budget.
            if (++parseAttempts > MaximumParseAttemptsPerMarker)
                break;
            start = marker;
            if (!BinaryPlistBounds.IsBounded(answer[start..end]))
                continue;
            try
            {
                start = marker;
                // A list that parses but is not a dictionary moves on to the next end offset.
                if (PropertyListParser.Parse(answer[start..end].ToArray()) is not NSDictionary dictionary)
                    continue;
                // A dictionary without a usable blob key ends the search for this marker with
                // candidate set and no inner bytes.
                if (dictionary.ObjectForKey("avcMediaStreamNegotiatorMediaBlob") is not NSData media
                    || media.Bytes.Length == 0 || media.Bytes.Length > MaximumMediaBlobBytes)
                    return (true, null, new AdaptiveCanvasInfo(0, 0, 0));
                using var input = new MemoryStream(media.Bytes, writable: false);
                using var zlib = new System.IO.Compression.ZLibStream(
                    input, System.IO.Compression.CompressionMode.Decompress);
                using var inflated = new MemoryStream();
                var buffer = new byte[64 * 1024];
                int read;
                // Inflation stops with an empty inner array once the output would exceed 4 MiB,
                // which bounds a blob that expands far beyond its compressed size.
                while ((read = zlib.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (inflated.Length + read > MaximumMediaBlobBytes)
                        return (true, [], new AdaptiveCanvasInfo(0, 0, 0));
                    inflated.Write(buffer, 0, read);
                }
                if (inflated.Length == 0)
                    return (true, [], new AdaptiveCanvasInfo(0, 0, 0));
                var result = inflated.ToArray();
                // The inflated bytes are returned with the canvas so Analyze can count them and
                // DescribeMediaBlobs can preview them.
                return (true, result, ParseTopLevel(result));
            }
            catch
            {
                // This marker did not hold an Apple blob, and scanning continues.
            }
        }
        // No end offset up to the cap yielded a parsable dictionary, so this marker is not counted
        // as a candidate.
        return (false, null, new AdaptiveCanvasInfo(0, 0, 0));
    }

    private static bool HasValidBinaryPlistTrailer(ReadOnlySpan<byte> candidate)
    {
        // A binary property list ends with a fixed 32-byte trailer; its
        // top-level count and offset-table claims must fit the candidate.
        const int trailerLength = 32;
        // The candidate must start with the bplist00 header and be long enough to hold a full
        // trailer.
        if (candidate.Length < 40
            || !candidate[..8].SequenceEqual(BinaryPlistMarker))
            return false;
        var trailer = candidate[^trailerLength..];
        // Trailer bytes 6 and 7 give the width in bytes of offset-table entries and of object
        // references.
        byte offsetSize = trailer[6];
        byte objectRefSize = trailer[7];
        if (offsetSize is < 1 or > 8 || objectRefSize is < 1 or > 8)
            return false;
        ulong topObjectCount = BinaryPrimitives.ReadUInt64BigEndian(trailer[8..16]);
        ulong topObject = BinaryPrimitives.ReadUInt64BigEndian(trailer[16..24]);
        ulong offsetTableOffset = BinaryPrimitives.ReadUInt64BigEndian(trailer[24..32]);
        // The object count must be 1 to 1,000,000 and the top object index must lie inside it.
        if (topObjectCount == 0
            || topObjectCount > 1_000_000
            || topObject >= topObjectCount)
            return false;
        // The offset table must start after the header and end before the trailer.
        if (offsetTableOffset < (ulong)BinaryPlistMarker.Length
            || offsetTableOffset > (ulong)(candidate.Length - trailerLength))
            return false;
        // For example, a 100-byte candidate with the table at 60 leaves 100 - 32 - 60 = 8 bytes,
        // enough for 4 objects with 2-byte offsets but not for 5.
        long availableTableBytes = candidate.Length - trailerLength - (long)offsetTableOffset;
        ulong requiredTableBytes = checked(topObjectCount * offsetSize);
        return requiredTableBytes <= (ulong)availableTableBytes;
    }

    private static AdaptiveCanvasInfo ParseTopLevel(ReadOnlySpan<byte> data)
    {
        var reader = new ProtoReader(data);
        // Field 5 with wire type 2 arrives as tag byte 0x2A (42 >> 3 = 5, 42 & 7 = 2), and only
        // its first occurrence is read as the video message.
        while (reader.TryReadField(out int number, out int wireType))
        {
            if (number == 5 && wireType == 2)
                return ParseVideo(reader.ReadBytes());
            reader.Skip(wireType);
        }
        return new AdaptiveCanvasInfo(0, 0, 0);
    }

    private static AdaptiveCanvasInfo ParseVideo(ReadOnlySpan<byte> data)
    {
        int width = 0, height = 0, tiles = 0;
        var reader = new ProtoReader(data);
        while (reader.TryReadField(out int number, out int wireType))
        {
            if (wireType == 0)
            {
                ulong value = reader.ReadVarint();
                // Varints above int.MaxValue are read and then ignored, leaving that dimension at
                // its earlier value.
                if (value <= int.MaxValue)
                {
                    if (number == 4) width = (int)value;
                    else if (number == 5) height = (int)value;
                    else if (number == 6) tiles = (int)value;
                }
            }
            else reader.Skip(wireType);
        }
        // A video message with a size but no tile field counts as one tile, so 1920x1080 without
        // field 6 yields 1920x1080x1.
        if (tiles == 0 && width > 0 && height > 0)
            tiles = 1;
        // Any side above 16384 or more than 16 tiles discards the whole canvas rather than
        // clamping it.
        if (width > MaximumImageWidth || height > MaximumImageHeight || tiles > MaximumTileCount)
            return new AdaptiveCanvasInfo(0, 0, 0);
        return new AdaptiveCanvasInfo(width, height, tiles);
    }

    /// <summary>
    /// Minimal protobuf wire reader with explicitly bounded varints.
    /// </summary>
    private ref struct ProtoReader
    {
        private readonly ReadOnlySpan<byte> _data;
        private int _offset;

        public ProtoReader(ReadOnlySpan<byte> data)
        {
            _data = data;
        }

        public bool TryReadField(out int number, out int wireType)
        {
            // Reaching the end exactly between fields is the normal stop; running out mid-field
            // throws instead.
            if (_offset >= _data.Length)
            {
                number = wireType = 0;
                return false;
            }
            ulong tag = ReadVarint();
            number = checked((int)(tag >> 3));
            wireType = (int)(tag & 7);
            // Field number 0 is rejected, and a tag whose number overflows int throws from the
            // checked cast; both exceptions are caught in ParsePlistAt, which moves on to the next
            // end offset.
            if (number <= 0)
                throw new RfbProtocolException("Media answer contains an invalid protobuf field.");
            return true;
        }

        public ulong ReadVarint()
        {
            ulong value = 0;
            // Shifts 0, 7 and so on up to 63 allow at most ten bytes before the varint is rejected
            // as too long.
            for (int shift = 0; shift < MaximumParseAttemptsPerMarker; shift += 7)
            {
                if (_offset >= _data.Length)
                    throw new RfbProtocolException("Media-answer varint is truncated.");
                byte next = _data[_offset++];
                value |= ((ulong)(next & 0x7F)) << shift;
                if ((next & 0x80) == 0)
                    return value;
            }
            throw new RfbProtocolException("Media-answer varint is too long.");
        }

        public ReadOnlySpan<byte> ReadBytes()
        {
            ulong length = ReadVarint();
            // The length is compared as unsigned against the bytes left, so a huge declared length
            // fails before the int cast.
            if (length > (ulong)(_data.Length - _offset))
                throw new RfbProtocolException("Media-answer field is truncated.");
            var result = _data.Slice(_offset, checked((int)length));
            _offset += result.Length;
            return result;
        }

        public void Skip(int wireType)
        {
            // Wire types 3 and 4 (groups) and 6 and 7 are not skipped and throw.
            switch (wireType)
            {
                case 0: ReadVarint(); break;
                case 1: Advance(8); break;
                case 2: ReadBytes(); break;
                case 5: Advance(4); break;
                default:
                    throw new RfbProtocolException("Media answer uses an unsupported protobuf wire type.");
            }
        }

        private void Advance(int count)
        {
            // Comparing against length minus count avoids overflow when the offset is near the
            // end.
            if (_offset > _data.Length - count)
                throw new RfbProtocolException("Media-answer field is truncated.");
            _offset += count;
        }
    }
}
