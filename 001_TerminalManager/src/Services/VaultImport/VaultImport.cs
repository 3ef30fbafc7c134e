using System;

namespace TerminalManager.Services.VaultImport;

// Wrong password and damaged file stay apart from NothingReadable: the GUI
// needs to say which one, and asking for the password again is the only
// action that can ever succeed in the first case.
internal abstract class VaultImportException : InvalidOperationException
{
    protected VaultImportException(string message) : base(message)
    {
    }
}

internal sealed class VaultFormatException : VaultImportException
{
    public VaultFormatException(string message) : base(message)
    {
    }
}

/// <summary>
/// Fixed message, so the GUI can re-prompt for the password without inspecting its text.
/// </summary>
internal sealed class VaultWrongPasswordException : VaultImportException
{
    public VaultWrongPasswordException() : base("Wrong password.")
    {
    }
}

internal sealed class VaultUnsupportedException : VaultImportException
{
    /// <summary>
    /// Matched against What, not the message, so a change to the wording does not break
    /// AccountRestricted.
    /// </summary>
    public const string AccountRestrictedWhat = "account-restricted export";

    public string What { get; }

    public VaultUnsupportedException(string what)
        : base("This export cannot be read (" + what + ").")
        => What = what;

    // Lets a caller tell this case apart without comparing the message text.
    public bool AccountRestricted => What == AccountRestrictedWhat;
}
