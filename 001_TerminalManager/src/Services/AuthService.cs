using System.Security.Cryptography;
using System.Text;
using TerminalManager.Localization;
using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>
/// Authentication helpers — password hashing, verification, in-memory session.
/// The current user is stored in memory only and is lost on app exit.
/// </summary>
public static class AuthService
{
    // PBKDF2 parameters for stored password hashes. New hashes use these; older hashes keep
    // their embedded iteration count so existing users can still authenticate and rehash.
    private const int Pbkdf2Iterations = 600_000;
    /// <summary>
    /// 32 bytes is the SHA-256 output size, so new hashes take a single PBKDF2 block per
    /// derivation.
    /// </summary>
    private const int HashBytes = 32;                       // stored digest length
    /// <summary>
    /// Also used as the salt length in bytes, so a fresh salt is 16 random bytes (32 hex chars).
    /// </summary>
    private const int MinHashBytes = 16;                    // anything shorter than this is rejected as malformed
    // Upper bound on an iteration count parsed back out of a stored hash. Verification is
    // synchronous and linear in the iterations, so an attacker who can write to the user
    // store could otherwise set it to int.MaxValue and freeze the app at sign-in. The bound
    // must stay well above Pbkdf2Iterations.
    private const int MaxPbkdf2Iterations = 5_000_000;
    // "pbkdf2:<iterations>:<key hex>" — user passwords; the hex salt is stored in the user's own column
    private const string Pbkdf2Prefix = "pbkdf2:";
    // "pbkdf2-legacy:<iterations>:<salt hex>:<hash hex>" — a PBKDF2 wrap around an old SHA-256
    // hex digest, so a migrated account never keeps the bare digest at rest
    private const string LegacyWrappedPrefix = "pbkdf2-legacy:";

    /// <summary>
    /// Lives only in process memory. Clearing it is Logout's job; SignOut also does the settings
    /// and vault teardown.
    /// </summary>
    public static AppUser? CurrentUser { get; private set; }

    /// <summary>Puts the user into the in-memory session slot. The session holds no password.</summary>
    public static void Login(AppUser user)
    {
        CurrentUser = user;
    }

    public static void Logout()
    {
        CurrentUser = null;
    }

    /// <summary>
    /// Ends the signed-in working session while LOCKING the vault (which closes vault.db but
    /// keeps vault.key). Forgetting the login and locking vault.db MUST happen together: a
    /// forgotten session over an open vault.db leaves no UI path back into Vault Setup — the
    /// login screen has no vault button — because Lock and the Setup port are only reachable
    /// while signed in. Every sign-out path outside app exit or a profile switch goes through
    /// here: Logout alone, or CloseVault alone, each strand the app on an unrecoverable screen.
    /// </summary>
    public static void SignOut(bool keepVaultOpenForSetupWish = false, bool keepBraromexCloudSession = false)
    {
        // End any PAM session still up for the current user while its token can still be
        // looked up. See PamCalls.EndCurrentAsync.
        PamCalls.EndCurrentAsync();
        // The session is forgotten before the vault or settings are touched, so a failure further
        // down cannot leave the user still signed in.
        Logout();
        // Take local servers down before Lock closes the vault — after it, they
        // could no longer save their settings.
        TerminalManager.Views.LocalServersUi.StopForSignOut();
        // Lock and the credential wipe sit in finally, so a throwing cache reset still locks the
        // vault and clears the saved login.
        try
        {
            // Profile-local offline state follows its user and is reset for the next profile.
            OfflineCacheStore.ResetForProfileSwitch();
        }
        finally
        {
            // Only the Vault Setup path keeps vault.db open. Every other caller locks it together
            // with the logout.
            if (!keepVaultOpenForSetupWish)
                VaultService.Lock();
            SettingsService.Update(s =>
            {
                s.SavedUsername = null;
                s.SavedPassword = null;
                // A cloud token kept on request survives this sign-out. The PAM token and the
                // remembered vault key are always cleared.
                if (!keepBraromexCloudSession)
                    s.SetBraromexCloudApiToken(null);
                // PAM Gateway token + its expiry go with the session.
                s.SetPamGatewayToken(null, null);
                // The unlocked vault's recovery key must not outlive the login that unlocked it.
                s.RememberedVaultKey = null;
                s.RememberedVaultKeyDb = null;
            });
        }
    }

    // ---------- Hashing ----------

    public static string GenerateSalt() => Convert.ToHexString(RandomNumberGenerator.GetBytes(MinHashBytes));

    /// <summary>Hashes a password with PBKDF2-SHA256 (current scheme) over the hex salt. Stored
    /// as a self-describing "pbkdf2:&lt;iterations&gt;:&lt;key hex&gt;" string.</summary>
    public static string HashPassword(string salt, string password)
    {
        // The salt must be hex from GenerateSalt. Any other string throws FormatException here,
        // before any hashing runs.
        byte[] saltBytes = Convert.FromHexString(salt);
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            saltBytes,
            Pbkdf2Iterations,
            HashAlgorithmName.SHA256,
            HashBytes);
        // The iteration count is written into the string so that a later raise of Pbkdf2Iterations
        // still verifies old hashes, e.g. "pbkdf2:600000:<64 hex chars>".
        return $"{Pbkdf2Prefix}{Pbkdf2Iterations}:{Convert.ToHexString(key)}";
    }

    /// <summary>
    /// Sets a new password for <paramref name="user"/>: verifies the current password (unless
    /// <paramref name="requireCurrent"/> is false), validates the policy, hashes it and
    /// persists it. Also refreshes the stored credential when the account is the saved login.
    ///
    /// The current password is verified INSIDE against the user being changed — never a
    /// caller-supplied hash — so changing an account's password requires knowing it.
    /// </summary>
    public static void ChangeOwnPassword(DatabaseService db, AppUser user, string currentPassword,
                                         string newPassword, bool requireCurrent = true)
    {
        // Passing requireCurrent false skips the check entirely, so the caller must already have
        // authorized the change.
        if (requireCurrent && !ValidatePassword(user, currentPassword))
            throw new InvalidOperationException(LocalizationService.T("The current password is incorrect."));

        string? policyError = PasswordPolicyService.Validate(newPassword);
        if (policyError != null)
            throw new InvalidOperationException(policyError);

        // A fresh salt on every change means a reused password still gives a different stored
        // hash.
        user.Salt = GenerateSalt();
        user.PasswordHash = HashPassword(user.Salt, newPassword);
        // Clearing the forced-change flag is persisted in the same UpdateUser call as the new
        // hash.
        user.MustChangePassword = false;
        db.UpdateUser(user);

        // Only local vault users have an independent saved login. A cloud session always
        // logs in through its cloud owner, so its saved credential is left alone.
        var settings = SettingsService.Load(out string sp);
        // The saved password is refreshed only when one is actually stored. Without this, an old
        // saved password would fail the next auto sign-in.
        if (!settings.IsBraromexCloudMode &&
            string.Equals(settings.SavedUsername, user.Username, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrEmpty(settings.SavedPassword))
        {
            settings.SavedPassword = CryptoService.ProtectForCurrentWindowsUser(newPassword);
            SettingsWriteFailures.TrySave(settings, sp, "Settings");
        }
    }

    /// <summary>
    /// Verifies a plain-text password against the stored hash. Two formats are accepted:
    /// "pbkdf2:&lt;iterations&gt;:&lt;key hex&gt;" (current) and
    /// "pbkdf2-legacy:&lt;iterations&gt;:&lt;salt hex&gt;:&lt;hash hex&gt;".
    /// Malformed stored hashes fail closed.
    /// </summary>
    public static bool ValidatePassword(AppUser user, string password)
    {
        if (user.PasswordHash.StartsWith(Pbkdf2Prefix, StringComparison.Ordinal))
        {
            // The key hex starts after the first ':' following the prefix, e.g. "600000:ABCD…"
            // splits at index 6.
            ReadOnlySpan<char> header = user.PasswordHash.AsSpan(Pbkdf2Prefix.Length);
            int sep = header.IndexOf(':');
            // The 1,000 floor rejects trivially weak stored counts. The ceiling bounds the work
            // verification will do.
            if (sep <= 0 || !int.TryParse(header.Slice(0, sep), out int iterations) ||
                iterations < 1_000 || iterations > MaxPbkdf2Iterations)
                return false;

            byte[] storedKey;
            try
            {
                storedKey = Convert.FromHexString(header.Slice(sep + 1));
            }
            catch
            {
                return false;
            }

            // Deriving to the stored key length keeps older hashes with a different digest length
            // verifiable. Anything under 16 bytes is refused.
            if (storedKey.Length < MinHashBytes)
                return false;

            byte[] salt;
            try
            {
                salt = Convert.FromHexString(user.Salt);
            }
            catch (FormatException)
            {
                return false;
            }

            byte[] computedKey = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(password),
                salt,
                iterations,
                HashAlgorithmName.SHA256,
                storedKey.Length);
            // A constant-time compare keeps the comparison from leaking how many leading bytes
            // matched.
            return CryptographicOperations.FixedTimeEquals(computedKey, storedKey);
        }

        if (user.PasswordHash.StartsWith(LegacyWrappedPrefix, StringComparison.Ordinal))
        {
            // Migrated account: the stored value is
            // "pbkdf2-legacy:<iterations>:<salt hex>:<PBKDF2(sha256(user.Salt + password) hex) hex>".
            // Recompute the old digest from the supplied password, wrap it the same way and
            // fixed-time compare.
            return ValidateWrappedLegacy(user, password);
        }

        // An unprefixed hash, including a bare legacy digest, never authenticates here. It must be
        // wrapped first.
        return false;
    }

    private static bool ValidateWrappedLegacy(AppUser user, string password)
    {
        ReadOnlySpan<char> header = user.PasswordHash.AsSpan(LegacyWrappedPrefix.Length);
        int sep = header.IndexOf(':');

        // The wrap's own iteration count and salt are embedded in the stored string;
        // user.Salt is the salt of the old inner SHA-256 digest.
        if (sep <= 0 || !int.TryParse(header.Slice(0, sep), out int iterations) ||
            iterations < 1_000 || iterations > MaxPbkdf2Iterations)
            return false;

        ReadOnlySpan<char> rest = header.Slice(sep + 1);
        int sep2 = rest.IndexOf(':');
        // Both the salt and the hash segments must be non-empty. An empty salt segment gives sep2
        // == 0 and fails here.
        if (sep2 <= 0)
            return false;

        byte[] salt;
        byte[] storedHash;
        try
        {
            salt = Convert.FromHexString(rest.Slice(0, sep2));
            storedHash = Convert.FromHexString(rest.Slice(sep2 + 1));
        }
        catch (FormatException)
        {
            return false;
        }

        if (storedHash.Length < MinHashBytes || salt.Length == 0)
            return false;

        // The retired scheme's digest: hex SHA-256 over salt + password.
        string innerHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(user.Salt + password)));
        byte[] computed = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(innerHash),
            salt,
            iterations,
            HashAlgorithmName.SHA256,
            storedHash.Length);
        return CryptographicOperations.FixedTimeEquals(computed, storedHash);
    }

    /// <summary>
    /// True when the stored credential is still the pre-upgrade representation — the bare
    /// SHA-256 hex digest (no "pbkdf2" prefix) — i.e. it still needs wrapping with
    /// WrapLegacyHash.
    /// </summary>
    public static bool IsUnwrappedLegacyHash(string passwordHash) =>
        !string.IsNullOrEmpty(passwordHash)
        && !passwordHash.StartsWith(Pbkdf2Prefix, StringComparison.Ordinal)
        && !passwordHash.StartsWith(LegacyWrappedPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Wraps a bare legacy SHA-256 hex digest in the pbkdf2-legacy:&lt;N&gt;:&lt;outerSalt hex&gt;:&lt;hash hex&gt;
    /// shape with a fresh outer salt, so the bare digest stops appearing at rest.
    /// </summary>
    public static string WrapLegacyHash(string legacyHash)
    {
        // Each wrap gets its own outer salt. The inner digest's salt stays in user.Salt.
        byte[] outerSalt = RandomNumberGenerator.GetBytes(MinHashBytes);
        byte[] outer = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(legacyHash),
            outerSalt,
            Pbkdf2Iterations,
            HashAlgorithmName.SHA256,
            HashBytes);
        return $"{LegacyWrappedPrefix}{Pbkdf2Iterations}:{Convert.ToHexString(outerSalt)}:{Convert.ToHexString(outer)}";
    }

    /// <summary>
    /// True when the account's stored hash is not the current PBKDF2 scheme (so it is either a
    /// legacy wrap awaiting migration, or a future change) or was derived with fewer iterations
    /// than <see cref="Pbkdf2Iterations"/>. Callers re-hash it opportunistically once verified.
    /// </summary>
    public static bool NeedsRehash(AppUser user)
    {
        // Legacy wraps and unknown formats always report true, so a verified login moves them onto
        // the current scheme.
        if (!user.PasswordHash.StartsWith(Pbkdf2Prefix, StringComparison.Ordinal))
            return true;

        ReadOnlySpan<char> header = user.PasswordHash.AsSpan(Pbkdf2Prefix.Length);
        int sep = header.IndexOf(':');
        // A malformed count also asks for a rehash. A count above the current one does not.
        return sep <= 0
            || !int.TryParse(header.Slice(0, sep), out int iterations)
            || iterations < Pbkdf2Iterations;
    }
}
