namespace TerminalManager.Services;

/// <summary>
/// What a connect through the gateway does next: go on with the chosen account, drop a row that is
/// gone, show a sentence, ask for the account, or stop.
/// </summary>
public enum PamConnectOutcome
{
    Proceed,
    Gone,
    ShowSentence,
    AskAccount,
    NothingTaken,
    NoAccount,
    Unavailable,
}
