using System;
using System.Security.Cryptography;
using System.Text;
using TerminalManager.Localization;

namespace TerminalManager.Services;

// What taking away the key on disk means for a person's lock, as a rule rather than as Settings.
internal static class VaultPersonLock
{
    // A person's lock is what someone points at, so the remembered key has to be gone with the lock.
    internal readonly record struct Outcome(bool HadVault, bool KeyLeftOnDisk);

    // What the window says when the key could not be taken away. The text is kept in one place so every place that locks a vault
    // says it word for word.
    internal const string KeyLeftOnDiskNotice =
        "The vault is locked, but the key remembered on this computer could not be erased: the settings could not be saved. After the program restarts, the vault will open without the master password.";
    /// <summary>
    /// Null when the key was erased, so the window shows no notice at all.
    /// </summary>
    internal static string NoticeAfter(Outcome outcome) => outcome.KeyLeftOnDisk ? LocalizationService.T(KeyLeftOnDiskNotice) : null;

    // The fingerprint of the remembered key a person's lock left on disk, which must not open the vault again. "*" when the settings
    // could not be read after the lock, so no remembered key at all may open the vault until the master password is entered.
    private const string AnyRememberedKey = "*";
    private static readonly object Gate = new();
    private static string _refused;

    // The lock. The remembered key is forgotten before the vault is locked, and the vault is locked even when the key could not be
    // forgotten. A key still on disk after the lock is refused until the master password is entered, and the outcome says whether a
    // key was left behind so the window can say it.
    internal static Outcome LockNow(Func<DatabaseService> database)
    {
        // Starts true so that a throw from the very first read still leads to the refusal being
        // recorded in finally.
        bool hadVault = true;
        // Null means it was never read, which KeyIsStillOnDisk treats as possibly remembered.
        bool? rememberedBefore = null;
        try
        {
            try { hadVault = VaultService.IsUnlocked || VaultService.IsEnabledFor(database()); }
            catch (Exception ex) { hadVault = true; Log("vault", "lock: whether the database has a vault could not be read, the remembered key is forgotten: " + ex.Message); }
            // Whether a key was remembered before the lock decides below whether one can have been left on disk.
            if (hadVault)
            {
                // Read before Forget, because afterwards the flag no longer says whether a key had
                // been remembered before the lock.
                rememberedBefore = VaultService.IsRememberedOnThisComputer;
                if (rememberedBefore == true) VaultService.Forget();
            }
        }
        catch (Exception ex)
        {
            Log("vault", "lock: the remembered key could not be forgotten; the vault is locked and that key is refused until the master password is entered: " + ex.Message);
        }
        finally
        {
            // In finally so that a failed Forget, or a failed read of the database, never leaves
            // the vault open.
            VaultService.Lock();
            // Runs after Lock, so the fingerprint is taken of whatever the settings hold once
            // forgetting has had its chance.
            if (hadVault) RefuseTheRememberedKeyLeftOnDisk();
        }
        // Computed after finally, from the refusal that RefuseTheRememberedKeyLeftOnDisk has just
        // recorded.
        return new Outcome(hadVault, hadVault && KeyIsStillOnDisk(rememberedBefore));
    }

    private static bool KeyIsStillOnDisk(bool? rememberedBefore)
    {
        string refusedNow;
        lock (Gate) { refusedNow = _refused; }
        if (refusedNow is null) return false;
        // A fingerprint was recorded, so the settings held a key after the lock.
        if (refusedNow != AnyRememberedKey) return true;
        // With "*" the settings could not be read, so a key is assumed left unless none was
        // remembered before the lock.
        return rememberedBefore != false;
    }

    // Opening the vault with the remembered key, except with a key that a person's lock refused.
    internal static bool TryUnlockWithRememberedKey()
    {
        // The refusal is checked first, so a refused key never reaches VaultService.
        return !RememberedKeyRefusedNow() && VaultService.TryUnlockWithRememberedKey();
    }

    // Ends a person's lock once the vault is opened again. When "Remember the key on this computer" was left unticked, the remembered
    // key that the lock left on disk is erased now.
    internal static void End(bool rememberUnticked)
    {
        string refusedNow;
        // Cleared under the gate in the same step as the read, so two calls cannot both act on one
        // refusal.
        lock (Gate) { refusedNow = _refused; _refused = null; }      // no past refusal may decide a later unlock
        // A ticked box keeps the key, and it is then trusted again from here on.
        if (refusedNow is null || !rememberUnticked) return;
        try
        {
            string key = SettingsService.Load().RememberedVaultKey;
            if (string.IsNullOrWhiteSpace(key)) return;               // erased after all
            // A different key in the settings was saved after the lock, and it is kept. A "*"
            // refusal erases whatever key is there.
            if (refusedNow != AnyRememberedKey && !string.Equals(Fingerprint(key), refusedNow, StringComparison.Ordinal)) return;
            VaultService.Forget();
        }
        catch (Exception ex)
        {
            Log("vault", "unlock with Remember unticked after a person's lock: the remembered key that lock left on disk could not be erased: " + ex.Message);
        }
    }

    // Only a fingerprint of the remembered key is kept, which is enough to notice that the settings still hold that same key afterwards.
    private static string Fingerprint(string blob) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(blob)));

    // Run after the lock: records the fingerprint of a remembered key still on disk, or "*" when the settings cannot be read.
    private static void RefuseTheRememberedKeyLeftOnDisk()
    {
        string refused;
        try
        {
            string key = SettingsService.Load().RememberedVaultKey;
            refused = string.IsNullOrWhiteSpace(key) ? null : Fingerprint(key);
        }
        catch (Exception ex)
        {
            refused = AnyRememberedKey;
            Log("vault", "lock: the settings could not be read after the lock; no remembered key opens the vault until the master password is entered: " + ex.Message);
        }
        // Replaces any earlier refusal, and null here lifts it, because no key was left on disk.
        lock (Gate) { _refused = refused; }
    }

    private static bool RememberedKeyRefusedNow()
    {
        string refusedNow;
        lock (Gate) { refusedNow = _refused; }
        if (refusedNow is null) return false;
        // The settings could not be read at lock time, so no fingerprint can be compared and every
        // key is refused.
        if (refusedNow == AnyRememberedKey) return true;
        // A key that changed since the lock is not refused, and an empty key is not refused
        // either.
        try { string key = SettingsService.Load().RememberedVaultKey; return !string.IsNullOrWhiteSpace(key) && string.Equals(Fingerprint(key), refusedNow, StringComparison.Ordinal); }
        catch { return true; }                                        // settings that cannot be read keep the refusal
    }

    /// <summary>
    /// Assignable, so the log writer can be replaced without changing the lock.
    /// </summary>
    internal static Action<string, string> Log = AppLog.Write;
}
