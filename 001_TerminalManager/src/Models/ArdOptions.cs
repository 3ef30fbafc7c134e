using System;
using System.Globalization;
using System.Text.Json.Serialization;

namespace TerminalManager.Models;

/// <summary>
/// Options for an <c>ard</c> session.
/// </summary>
public class ArdOptions
{
    public const double DefaultMaxBitrateMbps = 20d;

    /// <summary>"mirror" stays "mirror"; anything else reads as "private".</summary>
    public static string NormalizeScreenMode(string? value)
        => (value ?? "").Trim().ToLowerInvariant() == "mirror" ? "mirror" : "private";

    /// <summary>"hevc" stays "hevc"; anything else reads as "h264".</summary>
    public static string NormalizeVideoCodec(string? value)
        => (value ?? "").Trim().ToLowerInvariant() == "hevc" ? "hevc" : "h264";

    public string ScreenMode { get; set; } = "private";

    /// <summary>The agreed ceiling in Mbit/s. Null = never set.</summary>
    public double? MaxBitrateMbps { get; set; }

    public int RefreshRate { get; set; } = 60;

    /// <summary>30 stays 30; anything else reads as 60.</summary>
    public static int NormalizeRefreshRate(int value) => value is 30 ? 30 : 60;

    /// <summary>The agreed ceiling, rounded. A value outside 1..100 reads back as unset.</summary>
    public static double? NormalizeMaxBitrateMbps(double? value)
        => value is { } v && double.IsFinite(v) && v >= 1 && v <= 100
            ? Math.Round(v, MidpointRounding.AwayFromZero)
            : null;

    /// <summary>"Limit" unticked = no limit, whatever the box holds. Ticked = the box, or else
    /// the value the session was opened with, or else the default ceiling.</summary>
    public static double? ResolveMaxBitrateMbps(bool ticked, string? text, double? openedWith)
        => ticked ? ParseMaxBitrateMbps(text) ?? NormalizeMaxBitrateMbps(openedWith) ?? DefaultMaxBitrateMbps : null;

    // Plain ASCII digits only, clamped to 1..100; anything else is unreadable.
    public static double? ParseMaxBitrateMbps(string? text)
        => int.TryParse((text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? Math.Clamp((double)n, 1, 100) : null;

    public bool HiDpiScaling { get; set; } = true;

    public bool Audio { get; set; } = true;

    /// <summary>What the remote may write into our clipboard.</summary>
    public bool AcceptClipboard { get; set; } = true;

    /// <summary>What we may offer to the remote from our clipboard.</summary>
    public bool SendClipboard { get; set; } = true;

    /// <summary>The stream codec: `h264` (the default) or `hevc`.</summary>
    public string VideoCodec { get; set; } = "h264";

    /// <summary>Never serialized.</summary>
    [Newtonsoft.Json.JsonIgnore]
    [global::System.Text.Json.Serialization.JsonIgnore]
    public bool PreferHighPerformance { get; set; } = true;

    /// <summary>
    /// A shallow copy is enough because every field is a value or a string.
    /// </summary>
    public ArdOptions Clone() => (ArdOptions)MemberwiseClone();
}
