namespace TerminalManager.Models;

/// <summary>
/// Changed defaults to true, so a plain use record counts as a change unless set otherwise.
/// </summary>
public sealed record ConnectionUse(DateTime AtUtc, string By, bool Changed = true);
