/*
 * Maps credential kinds to stored strings and back. Only "sshkey", trimmed and in any case, parses
 * as SshKey; anything else, null included, parses as Password.
 */
namespace TerminalManager.Models;

public static class CredentialKinds
{
    public const string PasswordValue = "password";
    public const string SshKeyValue = "sshkey";

    public static string ToStorage(this CredentialKind kind)
        => kind == CredentialKind.SshKey ? SshKeyValue : PasswordValue;

    public static CredentialKind Parse(string stored)
        => string.Equals(stored?.Trim(), SshKeyValue, StringComparison.OrdinalIgnoreCase)
            ? CredentialKind.SshKey
            : CredentialKind.Password;
}
