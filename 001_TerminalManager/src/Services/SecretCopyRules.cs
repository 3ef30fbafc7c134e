using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>
/// What a copy of a connection or credential may carry of the source's secrets. A secret that is
/// stored but could not be read here (the vault is locked, or it was sealed under another key)
/// is bound to the source row, so a copy cannot take it along.
/// </summary>
public static class SecretCopyRules
{
    /// <summary>True when the connection holds a stored secret that could not be read here.</summary>
    public static bool HasUnreadableSecret(Client c) =>
        c.PasswordUnavailable || c.SshKeyUnavailable || c.KeyPassphraseUnavailable;

    /// <summary>True when the credential holds a stored secret that could not be read here.</summary>
    public static bool HasUnreadableSecret(Credential c) =>
        c.PasswordUnavailable || c.TotpUnavailable || c.PrivateKeyUnavailable || c.KeyPassphraseUnavailable;

    /// <summary>
    /// Empties every secret of <paramref name="copy"/> that could not be read, so the copy shows
    /// that field as not set rather than as locked. Readable secrets are kept.
    /// </summary>
    public static void DropUnreadableSecrets(Client copy)
    {
        if (copy.PasswordUnavailable)
        {
            copy.Password = null; copy.ProtectedPassword = null; copy.PasswordUnavailable = false;
        }
        if (copy.SshKeyUnavailable)
        {
            copy.SshKey = null; copy.ProtectedSshKey = null; copy.SshKeyUnavailable = false;
        }
        if (copy.KeyPassphraseUnavailable)
        {
            copy.SshKeyPassphrase = null; copy.ProtectedKeyPassphrase = null; copy.KeyPassphraseUnavailable = false;
        }
    }

    /// <inheritdoc cref="DropUnreadableSecrets(Client)"/>
    public static void DropUnreadableSecrets(Credential copy)
    {
        if (copy.PasswordUnavailable)
        {
            copy.Password = null; copy.ProtectedPassword = null; copy.PasswordUnavailable = false;
        }
        if (copy.TotpUnavailable)
        {
            copy.TotpSecret = null; copy.ProtectedTotpSecret = null; copy.TotpUnavailable = false;
        }
        if (copy.PrivateKeyUnavailable)
        {
            copy.PrivateKey = null; copy.ProtectedPrivateKey = null; copy.PrivateKeyUnavailable = false;
        }
        if (copy.KeyPassphraseUnavailable)
        {
            copy.KeyPassphrase = null; copy.ProtectedKeyPassphrase = null; copy.KeyPassphraseUnavailable = false;
        }
    }
}
