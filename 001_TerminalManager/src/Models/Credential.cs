/*
 * Models a stored credential, either a password or an SSH key. Each plain secret field sits beside
 * a protected copy and an unavailable flag, and further flags record secrets that were withheld or
 * dropped. Server-side state such as row version, edit right and type is marked JsonIgnore, so it
 * stays out of JSON serialization. Computed properties derive the glyph, the key summary text, the
 * owner text and the preferred authentication method from Kind and the stored values.
 */
using System.Text.Json.Serialization;

namespace TerminalManager.Models;

public class Credential
{
    public int Id { get; set; }
    [JsonIgnore]
    public string RowVersion { get; set; }
    [JsonIgnore]
    public bool? ServerCanEdit { get; set; }
    [JsonIgnore]
    public bool ViewOnly => Id > 0 && ServerCanEdit == false;
    /// <summary>The record type the cloud server reports for the credential.</summary>
    [JsonIgnore]
    public string Type { get; set; }
    public int? CreatedBy { get; set; }
    public string CreatedByName { get; set; }
    /// <summary>
    /// Defaults to true, so the creator is taken to exist unless set otherwise.
    /// </summary>
    public bool CreatedByExists { get; set; } = true;

    public string OwnerDisplay => Client.OwnerText(CreatedByName, CreatedByExists);

    public string Name { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; }
    public string ProtectedPassword { get; set; }
    public bool PasswordUnavailable { get; set; }
    [JsonIgnore]
    public bool PasswordWithheldByPortal { get; set; }
    public string Uid { get; set; } = "";
    public string Group { get; set; }
    public string TotpSecret { get; set; }
    public string ProtectedTotpSecret { get; set; }
    public bool TotpUnavailable { get; set; }
    public bool SecretsDroppedByGuard { get; set; }

    public CredentialKind Kind { get; set; }
    public bool IsSshKey => Kind == CredentialKind.SshKey;
    public bool IsPassword => Kind == CredentialKind.Password;

    public static readonly string PasswordGlyph = "lock";
    public static readonly string SshKeyGlyph = "key";
    public string Glyph => IsSshKey ? SshKeyGlyph : PasswordGlyph;

    public string PrivateKey { get; set; }
    public string ProtectedPrivateKey { get; set; }
    public bool PrivateKeyUnavailable { get; set; }
    public string KeyPassphrase { get; set; }
    public string ProtectedKeyPassphrase { get; set; }
    public bool KeyPassphraseUnavailable { get; set; }
    public string PublicKey { get; set; }
    public string Comment { get; set; }

    /// <summary>
    /// Three states: a loaded private key, a key that exists but could not be read (shown as
    /// locked), or no key.
    /// </summary>
    public string KeySummary => string.IsNullOrEmpty(PrivateKey)
        ? (PrivateKeyUnavailable ? TerminalManager.Localization.LocalizationService.T("Stored (locked)") : TerminalManager.Localization.LocalizationService.T("not set"))
        : TerminalManager.Localization.LocalizationService.T("Stored in this credential");

    public bool HasCopyableKey => IsSshKey && !string.IsNullOrEmpty(PrivateKey);
    public bool HasPublicKey => IsSshKey && !string.IsNullOrWhiteSpace(PublicKey);
    public bool HasComment => !string.IsNullOrWhiteSpace(Comment);
    /// <summary>
    /// Any kind other than SshKey prefers password.
    /// </summary>
    public string PreferredAuthMethod => IsSshKey ? "key" : "password";

    public override string ToString() => Name;

    /// <summary>
    /// MemberwiseClone makes a shallow copy. Every member here is a value type or an immutable
    /// string, so edits to the copy leave the original unchanged.
    /// </summary>
    public Credential Clone() => (Credential)MemberwiseClone();
}
