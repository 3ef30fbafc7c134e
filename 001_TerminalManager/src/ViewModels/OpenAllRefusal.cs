namespace TerminalManager.ViewModels
{
    /// <summary>Why "open all" in a folder leaves a connection unopened, or None.</summary>
    public enum OpenAllRefusal
    {
        None,
        CredentialBlocked,
        PasswordUnavailable,
        NoPassword,
    }
}
