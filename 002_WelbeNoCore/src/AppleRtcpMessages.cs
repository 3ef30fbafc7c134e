using System.Buffers.Binary;

namespace WelbeNo.Core;

/// <summary>
/// Builders and parsers for the RTCP messages of the AirPlay 2 control
/// channel.
/// </summary>
public static class AppleRtcpMessages
{
    public readonly record struct RtcpReportBlock(
        uint Ssrc,
        uint ExtendedHighestSequence,
        uint LastSenderReport,
        uint DelaySinceLastSenderReport);

    /// <summary>
    /// True when the packet looks like RTCP: at least eight bytes,
    /// version 2, and a packet type from 192 to 223.
    /// </summary>
    public static bool IsRtcp(ReadOnlySpan<byte> packet)
    {
        // The top two bits of the first byte hold the version, so 0x80 under mask 0xC0 means
        // version 2.
        if (packet.Length >= 8 && (packet[0] & 0xC0) == 0x80)
        {
            var packetType = packet[1];
            return packetType >= 192 && packetType <= 223;
        }
        return false;
    }

    /// <summary>
    /// Minimal receiver report (PT 201) without report blocks.
    /// </summary>
    public static byte[] ReceiverReport(uint senderSsrc)
    {
        var message = new byte[8];
        message[0] = 0x80;
        message[1] = 201;
        // The length field counts 32-bit words minus one, so an 8-byte header is 1.
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), 1);
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), senderSsrc);
        return message;
    }

    /// <summary>
    /// Receiver report (PT 201) carrying up to 31 reception report blocks.
    /// </summary>
    public static byte[] ReceiverReport(
        uint senderSsrc,
        IReadOnlyList<RtcpReportBlock> blocks)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        if (blocks.Count == 0)
        {
            return ReceiverReport(senderSsrc);
        }
        // The report count has only five bits, so blocks beyond the 31st are dropped without an
        // error.
        var count = Math.Min(blocks.Count, 31);
        var message = new byte[8 + count * 24];
        message[0] = (byte)(0x80 | count);
        message[1] = 201;
        BinaryPrimitives.WriteUInt16BigEndian(
            message.AsSpan(2),
            checked((ushort)(1 + count * 6)));
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), senderSsrc);
        var offset = 8;
        for (var index = 0; index < count; index++)
        {
            var block = blocks[index];
            BinaryPrimitives.WriteUInt32BigEndian(
                message.AsSpan(offset),
                block.Ssrc);
            // Bytes 4 to 7 of each block stay zero, so fraction lost and cumulative loss are
            // always reported as zero; jitter at offset 12 stays zero too.
            BinaryPrimitives.WriteUInt32BigEndian(
                message.AsSpan(offset + 8),
                block.ExtendedHighestSequence);
            BinaryPrimitives.WriteUInt32BigEndian(
                message.AsSpan(offset + 16),
                block.LastSenderReport);
            BinaryPrimitives.WriteUInt32BigEndian(
                message.AsSpan(offset + 20),
                block.DelaySinceLastSenderReport);
            offset += 24;
        }
        return message;
    }

    /// <summary>
    /// One recovery request compound: a minimal receiver report, a
    /// payload-specific feedback packet (FMT 4) carrying the target SSRC
    /// and the sequence number, a second one (FMT 1), and a packet of
    /// type 192 naming the target SSRC.
    /// </summary>
    public static byte[] RecoveryRequest(uint senderSsrc, uint targetSsrc, byte sequence)
    {
        var message = new byte[48];
        // The first 8 bytes are the minimal receiver report; the rest of the 48 bytes is 20 + 12 +
        // 8.
        ReceiverReport(senderSsrc).CopyTo(message.AsSpan(0));
        var offset = 8;

        message[offset] = 0x84; // version 2, FMT 4, payload-specific feedback.
        // 0xCE is packet type 206.
        message[offset + 1] = 0xCE;
        // Length 4 means 5 words, or 20 bytes; bytes 8 to 11 and 17 to 19 stay zero.
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(offset + 2), 4);
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(offset + 4), senderSsrc);
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(offset + 12), targetSsrc);
        message[offset + 16] = sequence;
        offset += 20;

        message[offset] = 0x81; // version 2, FMT 1, payload-specific feedback.
        message[offset + 1] = 0xCE;
        // Length 2 means 12 bytes.
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(offset + 2), 2);
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(offset + 4), senderSsrc);
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(offset + 8), targetSsrc);
        offset += 12;

        message[offset] = 0x80; // version 2, packet type 192.
        message[offset + 1] = 0xC0;
        // Length 1 means 8 bytes, so this packet holds only the target SSRC after its header.
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(offset + 2), 1);
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(offset + 4), targetSsrc);
        return message;
    }

    /// <summary>
    /// Standard RTCP sender report (PT 200), 28 bytes, no report blocks
    /// (RC=0).
    /// </summary>
    public static byte[] SenderReport(
        uint senderSsrc,
        uint ntpSeconds,
        uint ntpFraction,
        uint rtpTimestamp)
    {
        var message = new byte[28];
        message[0] = 0x80;
        message[1] = 200;
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), 6);
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), senderSsrc);
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(8), ntpSeconds);
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(12), ntpFraction);
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(16), rtpTimestamp);
        return message;
    }

    /// <summary>
    /// Sender report stamped with the current time as NTP, with a 90 kHz
    /// RTP timestamp taken from the same clock.
    /// </summary>
    public static byte[] SenderReportNow(uint senderSsrc)
    {
        var seen = DateTimeOffset.UtcNow;
        var milliseconds = seen.ToUnixTimeMilliseconds();
        var secondsSinceEpoch = milliseconds / 1000;
        var fraction = milliseconds % 1000;
        // 2208988800 is the number of seconds between the NTP epoch (1900) and the Unix epoch
        // (1970).
        var ntpSeconds = (uint)(secondsSinceEpoch + 2208988800L);
        // Scales milliseconds to a 32-bit binary fraction; for example, 500 ms gives 0x80000000.
        var ntpFraction = (uint)(fraction * 0x1_0000_0000L / 1000);
        // 90 ticks per millisecond gives the 90 kHz rate; the cast keeps only the low 32 bits, so
        // the value wraps.
        var rtpTimestamp = (uint)(milliseconds * 90);
        return SenderReport(senderSsrc, ntpSeconds, ntpFraction, rtpTimestamp);
    }

    /// <summary>
    /// Every sender report in an RTCP compound as (sender SSRC, middle
    /// 32 bits of its NTP time).
    /// </summary>
    public static IReadOnlyList<(uint Ssrc, uint NtpMiddle)> ParseSenderReports(
        ReadOnlySpan<byte> compound)
    {
        var reports = new List<(uint, uint)>();
        var offset = 0;
        while (offset + 4 <= compound.Length)
        {
            // The length field is words minus one; it is checked against the buffer before any
            // payload byte is read.
            var length = (BinaryPrimitives.ReadUInt16BigEndian(compound.Slice(offset + 2, 2)) + 1) * 4;
            if (length <= 0 || offset + length > compound.Length)
            {
                break;
            }
            // A report whose length field claims fewer than 16 bytes is skipped, not misread.
            if (compound[offset + 1] == 200 && length >= 16)
            {
                // Low 16 bits of the seconds and high 16 bits of the
                // fraction form the middle 32 bits of the NTP time.
                var ssrc = BinaryPrimitives.ReadUInt32BigEndian(compound.Slice(offset + 4, 4));
                var ntpSeconds = BinaryPrimitives.ReadUInt32BigEndian(compound.Slice(offset + 8, 4));
                var ntpFraction = BinaryPrimitives.ReadUInt32BigEndian(compound.Slice(offset + 12, 4));
                // For example, seconds 0x12345678 and fraction 0x9ABCDEF0 give 0x56789ABC.
                reports.Add((ssrc, ((ntpSeconds & 0xFFFF) << 16) | (ntpFraction >> 16)));
            }
            offset += length;
        }
        return reports;
    }

    /// <summary>
    /// RTCP APP packet (PT 204) carrying the sender SSRC, the value 5 and
    /// the given donl.
    /// </summary>
    public static byte[] LongTermReferenceAck(uint senderSsrc, ushort donl)
    {
        var message = new byte[16];
        message[0] = 0x80;
        message[1] = 204;
        // Length 3 means 4 words, or 16 bytes.
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), 3);
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), senderSsrc);
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(8), 5);
        // The ushort value fills the low 16 bits of a 32-bit big-endian field.
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(12), donl);
        return message;
    }
}
