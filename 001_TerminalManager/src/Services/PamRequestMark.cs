namespace TerminalManager.Services;

/// <summary>
/// The mark an on-request row carries in the tree: none, requestable, a request waiting for
/// approval, or an approved request that has not begun.
/// </summary>
public enum PamRequestMark
{
    None,
    OnRequest,
    Pending,
    Scheduled,
}
