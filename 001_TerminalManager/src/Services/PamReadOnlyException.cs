namespace TerminalManager.Services;

/// <summary>Raised when a change is attempted while the catalogue comes from the read-only PAM Gateway.</summary>
public sealed class PamReadOnlyException : NotSupportedException
{
    /// <summary>
    /// The message is a localization key passed through LocalizationService.T, so rewording it
    /// changes the lookup.
    /// </summary>
    public PamReadOnlyException() : base(TerminalManager.Localization.LocalizationService.T("Not available in PAM Gateway mode: the gateway's catalogue is read-only.")) { }
}
