namespace TerminalManager.Services;

/// <summary>
/// How sending a request ended: refused by the gateway (the form stays), or filed.
/// </summary>
public enum PamRequestSendOutcome
{
    Refused,
    Filed,
}
