namespace TerminalManager.Services;

/// <summary>A form whose row was changed by someone else while it was open.</summary>
public static class RowChangedElsewhere
{
    /// <summary>
    /// The row version the form saves against next: the reloaded row's, so the next save replaces
    /// what is there now; null when the row is gone (there is nothing left to compare with).
    /// </summary>
    public static string? NextBase(string? formVersion, bool stillThere, string? reloadedVersion) =>
        stillThere ? reloadedVersion ?? formVersion : null;
}
