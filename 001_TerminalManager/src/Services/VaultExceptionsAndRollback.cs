using TerminalManager.Localization;

namespace TerminalManager.Services;

/// <summary>
/// Thrown when this program cannot compute a vault's key derivation. Carries the raw spec so
/// support can see what the file records.
/// </summary>
public class VaultKdfUnsupportedException : InvalidOperationException
{
    /// <summary>
    /// Spec is kept apart from the message so support can read it even when a subclass words the
    /// message differently.
    /// </summary>
    public VaultKdfUnsupportedException(string spec)
        : base("This vault uses a key-derivation setting this version cannot compute (" + spec
               + "). Update FenneNex and try again.")
    {
        Spec = spec;
    }

    // A subclass that words its own error.
    protected VaultKdfUnsupportedException(string message, string spec) : base(message)
    {
        Spec = spec;
    }

    public string Spec { get; }
}

/// <summary>
/// The specific form of "not computable": the stored master-password data is damaged.
/// </summary>
public sealed class VaultMetadataDamagedException : VaultKdfUnsupportedException
{
    /// <summary>
    /// The "what" text is stored as Spec, not shown in the localized message.
    /// </summary>
    public VaultMetadataDamagedException(string what)
        : base(LocalizationService.T(
                   "The master-password data of this database is damaged, so it cannot be unlocked. Restore the database from a backup."),
               what)
    {
    }
}

/// <summary>
/// Snapshot of the master vault key and the saved sign-in settings, taken before a database
/// switch so that a switch failing after its step can put both back. Dispose wipes the copied key.
/// </summary>
internal sealed class VaultSwitchRollback : IDisposable
{
    private string _profileDir = "";
    private byte[]? _key;
    private string? _keyOwnerDb, _keyOwnerStamp;    // which vault the copied key opens
    private bool _captured;
    private string? _savedPassword, _rememberedVaultKey, _rememberedVaultKeyDb;

    public void Capture()
    {
        // Wipes any key from an earlier Capture first, so calling Capture twice never leaves an
        // older copy unwiped in memory.
        Zero();
        _key = CryptoService.GetMasterKeyCopy();
        _keyOwnerDb = VaultService.KeyOwnerDb;
        _keyOwnerStamp = VaultService.KeyOwnerStamp;
        var settings = SettingsService.Load(out _profileDir);
        _savedPassword = settings.SavedPassword;
        _rememberedVaultKey = settings.RememberedVaultKey;
        _rememberedVaultKeyDb = settings.RememberedVaultKeyDb;
        _captured = true;
    }

    public void Restore()
    {
        // Restore without a Capture does nothing. Nothing is installed and no settings are
        // touched.
        if (!_captured) return;
        // The key belongs to the vault it was copied from — putting it back marks that vault
        // open, whichever database the switch had moved on to
        VaultService.NoteRestoredKey(_keyOwnerDb, _keyOwnerStamp,
            CryptoService.InstallMasterKey(_key!));
        // Only the reference is dropped here. The array was handed to InstallMasterKey, so Zero
        // can no longer wipe it.
        _key = null;
        try
        {
            var current = SettingsService.Load(out var currentDir);
            // Same profile and nothing changed — nothing to put back
            if (string.Equals(currentDir, _profileDir, StringComparison.OrdinalIgnoreCase)
                && current.SavedPassword == _savedPassword
                && current.RememberedVaultKey == _rememberedVaultKey
                && current.RememberedVaultKeyDb == _rememberedVaultKeyDb)
            {
                return;
            }
            // Only the three fields this switch decided. Re-putting the whole snapshot would
            // drag everything else saved in the meantime back to what it was.
            if (!SettingsService.UpdateIn(_profileDir, s =>
                {
                    s.SavedPassword = _savedPassword;
                    s.RememberedVaultKey = _rememberedVaultKey;
                    s.RememberedVaultKeyDb = _rememberedVaultKeyDb;
                }))
            {
                AppLog.Write("vault", "a failed switch did not put back the saved sign-in: another profile is current now");
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("vault", "a failed switch could not put back the saved sign-in and remembered key: " + ex.Message);
        }
    }

    public void Dispose() => Zero();

    /// <summary>
    /// Safe to call repeatedly; once _key is null it does nothing.
    /// </summary>
    private void Zero()
    {
        if (_key != null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(_key);
        _key = null;
    }
}
