/*
 * Holds VNC viewer settings for scaling, input, clipboard, encoding, timeout and encryption; the
 * text settings take values such as "smooth", "auto" or "prefer". Clone is a shallow copy, enough
 * because every member is a value or a string.
 */
namespace TerminalManager.Models;

public class VncOptions
{
    public bool RemoteResize { get; set; }
    public bool ViewOnly { get; set; }
    public bool EmulateMiddleButton { get; set; }

    public bool FitToWindow { get; set; } = true;
    public string ScalingQuality { get; set; } = "smooth";
    public int MaxUpdateRate { get; set; } = 60;

    public bool HideLocalCursor { get; set; } = true;

    public bool AcceptClipboard { get; set; } = true;
    public bool SendClipboard { get; set; } = true;
    public bool ShareDesktop { get; set; } = true;
    public string PreferredEncoding { get; set; } = "auto";

    public int ConnectTimeoutSeconds { get; set; } = 15;

    public string Encryption { get; set; } = "prefer";

    public VncOptions Clone() => (VncOptions)MemberwiseClone();
}
