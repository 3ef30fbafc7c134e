namespace TerminalManager.Models;

/// <summary>
/// Changed defaults to true, so a plain use record counts as a change unless set otherwise.
/// Server is true when the use was read from the server's catalog rather than recorded here.
/// </summary>
public sealed record ConnectionUse(DateTime AtUtc, string By, bool Changed = true, bool Server = false);
