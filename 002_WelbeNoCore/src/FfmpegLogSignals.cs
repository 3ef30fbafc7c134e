using System.Text.RegularExpressions;
using FFmpeg.Logging;

namespace WelbeNo.Core;

/// <summary>Turns the FFmpeg messages a decoder produces while it loses something into the signals its return code
/// cannot carry, heard on the thread doing the decoding so only that decoder's messages are heard.</summary>
internal static class FfmpegLogSignals
{
    /// <summary>The listener for the current thread's decoder, if any.</summary>
    [ThreadStatic] private static Action<FfmpegLogSignal, string>? _listener;

    /// <summary>
    /// Set to 1 by the first subscriber and never cleared, so the handler is attached once per
    /// process.
    /// </summary>
    private static int _subscribed;

    /// <summary>
    /// Largest shortfall, in bytes, that still counts as a slice ending a little early rather than
    /// as unrelated damage.
    /// </summary>
    internal const int MaximumTailShortBytes = 64;

    /// <summary>Subscribe once: a second subscription would deliver every message twice.</summary>
    internal static void EnsureSubscribed()
    {
        // Exchange makes the check and the claim one step, so two threads initializing at once
        // cannot both subscribe.
        if (Interlocked.Exchange(ref _subscribed, 1) != 0) return;
        // A null message is delivered as empty, which classifies as no signal.
        Logger.LogMessageReceived += (message, _, _, _) => Deliver(message ?? string.Empty);
    }

    /// <summary>Hear what this thread's decoder loses, until the scope is disposed; scopes nest.</summary>
    internal static ListenScope Listen(Action<FfmpegLogSignal, string>? listener)
    {
        // The thread-static field is swapped per thread, so a listener set here never hears
        // another thread's decoder.
        var previous = _listener;
        _listener = listener;
        return new ListenScope(previous);
    }

    internal static void Deliver(string message)
    {
        // A callback crossing back into unmanaged code must never throw.
        try
        {
            // Read once into a local so the listener checked for null is the one invoked.
            var listener = _listener;
            if (listener is null) return;
            var signal = Classify(message);
            if (signal != FfmpegLogSignal.None) listener(signal, message);
        }
        catch
        {
        }
    }

    private static readonly string[] HardwareFailures =
    [
        "failed to get the decoder guids", // d3d11va
        "failed setup for format d3d11",
        "hwaccel initialisation returned error",
    ];

    private static readonly string[] ReferenceFailures =
    [
        "reference picture missing", // h264
        "missing reference picture",
        "could not find ref", // hevc: the referenced picture was never decoded
    ];

    private static readonly string[] DiscardedSlices =
    [
        "non-existing pps", // h264
        "decode_slice_header error",
    ];

    private static readonly Regex TailShort = new(
        @"error while decoding MB \d+ \d+, bytestream -(\d+)(?!\d)", RegexOptions.CultureInvariant);

    /// <summary>
    /// Order matters: hardware failures win over reference losses, which win over discarded slices,
    /// which win over a short tail; the first match is returned.
    /// </summary>
    internal static FfmpegLogSignal Classify(string? message)
    {
        if (string.IsNullOrEmpty(message)) return FfmpegLogSignal.None;

        foreach (var phrase in HardwareFailures)
            if (message.Contains(phrase, StringComparison.OrdinalIgnoreCase)) return FfmpegLogSignal.HardwareFailed;
        foreach (var phrase in ReferenceFailures)
            if (message.Contains(phrase, StringComparison.OrdinalIgnoreCase)) return FfmpegLogSignal.ReferenceMissing;
        // Both phrases must appear in the same message; either alone is not treated as a lost
        // reference.
        if (message.Contains("number of reference frames", StringComparison.OrdinalIgnoreCase)
            && message.Contains("exceeds max", StringComparison.OrdinalIgnoreCase))
            return FfmpegLogSignal.ReferenceMissing;
        foreach (var phrase in DiscardedSlices)
            if (message.Contains(phrase, StringComparison.OrdinalIgnoreCase)) return FfmpegLogSignal.SliceDiscarded;

        // Only the last number is captured, e.g. "error while decoding MB 3 7, bytestream -12"
        // gives 12; the lookahead stops a longer number from matching as its prefix.
        var tailShort = TailShort.Match(message);
        // A value that fails to parse or exceeds 64 yields no signal at all, not a different one.
        if (tailShort.Success
            && int.TryParse(tailShort.Groups[1].ValueSpan, out var beyond)
            && beyond <= MaximumTailShortBytes) return FfmpegLogSignal.SliceTailShort;

        return FfmpegLogSignal.None;
    }

    /// <summary>Restores the previous listener on dispose, so a decode running inside another's still reports.</summary>
    internal readonly struct ListenScope(Action<FfmpegLogSignal, string>? previous) : IDisposable
    {
        /// <summary>
        /// Restores the listener that was current at Listen, not null, so disposing an inner scope
        /// hands reporting back to the outer one.
        /// </summary>
        public void Dispose() => _listener = previous;
    }
}
