namespace TerminalManager.Services;

/// <summary>
/// What one dispatch of source-host commands reported, handed back as it arrived.
/// </summary>
/// <param name="Result">What the host reported. Null for a skip.</param>
/// <param name="Detail">What was said, when there is anything worth saying.</param>
/// <param name="SignedInAs">Which account received the key.</param>
public sealed record KeyInstallOutcome(
    SshKeyInstallResult? Result,
    string? Detail = null,
    string? SignedInAs = null)
{
    /// <summary>
    /// A skip carries no result, so callers tell it apart from a failure by Result being null.
    /// </summary>
    public static KeyInstallOutcome Skipped(string? detail = null) => new(null, detail);

    /// <summary>
    /// A failure always states why, unlike a skip whose detail is optional.
    /// </summary>
    public static KeyInstallOutcome Failed(string detail) => new(SshKeyInstallResult.Failed, detail);
}
