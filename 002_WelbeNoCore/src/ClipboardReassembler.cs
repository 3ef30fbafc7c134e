using System;
using System.Collections.Generic;

namespace WelbeNo.Core;

/// <summary>
/// Accumulates the records of a message that was fragmented during transmission and releases the complete
/// message when its announced size is reached.
///
/// Two problems are avoided here: a header that announces an impossible size leading to a huge buffer, and a
/// message whose remaining records never arrive, which would keep the accumulation alive indefinitely.
/// </summary>
public sealed class ClipboardReassembler
{
    private const int MaxMessageBytes = 32 * 1024 * 1024;

    /// <summary>Time allowed between two records before a partial message is dropped.</summary>
    public const int StallTimeoutMs = 10_000;

    /// <summary>The slowest rate accepted when setting the overall deadline of a message.</summary>
    public const int MinimumBytesPerSecond = 64 * 1024;

    private readonly Func<long> _clock;
    private readonly List<byte> _buffer = [];
    private int _expected;
    private long _deadline;
    private long _absoluteDeadline;

    public ClipboardReassembler(Func<long>? clock = null) => _clock = clock ?? (() => Environment.TickCount64);

    public bool InProgress => _buffer.Count > 0;

    /// <summary>
    /// Adds the body of one record and returns true when the body belonged to a clipboard message.
    /// When the message was completed, <paramref name="message"/> is filled with exactly the announced bytes.
    /// </summary>
    public bool TryFeed(ReadOnlySpan<byte> record, out byte[]? message)
    {
        message = null;
        // Checked before the new record is handled, so a stalled partial message is dropped and
        // this record can start a new message.
        if (_buffer.Count > 0 && (_clock() >= _deadline || _clock() >= _absoluteDeadline))
        {
            Abandon();
        }

        // Only the first record of a message is parsed as a header; the records after it are
        // appended without inspection.
        if (_buffer.Count == 0)
        {
            var header = AppleClipboardCodec.TryParseSendHeader(record);
            if (header is not { } announced)
            {
                return false;
            }

            // The sum is done in long so that 16 added to a compressed size near int.MaxValue
            // cannot wrap.
            var total = 16 + (long)announced.CompressedSize;
            if (announced.CompressedSize < 0 || total > MaxMessageBytes)
            {
                return false;
            }
            _expected = (int)total;
            // Example: a 640 KiB message at 64 KiB per second gets 10 s of transfer plus the 10 s
            // stall allowance, 20 s in all.
            _absoluteDeadline = _clock() + StallTimeoutMs + total * 1000 / MinimumBytesPerSecond;
        }

        _buffer.AddRange(record);
        // The stall deadline restarts with each record, while the absolute deadline stays fixed
        // from the header.
        _deadline = _clock() + StallTimeoutMs;
        if (_buffer.Count >= _expected)
        {
            // Only the announced bytes are returned; any bytes past them in the final record are
            // discarded along with the buffer.
            message = _buffer.GetRange(0, _expected).ToArray();
            Abandon();
        }
        return true;
    }

    private void Abandon()
    {
        _buffer.Clear();
        _expected = 0;
        _deadline = 0;
        _absoluteDeadline = 0;
    }
}
