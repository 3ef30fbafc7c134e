namespace TerminalManager.Services.PamGateway;

/// <summary>
/// What clients honor: {clipboard, drives, printers, smartcards,
/// audio in, audio out}.
///
/// Narrowing is the ONLY operation and it happens here: server ∩ client. A
/// record cannot amplify (it has no Union by construction). For the two audio
/// flags, absence = declined, never an error.
/// </summary>
public sealed record PamRdpRedirections(bool Clipboard, bool Drives, bool Printers,
    bool Smartcards, bool AudioCapture, bool AudioPlayback)
{
    /// <summary>The zero reading — nothing redirected.</summary>
    public static PamRdpRedirections None { get; } = new(false, false, false, false, false, false);

    /// <summary>
    /// Field-by-field AND is commutative, so a.Narrow(b) equals b.Narrow(a) and narrowing by None
    /// always yields None.
    /// </summary>
    public PamRdpRedirections Narrow(PamRdpRedirections other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return new(
            Clipboard && other.Clipboard,
            Drives && other.Drives,
            Printers && other.Printers,
            Smartcards && other.Smartcards,
            AudioCapture && other.AudioCapture,
            AudioPlayback && other.AudioPlayback);
    }

    /// <summary>The receive side's reading of a record's hints: files and
    /// clipboard count only when they say "both"; devices names printers,
    /// smartcards, audio_in and audio_out. A missing device list names
    /// nothing.</summary>
    public static PamRdpRedirections FromHints(string? files, string? clipboard,
        IReadOnlyList<string>? devices)
    {
        // A null device list behaves exactly like an empty one: no device flag set.
        var dev = devices ?? Array.Empty<string>();
        return new PamRdpRedirections(
            string.Equals(clipboard, "both", StringComparison.Ordinal),
            string.Equals(files, "both", StringComparison.Ordinal),
            dev.Contains("printers", StringComparer.Ordinal),
            dev.Contains("smartcards", StringComparer.Ordinal),
            dev.Contains("audio_in", StringComparer.Ordinal),
            dev.Contains("audio_out", StringComparer.Ordinal));
    }
}
