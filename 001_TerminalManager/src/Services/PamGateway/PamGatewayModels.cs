namespace TerminalManager.Services.PamGateway;

/// <summary>Lifecycle phase of one request.</summary>
public enum PamRequestPhase
{
    /// <summary>
    /// Zero is reserved for a phase the code does not recognise, so a default-initialised value
    /// never reads as a real lifecycle state.
    /// </summary>
    Unknown = 0,
    Pending = 1,
    Scheduled = 2,
    Active = 3,
    Ended = 4,
    Denied = 5,
    Cancelled = 6,
    Expired = 7,
    Revoked = 8,
}

/// <summary>How a target requires a startup ticket.</summary>
public enum PamTicketMode
{
    None = 0,
    Optional = 1,
    Required = 2,
}

/// <summary>The three shells the browser can run inside a session.</summary>
public enum PamShellKind
{
    Posix = 0,
    PowerShell = 1,
    Cmd = 2,
}

/// <summary>File-manager actions the gateway allows.</summary>
public enum PamFileAction
{
    List = 0,
    Download = 1,
    Upload = 2,
    NewFolder = 3,
    NewFile = 4,
    Rename = 5,
    Delete = 6,
    /// <summary>Change Unix permissions (octal mode, optional recursive).</summary>
    Chmod = 7,
    /// <summary>Remote → browser editor → save back in place.</summary>
    EditAndReupload = 8,
    /// <summary>Copy a remote file or folder to another remote path.</summary>
    CopyOnServer = 9,
    /// <summary>Move a remote path to a local folder chosen in the browser.</summary>
    MoveRemoteToLocal = 10,
    /// <summary>Move a local path (server clipboard) to a remote directory.</summary>
    MoveLocalToRemote = 11,
    /// <summary>Open a file — not an SFTP verb.</summary>
    Open = 12,
}

/// <summary>Verdict of the grant-time TLS probe.</summary>
public enum PamTlsVerdict
{
    /// <summary>Issuer recognised as one of ours — stream allowed.</summary>
    Trusted = 0,
    /// <summary>Unknown chain — visible on grant, stream refused anyway.</summary>
    Unknown = 1,
    /// <summary>Previously trusted issuer no longer matches — hard-failed, never overridable.</summary>
    Changed = 2,
    /// <summary>
    /// Sits between Changed and Unreadable; like every verdict other than Trusted, it is one under
    /// which the stream is not allowed.
    /// </summary>
    Refused = 3,
    /// <summary>No answer — fail-closed.</summary>
    Unreadable = 4,
}

/// <summary>
/// Why a session draft cannot be submitted yet. The page disables the
/// activate control and shows the Czech text itself, so the operator sees
/// <em>what</em> is wrong instead of a greyed-out button.
/// </summary>
public enum PamDraftProblem
{
    /// <summary>
    /// Zero means the draft is submittable, so a default value blocks nothing.
    /// </summary>
    None = 0,
    ReasonMissing = 1,
    ReasonTooLong = 2,
    TicketMissing = 3,
    TicketTooLong = 4,
    /// <summary>A ticket is supplied but is not a plausible change reference.</summary>
    TicketInvalid = 5,
    DurationOutOfRange = 6,
    StartNotLater = 7,
    StartTooFar = 8,
    OutsideWindow = 9,
}

/// <summary>
/// The database-password phase the operator currently owes the account.
/// The control plane owns the <em>when</em> — this
/// never <em>computes</em> it. Closed: whatever the browser reports that is
/// not one of these three is read as <see cref="FirstUse"/>, the state that
/// forbids nothing, so a request can neither farm a stronger phase nor throttle
/// another account on the target.
/// </summary>
public enum PamDbPassPhase
{
    /// <summary>
    /// Must stay zero: an unrecognised phase falls back to FirstUse, and a default-initialised
    /// value lands in the same permissive state.
    /// </summary>
    FirstUse = 0,
    AfterFirstUse = 1,
    Over = 2,
}

/// <summary>
/// Flags enum: Up and Down are distinct bits, so they combine, and None (zero) means no transfer in
/// either direction.
/// </summary>
[System.Flags]
public enum PamFileDirection
{
    None = 0,
    Up = 1,
    Down = 2,
    /// <summary>
    /// Written as the OR of the two bits so that Both equals Up | Down and passes a HasFlag test
    /// for either direction.
    /// </summary>
    Both = 1 | 2,
}
