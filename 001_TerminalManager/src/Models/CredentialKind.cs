namespace TerminalManager.Models;

/// <summary>What a credential holds: a password, or an SSH private key. Stored as "password" / "sshkey".</summary>
public enum CredentialKind
{
    Password,
    SshKey,
}
