namespace TerminalManager.Services;

/// <summary>
/// Why a break glass draft cannot be submitted yet; None when it can.
/// </summary>
public enum PamBreakGlassProblem
{
    None = 0,
    ReasonShort,
    ReasonTooLong,
    TicketMissing,
    TicketTooLong,
    TicketInvalid,
    CodeShape,
}
