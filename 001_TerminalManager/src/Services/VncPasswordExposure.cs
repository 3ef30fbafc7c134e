namespace TerminalManager.Services;

/// <summary>What to do with a VNC password the server asks for (see <see cref="VncSecurity.DecidePasswordExposure"/>).</summary>
public enum VncPasswordExposure
{
    /// <summary>Send it without asking.</summary>
    Send,
    /// <summary>Ask the user first: the link is not encrypted.</summary>
    Ask,
    /// <summary>Do not send it.</summary>
    Refuse,
}
