namespace TerminalManager.Services.PamGateway;

/// <summary>
/// What a server's rule allows for its gateway sessions: the direction files may
/// travel, whether the terminal is offered, and whether the server is reached
/// over Telnet or WinRM, which have no file transfer -- and therefore what is
/// refused and what is said about it.
/// </summary>
public sealed record PamFilePolicy(
    PamFileDirection Files, bool Terminal, bool Telnet = false, bool WinRm = false)
{
    /// <summary>
    /// Built from the wire strings. `app` gets neither files nor the terminal;
    /// kinds that have no file transfer take the terminal.
    /// </summary>
    public static PamFilePolicy From(string files, bool? terminal, string? protocol = null)
        => protocol == "app"
            ? new PamFilePolicy(PamFileDirection.None, false)
            : IsTerminalOnly(protocol)
            ? new PamFilePolicy(PamFileDirection.None, terminal ?? true, protocol == "telnet", protocol == "winrm")
            : new PamFilePolicy(Parse(files), terminal ?? true);

    /// <summary>The kinds that have no file transfer and take the terminal instead.</summary>
    public static bool IsTerminalOnly(string? protocol)
        => protocol is "telnet" or "winrm";

    /// <summary>True for Telnet and PowerShell-over-WinRM: neither has file transfer through the gateway.</summary>
    public bool TerminalOnly => Telnet || WinRm;

    /// <summary>
    /// Any unknown or null wire value falls to None, refusing files rather than guessing a
    /// direction.
    /// </summary>
    public static PamFileDirection Parse(string? files) => files switch
    {
        "up" => PamFileDirection.Up,
        "down" => PamFileDirection.Down,
        "both" => PamFileDirection.Both,
        _ => PamFileDirection.None,
    };

    /// <summary>
    /// False for None only; the terminal-only kinds always arrive here with None.
    /// </summary>
    public bool FilesAvailable => Files != PamFileDirection.None;

    /// <summary>
    /// Up and Down are flag bits, so Both passes either test; edit-and-reupload and moving to the
    /// local side need both bits.
    /// </summary>
    public bool Allows(PamFileAction action) => action switch
    {
        PamFileAction.List => FilesAvailable,
        PamFileAction.Download or PamFileAction.Open => (Files & PamFileDirection.Down) != 0,
        PamFileAction.Upload or PamFileAction.NewFolder or PamFileAction.NewFile
            or PamFileAction.Rename or PamFileAction.Delete or PamFileAction.Chmod
            or PamFileAction.MoveLocalToRemote => (Files & PamFileDirection.Up) != 0,
        PamFileAction.EditAndReupload or PamFileAction.MoveRemoteToLocal => Files == PamFileDirection.Both,
        _ => false,
    };

    /// <summary>
    /// Telnet and WinRM come first because their policy carries None, which would otherwise read as
    /// a rule refusal.
    /// </summary>
    public string RefusalNote(PamFileAction action)
    {
        // Whether the rule allows downloading at all -- the single-direction
        // gates below take that from it instead of guessing what a refused
        // action means.
        var down = (Files & PamFileDirection.Down) != 0;
        // For edit-and-reupload a rule that allows download must lack upload, and the reverse;
        // both moving branches and the default end in the same change-refused text.
        return Telnet ? "File transfer is not available for Telnet servers."
            : WinRm ? "PowerShell through the gateway has no file transfer."
            : action == PamFileAction.CopyOnServer
            ? "Copying on the server is not available through the gateway."
            : !FilesAvailable
            ? "The gateway's rules do not allow file transfer to this server."
            : action is PamFileAction.Download or PamFileAction.Open
            ? "Download is not allowed by the gateway's rule."
            : action is PamFileAction.Upload or PamFileAction.MoveLocalToRemote
            ? "Upload is not allowed by the gateway's rule."
            : action == PamFileAction.EditAndReupload
            ? (down ? "Upload is not allowed by the gateway's rule." : "Download is not allowed by the gateway's rule.")
            : action == PamFileAction.MoveRemoteToLocal && !down
            ? "Download is not allowed by the gateway's rule."
            : action == PamFileAction.MoveRemoteToLocal
            ? "Changing files on this server is not allowed by the gateway's rule."
            : "Changing files on this server is not allowed by the gateway's rule.";
    }
}
