using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>What a connection actually authenticates with.</summary>
public readonly record struct EffectiveSshKeyUse(string PrivateKey, string Passphrase,
    bool FromStore, bool Withheld, string? SourceName);

/// <summary>The one rule for which copy of an SSH key authenticates a connection:
/// the linked record's key is used whenever it is an SSH key; otherwise the
/// connection's own key is used.</summary>
public static class EffectiveSshKey
{
    /// <summary>
    /// A linked record that is an SSH key always wins, even when its key or passphrase is
    /// unavailable; Withheld then reports that. A null link or a link that is not a key falls back
    /// to the connection's own key, which is never withheld.
    /// </summary>
    public static EffectiveSshKeyUse For(Client connection, Credential? linked) =>
        linked is { IsSshKey: true }
            ? new EffectiveSshKeyUse(linked.PrivateKey, linked.KeyPassphrase,
                FromStore: true, Withheld: linked.PrivateKeyUnavailable || linked.KeyPassphraseUnavailable,
                SourceName: linked.Name)
            : new EffectiveSshKeyUse(connection.SshKey, connection.SshKeyPassphrase,
                FromStore: false, Withheld: false, SourceName: null);
}
