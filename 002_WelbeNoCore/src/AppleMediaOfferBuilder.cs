/*
 * Assembles a binary media offer from two protobuf-style blobs, one for mode 8 and one for mode 7.
 * Each blob is zlib-compressed and wrapped in a binary property list with endpoint info. Both
 * lists are packed after a fixed header, together with four random 46-byte keys and a call GUID.
 * Create drives the whole path, calling BuildMediaBlob and BuildPlist once per mode, while
 * VarintField, BytesField, Varint and Fields do the wire encoding. A second type parses
 * message-1010 bodies from framebuffer rectangles into ports, error or generic records.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Claunia.PropertyList;

namespace WelbeNo.Core;

/// <summary>
/// Builds mode-8/mode-7 Media Stream option dictionaries for client-initiated Apple streaming.
/// </summary>
public static class AppleMediaOfferBuilder
{
    /// <summary>
    /// Sent as field 3 of the HEVC capability, which is only built in mode 7 for codecs other than
    /// Avc420.
    /// </summary>
    private static readonly byte[] HevcParameters = Encoding.ASCII.GetBytes(
        "FLS;LF:-1;POS:5;EOD:1;HTS:2;RR:3;POSE:4;AR:16/9,5/8;XR:16/9,5/8;");

    /// <summary>
    /// Chosen for the AVC capability when the codec is not Avc420.
    /// </summary>
    private static readonly byte[] H264FallbackParameters = Encoding.ASCII.GetBytes(
        "FLS;MS:-1;LF:-1;LTR;CABAC;POS:0;EOD:1;HTS:2;RR:3;AR:16/9,5/8;XR:16/9,5/8;");

    /// <summary>
    /// Same as the list above without the "LTR;" token; chosen when the codec is Avc420.
    /// </summary>
    private static readonly byte[] H264FallbackParametersNoLtr = Encoding.ASCII.GetBytes(
        "FLS;MS:-1;LF:-1;CABAC;POS:0;EOD:1;HTS:2;RR:3;AR:16/9,5/8;XR:16/9,5/8;");

    // (stream, requested, unknown).
    private static readonly (ulong Stream, ulong Requested, ulong? Unknown)[] BandwidthEntries =
    [
        (0, 40_000_000, 12_288), (0, 6_000_000, 131_072), (4074, 0, 16_384), (16, 4100, null),
        (0, 75_000_000, 524_288), (0, 20_000_000, 98_304), (4, 6500, null),
        (0, 60_000_000, 262_144), (1, 299, null), (0, 100_000_000, 1_048_576),
    ];

    public static AppleMediaOffer Create(bool audioEnabled = false,
        AppleVideoCodec codec = AppleVideoCodec.Hevc444,
        int? tilesPerFrame = null,
        AppleClientIdentity? client = null,
        bool separateSession = false,
        bool macDrawsCursor = false,
        double? maxBitrateMbps = null)
    {
        // The cap is validated before any random values are drawn, so bad input throws early.
        var bitrateCap = BitrateCapBps(maxBitrateMbps);
        // A tile count of null defaults to 1 for Avc420 and 4 otherwise; explicit values outside
        // 1–8 throw.
        int tiles = tilesPerFrame ?? (codec == AppleVideoCodec.Avc420 ? 1 : 4);
        if (tiles is < 1 or > 8) throw new ArgumentOutOfRangeException(nameof(tilesPerFrame));
        var callId = Guid.NewGuid();
        var keys = new AppleMediaKeys(RandomBlob(), RandomBlob(), RandomBlob(), RandomBlob(), RandomBlob(), RandomBlob());
        // Unix milliseconds times 1,000,000 gives nanoseconds; for example, 1,700,000,000,000 ms
        // becomes 1.7e18. Checked arithmetic throws rather than wrapping.
        var timestamp = checked((ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1_000_000UL);
        // The upper bound is exclusive, so int.MaxValue is never drawn; the cast to uint maps
        // negative draws into the upper half of the range.
        var videoSession = (uint)RandomNumberGenerator.GetInt32(int.MinValue, int.MaxValue);
        var secondSession = (uint)RandomNumberGenerator.GetInt32(int.MinValue, int.MaxValue);
        // Both blobs share the timestamp, tile count, codec and cap, but each gets its own session
        // id.
        var mode8 = BuildPlist(8, BuildMediaBlob(8, videoSession, timestamp, audioEnabled, tiles, codec, bitrateCap), client);
        var mode7 = BuildPlist(7, BuildMediaBlob(7, secondSession, timestamp, audioEnabled, tiles, codec, bitrateCap), client);

        // Layout: 128 bytes of header and audio keys, the mode-8 plist, 92 bytes for two video
        // keys, then the mode-7 plist.
        int headerLength = checked(128 + mode8.Length + 92 + mode7.Length);
        var offer = new byte[headerLength];
        offer[0] = 28;
        // The stored length excludes the first four bytes; the checked cast throws if the offer
        // exceeds 65,539 bytes.
        BinaryPrimitives.WriteUInt16BigEndian(offer.AsSpan(2), checked((ushort)(headerLength - 4)));
        BinaryPrimitives.WriteUInt16BigEndian(offer.AsSpan(4), 3);
        // separateSession takes precedence and writes 5; otherwise macDrawsCursor writes 3, and
        // neither flag writes 7.
        BinaryPrimitives.WriteUInt32BigEndian(offer.AsSpan(6), (uint)(separateSession ? 5 : macDrawsCursor ? 3 : 7));
        BinaryPrimitives.WriteUInt16BigEndian(offer.AsSpan(10), checked((ushort)mode8.Length));
        BinaryPrimitives.WriteUInt16BigEndian(offer.AsSpan(12), checked((ushort)mode7.Length));
        BinaryPrimitives.WriteUInt16BigEndian(offer.AsSpan(14), 0);
        // The GUID fills bytes 20–35, and the audio keys at 36 and 82 end exactly at 128 (82 +
        // 46).
        callId.TryWriteBytes(offer.AsSpan(20, 16), bigEndian: true, out _);
        keys.AudioSend.CopyTo(offer, 36);
        keys.AudioReceive.CopyTo(offer, 82);
        mode8.CopyTo(offer, 128);
        int cursor = 128 + mode8.Length;
        // The video keys sit at cursor and cursor + 46 and end at cursor + 92, where the mode-7
        // plist begins.
        keys.VideoSend.CopyTo(offer, cursor);
        keys.VideoReceive.CopyTo(offer, cursor + 46);
        mode7.CopyTo(offer, cursor + 92);
        return new AppleMediaOffer(offer, keys, callId, videoSession, secondSession);
    }

    /// <summary>
    /// Mode 7 puts a codec capability blob in field 5; any other mode puts a fixed six-field blob
    /// in field 3. The remaining fields are common to both.
    /// </summary>
    private static byte[] BuildMediaBlob(int mode, uint session, ulong timestamp, bool audioEnabled, int tiles, AppleVideoCodec codec, ulong? capBps)
    {
        byte[] codecBlob;
        int codecField;
        if (mode == 7)
        {
            // The two ranges differ only in the value of field 2.
            var avcRange = Fields(VarintField(1, 1), VarintField(2, 1), VarintField(3, 50_115), VarintField(4, 0));
            var hevcRange = Fields(VarintField(1, 1), VarintField(2, 2), VarintField(3, 50_115), VarintField(4, 0));
            bool hevc = codec != AppleVideoCodec.Avc420;
            var avcCapability = Fields(VarintField(1, 123), BytesField(2, avcRange), BytesField(2, hevcRange),
                BytesField(2, avcRange), BytesField(2, hevcRange),
                BytesField(3, hevc ? H264FallbackParameters : H264FallbackParametersNoLtr), VarintField(4, 1));
            var hevcCapability = Fields(VarintField(1, 100), BytesField(2, avcRange), BytesField(2, hevcRange),
                BytesField(3, HevcParameters), VarintField(4, 14));
            // Avc420 sends only the AVC capability; other codecs repeat field 3 with AVC first,
            // then HEVC.
            var mediaData = codec == AppleVideoCodec.Avc420 ? BytesField(3, avcCapability) : Fields(BytesField(3, avcCapability), BytesField(3, hevcCapability));
            codecBlob = Fields(
                VarintField(1, session),
                VarintField(2, hevc ? 1UL : 0UL),
                mediaData,
                VarintField(6, (uint)tiles),
                VarintField(7, hevc ? 1UL : 0UL),
                VarintField(8, 0x3f),
                VarintField(9, 1),
                VarintField(12, 1));
            codecField = 5;
        }
        else
        {
            // Field 4 is 0x5e7f when audio is enabled and 1000 otherwise.
            codecBlob = Fields(
                VarintField(1, session),
                VarintField(2, 0),
                VarintField(3, 0),
                VarintField(4, audioEnabled ? 0x5e7fUL : 1000UL),
                VarintField(5, 0),
                VarintField(6, 0));
            codecField = 3;
        }
        var entries = new List<byte[]>
        {
            VarintField(1, 1),
            VarintField(2, 1),
            BytesField(codecField, codecBlob),
            BytesField(6, "OblaVia"u8.ToArray()),
            VarintField(8, 0),
        };
        // The cap only lowers entries whose stream is 0. With a 30 Mbit/s cap, 40,000,000 becomes
        // 30,000,000 while 6,000,000 stays unchanged.
        foreach ((ulong stream, var requested, var unknown) in BandwidthEntries)
        {
            ulong desired = stream == 0 && capBps is { } cap ? Math.Min(requested, cap) : requested;
            byte[] resource = unknown is { } u ? Fields(VarintField(1, stream), VarintField(2, desired), VarintField(3, u))
                : Fields(VarintField(1, stream), VarintField(2, desired));
            entries.Add(BytesField(9, resource));
        }
        entries.AddRange([
            VarintField(13, timestamp),
            VarintField(14, 2),
            VarintField(16, 0),
            VarintField(18, 1),
        ]);
        // Fields are emitted in list order, so each field 9 follows field 8 and precedes field 13.
        return Fields(entries.ToArray());
    }

    /// <summary>Converts a Mbit/s cap to bits-per-second, rejecting values outside the UI slider's range.</summary>
    internal static ulong? BitrateCapBps(double? maxBitrateMbps)
    {
        // Null means no cap, so every requested value passes through unchanged.
        if (maxBitrateMbps is not { } cap) return null;
        if (!double.IsFinite(cap) || cap < 1 || cap > 100) throw new ArgumentOutOfRangeException(nameof(maxBitrateMbps), "The bitrate cap must be 1-100 Mbit/s.");
        // For example, 12.5 gives 12,500,000 bits per second.
        return (ulong)Math.Round(cap * 1_000_000);
    }

    private static byte[] BuildPlist(int mode, byte[] blob, AppleClientIdentity? client)
    {
        // Holds zlib-format output from ZLibStream.
        using var gzip = new MemoryStream();
        // The inner using disposes the compressor, flushing its final block before ToArray;
        // leaveOpen keeps the MemoryStream usable afterwards.
        using (var z = new ZLibStream(gzip, CompressionLevel.SmallestSize, leaveOpen: true))
            z.Write(blob);
        var root = new NSDictionary();
        var platform = client == null ? "Windows-x64"u8.ToArray() : Encoding.UTF8.GetBytes(client.Platform);
        // Without a client, the OS version string is used unless it exceeds 127 characters, in
        // which case the literal "Windows" replaces it.
        var osVersion = client != null
            ? Encoding.UTF8.GetBytes(client.OsVersion)
            : Environment.OSVersion.VersionString.Length > 127 ? "Windows"u8.ToArray() : Encoding.UTF8.GetBytes(Environment.OSVersion.VersionString);
        var remote = Fields(VarintField(1, 0), VarintField(2, 1), BytesField(3, platform), BytesField(4, "OblaVia"u8.ToArray()), BytesField(5, osVersion));
        root.Add("avcMediaStreamOptionRemoteEndpointInfo", new NSData(remote));
        root.Add("avcMediaStreamNegotiatorMode", mode);
        root.Add("avcMediaStreamNegotiatorMediaBlob", new NSData(gzip.ToArray()));
        // A fresh GUID is drawn per plist, so the two plists and the header callId all carry
        // different IDs.
        root.Add("avcMediaStreamOptionCallID", Guid.NewGuid().ToString().ToUpperInvariant());
        using var binary = new MemoryStream();
        BinaryPropertyListWriter.Write(binary, root);
        return binary.ToArray();
    }

    /// <summary>
    /// 46 bytes matches the key spacing in the offer header.
    /// </summary>
    private static byte[] RandomBlob() { var bytes = new byte[46]; RandomNumberGenerator.Fill(bytes); return bytes; }
    /// <summary>
    /// The tag is number &lt;&lt; 3 with wire type 0; for example, field 6 with value 4 encodes as
    /// 0x30 0x04.
    /// </summary>
    private static byte[] VarintField(int number, ulong value) => Fields(Varint((ulong)number << 3), Varint(value));
    /// <summary>
    /// Wire type 2: the tag, then the length as a varint, then the raw bytes.
    /// </summary>
    private static byte[] BytesField(int number, byte[] value) => Fields(Varint(((ulong)number << 3) | 2), Varint((ulong)value.Length), value);
    private static byte[] Varint(ulong value)
    {
        var output = new List<byte>(10);
        // Emits 7 bits at a time, low bits first, with a continuation bit; 300 becomes 0xAC 0x02,
        // and 0 becomes a single 0x00.
        while (value > 0x7f) { output.Add((byte)((value & 0x7f) | 0x80)); value >>= 7; }
        output.Add((byte)value); return output.ToArray();
    }
    private static byte[] Fields(params byte[][] fields)
    {
        // Concatenates the arrays in argument order into one exactly sized buffer.
        var output = new byte[fields.Sum(field => field.Length)];
        int cursor = 0;
        foreach (var field in fields) { field.CopyTo(output, cursor); cursor += field.Length; }
        return output;
    }
}

/// <summary>Media Stream message 1010 exchanged after a protocol-4+ media START.</summary>
internal readonly record struct AppleMediaStreamMessage(int Kind, int Length, ushort AudioPort, ushort VideoPort, ushort Video2Port, uint ErrorType, uint ErrorSubCode)
{
    /// <summary>
    /// Encoding is the rectangle encoding number that marks these messages; Ports, Answer and Error
    /// are kind values.
    /// </summary>
    public const int Encoding = 1010, Ports = 1, Answer = 2, Error = 3;

    public static AppleMediaStreamMessage? TryParse(ReadOnlySpan<byte> body)
    {
        // Bodies under 8 bytes give null; otherwise the kind is read from the first two bytes,
        // big-endian.
        if (body.Length < 8) return null;
        int kind = BinaryPrimitives.ReadUInt16BigEndian(body);
        // Ports reads 16-bit ports at offsets 8, 14 and 20, so it needs 24 bytes; Error needs 16.
        // A short body of either kind falls through to a generic record with zeroed fields.
        return kind switch
        {
            Ports when body.Length >= 24 => new(kind, body.Length, BinaryPrimitives.ReadUInt16BigEndian(body[8..]), BinaryPrimitives.ReadUInt16BigEndian(body[14..]), BinaryPrimitives.ReadUInt16BigEndian(body[20..]), 0, 0),
            Error when body.Length >= 16 => new(kind, body.Length, 0, 0, 0, BinaryPrimitives.ReadUInt32BigEndian(body[8..]), BinaryPrimitives.ReadUInt32BigEndian(body[12..])),
            _ => new(kind, body.Length, 0, 0, 0, 0, 0)
        };
    }

    /// <summary>
    /// Skips the first two bytes of each rectangle before parsing, but yields the full data,
    /// including those bytes, as the payload.
    /// </summary>
    public static IEnumerable<(AppleMediaStreamMessage Message, byte[] Payload)> In(FramebufferUpdate update)
    {
        foreach (var rectangle in update.Rectangles)
            if (rectangle.Encoding == Encoding && rectangle.Data.Length >= 2)
                if (TryParse(rectangle.Data.AsSpan(2)) is { } message)
                    yield return (message, rectangle.Data);
    }

    /// <summary>
    /// Kinds other than Ports and Error, including Answer, report only the kind and the body
    /// length.
    /// </summary>
    public override string ToString() => Kind switch
    {
        Ports => $"message 1 (ports audio={AudioPort} video={VideoPort} video2={Video2Port})",
        Error => $"message 3 (error type={ErrorType} sub-code={ErrorSubCode})",
        _ => $"message {Kind} ({Length} bytes)",
    };
}
