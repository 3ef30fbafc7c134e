namespace TerminalManager.Models;

/// <summary>
/// The on-request state shown on a PAM row: nothing to ask for, can be requested, a request
/// waits for approval, or an approved request starts later.
/// </summary>
public enum PamRequestMark
{
    None,
    OnRequest,
    Pending,
    Scheduled,
}
