namespace TerminalManager.Services;

/// <summary>
/// How a lost gateway session is told: as an ordinary loss, as access that has ended, as a way the
/// gateway closed, or as one to reconnect.
/// </summary>
public enum PamLossOutcome
{
    Ordinary,
    AccessEnded,
    WayClosed,
    Reconnect,
}
