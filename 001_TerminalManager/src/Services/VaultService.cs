using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>
/// The master-password vault of a database: enabling, unlocking, remembering, changing and
/// recovering it, and moving this computer's secrets under its key — for local databases and
/// cloud vaults alike.
/// </summary>
public static class VaultService
{
    public const string CloudRecoveryConflictText =
        "The master password of this database was changed on another device. Unlock it with the " +
        "current master password, then issue a new recovery key.";
    public const string CloudRecoveryIssuedText = "A recovery key was issued for this database.";
    public const string CloudOwnerOnlyRecoveryText =
        "Only the owner of this database can change its master password or recovery key.";
    public const string UnreadableOwnAiKeyText =
        "The AI key \"{0}\" was saved under another master password and cannot be opened with this one. " +
        "Delete it in Settings → AI assistant, then try again.";
    public const string UnreadableColleagueAiKeyText =
        "An AI key saved by another account of this database cannot be opened with this master password, " +
        "so nobody can use it. As the owner of the database, you can delete it and try again.";
    public const string CloudRekeyAnswerLostText =
        "The portal's answer did not arrive. The master password may have been changed anyway: " +
        "try to unlock with the new master password.";
    internal const string WrongCurrentMasterPasswordText = "Current master password is incorrect.";

    private const int CloudWrapNonceBytes = 12;
    private const int CloudWrapTagBytes = 16;
    private const int CloudPasswordKeyBytes = 32;

    /// <summary>
    /// version (1) + nonce + the wrapped 32-byte master password key + its tag = 61 — every held
    /// wrap is checked against this length before anything else.
    /// </summary>
    internal const int CloudRecoveryWrapBytes = 1 + CloudWrapNonceBytes + CloudPasswordKeyBytes + CloudWrapTagBytes;

    private const string MetaCloudWrapRecovery = "vault.wrap.recovery";

    public const string CloudSealStillRunningText =
        "Passwords are still being moved under the master password. Try again in a minute.";
    public const string CloudSealBackupFailedText =
        "A backup of the saved passwords could not be written on this computer, so nothing was changed. " +
        "Check the free space and the access to your profile folder, then try again.";
    internal const string CloudSealBackupFolder = "pre-mp-backups";

    /// <summary>The wrap's binding to the vault's salt.</summary>
    internal static SecretRef CloudRecoveryBinding(string saltHex) =>
        SecretRef.VaultWrap("recovery", saltHex);

    /// <summary>One copy of the master password's derived key, wrapped under the recovery key's wrapping key.</summary>
    internal static string WrapCloudPasswordKey(byte[] wrappingKey, byte[] passwordKey, string saltHex)
    {
        if (passwordKey.Length != CloudPasswordKeyBytes)
        {
            throw new ArgumentException("A vault key is 32 bytes.", nameof(passwordKey));
        }
        if (string.IsNullOrEmpty(saltHex))
        {
            // An unbound wrap could be moved to any database, so there is none.
            throw new ArgumentException("The wrap is bound to the vault's salt.", nameof(saltHex));
        }
        byte[] forPortal = new byte[CloudRecoveryWrapBytes];
        forPortal[0] = 1;
        RandomNumberGenerator.Fill(forPortal.AsSpan(1, CloudWrapNonceBytes));
        using (var sealing = new AesGcm(wrappingKey, CloudWrapTagBytes))
        {
            // Layout of the 61 bytes: [0] is the version, [1..12] the nonce, [13..28] the tag and
            // [29..60] the sealed key. The offsets 13 and 29 are 1 + 12 and 1 + 12 + 16. They must
            // stay in step with the constants above and with the same spans in
            // TryUnwrapCloudPasswordKey.
            sealing.Encrypt(
                forPortal.AsSpan(1, CloudWrapNonceBytes), passwordKey, forPortal.AsSpan(29, CloudPasswordKeyBytes),
                forPortal.AsSpan(13, CloudWrapTagBytes), CloudRecoveryBinding(saltHex).Aad());
        }
        return "mp:" + Convert.ToBase64String(forPortal);
    }

    /// <summary>Opens <see cref="WrapCloudPasswordKey"/>'s copy. A wrap it cannot open, or one at another database, never throws.</summary>
    internal static bool TryUnwrapCloudPasswordKey(byte[] wrappingKey, string? wrap, string saltHex, out byte[]? passwordKey)
    {
        passwordKey = null;
        if (!IsCloudRecoveryWrapShaped(wrap) || string.IsNullOrEmpty(saltHex))
        {
            return false;
        }
        // The shape was checked above, so this decode cannot throw FormatException, and the body
        // decodes to exactly CloudRecoveryWrapBytes.
        byte[] forPortal = Convert.FromBase64String(wrap!["mp:".Length..]);
        var unwrapped = new byte[CloudPasswordKeyBytes];
        try
        {
            using var opening = new AesGcm(wrappingKey, CloudWrapTagBytes);
            opening.Decrypt(
                forPortal.AsSpan(1, CloudWrapNonceBytes), forPortal.AsSpan(29, CloudPasswordKeyBytes),
                forPortal.AsSpan(13, CloudWrapTagBytes), unwrapped, CloudRecoveryBinding(saltHex).Aad());
            passwordKey = unwrapped;
            return true;
        }
        catch (CryptographicException)
        {
            // AesGcm may have written into the buffer before the tag check failed. It is cleared
            // so that no partial plaintext outlives the call.
            Array.Clear(unwrapped, 0, unwrapped.Length);
            return false;
        }
    }

    /// <summary>The shape is checked before anything is decoded or derived, so a held wrap of any size costs no work.</summary>
    internal static bool IsCloudRecoveryWrapShaped(string? wrap)
    {
        // 61 bytes encode to 84 base64 characters, so a real wrap is 87 characters with "mp:". The
        // 256 limit rejects anything far larger before the stackalloc below sizes its buffer from
        // the string.
        if (wrap == null || !wrap.StartsWith("mp:", StringComparison.Ordinal) || wrap.Length > 256)
        {
            return false;
        }
        string body = wrap["mp:".Length..];
        // The buffer is one byte per base64 character, which is always more than the decoded size.
        // This makes the TryFromBase64String call below fail only on malformed input, never on a
        // short buffer.
        Span<byte> scratch = stackalloc byte[body.Length];
        return Convert.TryFromBase64String(body, scratch, out int bytes)
            && bytes == CloudRecoveryWrapBytes && scratch[0] == 1;
    }

    /// <summary>A fresh recovery key and the wrap that opens the copy of <paramref name="passwordKey"/> it holds.</summary>
    internal static (string Key, string Wrap) NewCloudRecoveryWrap(byte[] passwordKey, string saltHex)
    {
        byte[] material = VaultRecoveryKey.NewKey();
        byte[] wrapping = VaultRecoveryKey.WrappingKey(material);
        try
        {
            return (VaultRecoveryKey.Format(material),
                WrapCloudPasswordKey(wrapping, passwordKey, saltHex));
        }
        finally
        {
            // The raw key material and the wrapping key are zeroed even if wrapping throws. Only
            // the formatted text key leaves this method.
            CryptographicOperations.ZeroMemory(material);
            CryptographicOperations.ZeroMemory(wrapping);
        }
    }

    /// <summary>
    /// Opens the recovery wrap with the typed recovery key and answers with the vault's password
    /// key, verified against the vault's verifier. The failure says how far the opening got.
    /// </summary>
    internal static byte[] OpenCloudRecovery(
        string? typedKey, string? wrap, string saltHex, string verifier)
    {
        if (!IsCloudRecoveryWrapShaped(wrap))
        {
            throw new VaultRecoveryException(VaultRecoveryFailure.NoRecoveryKey);
        }
        if (!VaultRecoveryKey.TryParse(typedKey, out var material))
        {
            throw new VaultRecoveryException(VaultRecoveryFailure.NotARecoveryKey);
        }
        byte[] wrapping = VaultRecoveryKey.WrappingKey(material);
        // The typed key's bytes are cleared as soon as the wrapping key exists.
        Array.Clear(material, 0, material.Length);
        byte[]? derived;
        try
        {
            if (!TryUnwrapCloudPasswordKey(wrapping, wrap, saltHex, out derived) || derived == null)
            {
                throw new VaultRecoveryException(VaultRecoveryFailure.DoesNotOpen);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrapping);
        }
        if (!VerifierMatches(derived, verifier, saltHex))
        {
            // A wrap that opens but fails the verifier yields a key that is not this vault's. It
            // is zeroed before the refusal.
            CryptographicOperations.ZeroMemory(derived);
            throw new VaultRecoveryException(VaultRecoveryFailure.VerifierMismatch);
        }
        return derived;
    }

    private static void RequireCloudOwner(DatabaseService db)
    {
        if (!db.IsBraromexCloudOwner)
        {
            throw new InvalidOperationException(CloudOwnerOnlyRecoveryText);
        }
    }

    /// <summary>The cloud branch of <see cref="RecoveryKeyState"/>.</summary>
    internal static RecoveryKeyStatus CloudRecoveryKeyState(DatabaseService db)
    {
        if (!db.IsBraromexCloudOwner)
        {
            // Only the owner sees recovery status for a cloud database; others get the default
            // "not available".
            return default;
        }
        (bool enabled, string? saltHex, string? verifier, _) = LoadState(db);
        if (!enabled)
        {
            return default;
        }
        bool issued = IsCloudRecoveryWrapShaped(db.GetMetaValue(MetaCloudWrapRecovery));
        // Checked with the master key the signed-in session already holds — never by an unlock
        // attempt, which would spend the unlock throttle.
        bool confirmed = issued && CloudVaultOpenUnder(db, saltHex, verifier);
        return new RecoveryKeyStatus(Available: true, Issued: issued, IssuedAt: null,
            OriginalLayout: false, Confirmed: confirmed);
    }

    /// <summary>True when the held master key is this vault's — the same proof an unlock gives.</summary>
    private static bool CloudVaultOpenUnder(DatabaseService db, string? saltHex, string? verifier)
    {
        if (string.IsNullOrWhiteSpace(saltHex) || string.IsNullOrWhiteSpace(verifier))
        {
            return false;
        }
        // A held key that opens a different database opens nothing here.
        string? stamped = KeyOwnerDb;
        // The stamp names the database the key was opened for. An unstamped key (null) still has
        // to pass the verifier check below.
        if (stamped != null && !string.Equals(stamped, DbIdentity(db), StringComparison.Ordinal))
        {
            return false;
        }
        byte[]? held = CryptoService.GetMasterKeyCopy();
        if (held == null)
        {
            return false;
        }
        try
        {
            return VerifierMatches(held, verifier, saltHex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(held);
        }
    }

    /// <summary>Reads the vault's salt, verifier and kdf for a recovery operation, or says why there is none.</summary>
    private static (bool Enabled, string? SaltHex, string? Verifier, string? Kdf) CloudVaultForRecovery(
        DatabaseService db)
    {
        (bool enabled, string? salt, string? verifier, string? kdf) = LoadState(db);
        if (!enabled || string.IsNullOrWhiteSpace(salt) || string.IsNullOrWhiteSpace(verifier))
        {
            throw new InvalidOperationException("No master password is set for this database.");
        }
        return (enabled, salt, verifier, kdf);
    }

    /// <summary>
    /// Issues a fresh recovery key for this cloud database. <paramref name="currentPassword"/>
    /// proves the caller still knows the master password; without it the signed-in session's
    /// held key must open the vault. A 409 from the portal means another device changed the
    /// vault: the cached catalogue is dropped and the conflict is reported.
    /// </summary>
    internal static string IssueCloudRecoveryKey(DatabaseService db, string? currentPassword)
    {
        AssertVaultOpOnline(db);
        // The online check comes before the owner check, so an offline owner is told to reconnect.
        RequireCloudOwner(db);
        (_, string? saltHex, string? verifier, string? kdf) = CloudVaultForRecovery(db);
        byte[] derived;
        if (currentPassword != null)
        {
            if (!TryParseHex(saltHex, out byte[] salt))
            {
                throw new InvalidOperationException("The vault metadata for this database is corrupt (bad salt).");
            }
            // A typed password is derived with the stored KDF iterations. The verifier check below
            // is what decides whether it was right.
            derived = CurrentPasswordKey(currentPassword, salt, IterationsFor(kdf), verifier, saltHex!);
        }
        else
        {
            // Without a typed password, the held key must already be this vault's. The same
            // verifier check follows.
            derived = CryptoService.GetMasterKeyCopy() ?? throw new InvalidOperationException("Unlock the vault first.");
        }
        try
        {
            if (!VerifierMatches(derived, verifier, saltHex!))
            {
                throw new InvalidOperationException(
                    currentPassword != null ? WrongCurrentMasterPasswordText : "Unlock the vault first.");
            }
            var recovery = NewCloudRecoveryWrap(derived, saltHex!);
            try
            {
                db.SetCloudRecoveryWrap(saltHex!, recovery.Wrap);
            }
            catch (BraromexCloudApiException ex) when (ex.StatusCode == 409)
            {
                db.InvalidateCloudCatalog();
                throw new InvalidOperationException(CloudRecoveryConflictText, ex);
            }
            // The portal accepted the write, but the key is only returned when the wrap it now
            // reports is the one just made. Otherwise the user would keep a recovery key that
            // opens nothing.
            if (!CloudRecoveryKept(db, recovery.Wrap))
            {
                throw new InvalidOperationException("The recovery key could not be saved. Try again.");
            }
            return recovery.Key;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(derived);
        }
    }

    /// <summary>
    /// Forgot the master password: the recovery key opens the vault's key, and the vault is
    /// re-keyed under <paramref name="newPassword"/>.
    /// </summary>
    internal static string? RecoverCloudWithKey(DatabaseService db, string recoveryKey, string newPassword)
    {
        AssertVaultOpOnline(db);
        RequireCloudOwner(db);
        RequireStrongMasterPassword(newPassword);
        (_, string? saltHex, string? verifier, _) = CloudVaultForRecovery(db);
        // The wrap is read from the portal's meta, and must match this vault's salt.
        byte[] passwordKey = OpenCloudRecovery(recoveryKey, db.GetMetaValue(MetaCloudWrapRecovery), saltHex!, verifier!);
        try
        {
            return RekeyCloudWith(db, passwordKey, newPassword);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordKey);
        }
    }

    /// <summary>
    /// Installs a new master password on a cloud vault, re-encrypting every secret the old key
    /// opens — the AI keys too — and saving a fresh recovery wrap in the same request.
    /// </summary>
    private static string? RekeyCloudWith(DatabaseService db, byte[] oldKey, string newPassword)
    {
        RequireCloudOwner(db);
        string? result;
        // The hold stops a background seal from writing under the old key while secrets are being
        // read and re-keyed.
        using (HoldCloudSeal(db))
        {
            // Every secret is decrypted before anything is written. A single unreadable secret
            // aborts the re-key with nothing changed on the portal.
            var rows = new List<(DatabaseService.StoredSecret Row, string Plain)>();
            foreach (DatabaseService.StoredSecret stored in db.GetAllSecrets())
            {
                if (!CryptoService.TryUnprotectWith(oldKey, stored.Blob, stored.Ref, out string? plain))
                {
                    throw new InvalidOperationException(
                        TerminalManager.Localization.LocalizationService.T("One or more stored passwords could not be decrypted."));
                }
                rows.Add((stored, plain!));
            }
            // AI keys are stricter here than in the local paths, where an unreadable AI key is
            // left as it is. In a cloud re-key it stops the whole change, because it would not
            // open under the new key.
            foreach (DatabaseService.StoredSecret key in db.GetCloudAiSecrets())
            {
                if (!CryptoService.TryUnprotectWith(oldKey, key.Blob, key.Ref, out string? plain))
                {
                    // The refusal names the key and its stamp, so its owner can delete it.
                    string? ownName = db.CloudAiKeyName(key.Id);
                    throw new UnreadableCloudAiKeyException(
                        key.Id, ownName, AiKeyStamp(db, key),
                        ownName != null
                            ? TerminalManager.Localization.LocalizationService.T(UnreadableOwnAiKeyText, ownName)
                            : TerminalManager.Localization.LocalizationService.T(UnreadableColleagueAiKeyText));
                }
                rows.Add((key, plain!));
            }
            // A fresh 16-byte salt: CloudWrapTagBytes is 16 and serves here only as the length.
            byte[] newSalt = RandomNumberGenerator.GetBytes(CloudWrapTagBytes);
            byte[]? newKey = CryptoService.DeriveKey(newPassword, newSalt, CryptoService.DefaultKdfIterations);
            try
            {
                string saltHex = Convert.ToHexString(newSalt);
                string verifier = CryptoService.ProtectWith(newKey, VerifierToken, SecretRef.Verifier(saltHex));
                string kdf = WriteKdfSpec();
                var recovery = NewCloudRecoveryWrap(newKey, saltHex);
                // Each secret keeps its own Ref as the binding, so re-encrypting it under the new
                // key does not change which slot and row it belongs to.
                var carried = rows.Select(row => (row.Row.Slot, row.Row.Id,
                        CryptoService.ProtectWith(newKey!, row.Plain, row.Row.Ref)))
                    .ToList();
                try
                {
                    // One request carries the salt, KDF, verifier, every re-sealed secret and the
                    // new recovery wrap. The portal sees one change, not a sequence.
                    db.RekeyCloudVault(saltHex, kdf, verifier, carried, recovery.Wrap);
                }
                catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException
                    or TimeoutException or IOException)
                {
                    AppLog.Write("vault", "cloud re-key: no answer from the portal: " + ex.GetType().Name);
                    db.InvalidateCloudCatalog();
                    throw new InvalidOperationException(
                        TerminalManager.Localization.LocalizationService.T(CloudRekeyAnswerLostText), ex);
                }
                // Anything left in flight under the old key is re-sealed under the new one.
                db.ResealOutboxSecrets(oldKey, newKey);
                NoteKeyOwner(DbIdentity(db), RememberedVaultKeyStamp.Of(saltHex, verifier),
                    CryptoService.InstallMasterKey(newKey));
                newKey = null;
                // The remembered copy holds the old key, so it is dropped rather than left to fail
                // at the next start.
                ForgetRememberedVaultKey(SettingsService.Load());
                result = CloudRecoveryKept(db, recovery.Wrap) ? recovery.Key : null;
            }
            finally
            {
                if (newKey != null)
                {
                    CryptographicOperations.ZeroMemory(newKey);
                }
            }
        }
        // The seal runs after the hold is released. Scheduling inside the using block would find
        // the seal held and report NotStarted.
        ScheduleCloudSeal(db);
        return result;
    }

    /// <summary>
    /// Whether the wrap the server now reports for the vault's recovery holder is the one this
    /// change saved. A wrap that cannot be read back is not taken as lost.
    /// </summary>
    private static bool CloudRecoveryKept(DatabaseService db, string wrap)
    {
        try
        {
            if (string.Equals(db.GetMetaValue(MetaCloudWrapRecovery), wrap, StringComparison.Ordinal))
            {
                return true;
            }
            AppLog.Write("vault", "the portal did not keep the recovery key's wrap; no recovery key is shown");
            return false;
        }
        catch (Exception ex)
        {
            AppLog.Write("vault", "the recovery key's wrap could not be read back: " + ex.GetType().Name);
            // If the read-back throws, the wrap's fate is unknown. It is counted as kept, so a key
            // the portal probably stored is still shown.
            return true;
        }
    }

    /// <summary>
    /// Deletes an AI key the master password cannot open. The delete keeps its stamp: a key whose
    /// blob changed since the stamp was taken is not removed. A key already gone counts as deleted.
    /// </summary>
    public static bool DeleteUnreadableCloudAiKey(DatabaseService db, int keyId, string stamp)
    {
        ArgumentNullException.ThrowIfNull(db);
        RequireCloudOwner(db);
        var unreadable = db.GetCloudAiSecrets().Where(s => s.Id == keyId).ToList();
        if (unreadable.Count == 0)
        {
            return true;
        }
        // The stamp taken when the key was refused must still match. A key that was rewritten
        // meanwhile, and may now be readable, is not deleted.
        if (!SecretMoveRows.SameStamp(AiKeyStamp(db, unreadable[0]), stamp))
        {
            return false;
        }
        // With no signed-in user, the id passed is 0.
        db.DeleteAiKey(AuthService.CurrentUser?.Id ?? 0, keyId);
        AppLog.Write("vault", "an AI key that the master password could not open was deleted by the owner");
        return true;
    }

    /// <summary>The key's stamp in the move coordinator's shape — <see cref="SecretMoveRows.Stamp"/>.</summary>
    private static string? AiKeyStamp(DatabaseService db, DatabaseService.StoredSecret secret) =>
        SecretMoveRows.Stamp(db, secret.Slot, secret.Id, secret.Blob);

    /// <summary>Raised once per published report, on whatever thread finished the seal.</summary>
    public static event Action<CloudSealReport>? CloudSecretsSealed;

    /// <summary>What the latest seal did, or null before one has run.</summary>
    public static CloudSealReport? LastCloudSeal => Volatile.Read(ref _lastCloudSeal);

    /// <summary>The worker started last, for tests; always a task, finished when there was nothing to do.</summary>
    internal static Task CloudSealTask => Volatile.Read(ref _cloudSealTask);

    /// <summary>
    /// Starts carrying this computer's passwords under the master password, off the calling
    /// thread.
    /// </summary>
    internal static void ScheduleCloudSeal(DatabaseService? db) => ScheduleCloudSeal(db, deferrals: 0);

    private static void ScheduleCloudSeal(DatabaseService? db, int deferrals)
    {
        string? id;
        long epoch;
        try
        {
            // Only cloud databases have a seal. For others, scheduling is a no-op.
            if (db is not { IsBraromexCloud: true })
            {
                return;
            }
            id = DbIdentity(db);
            Action<SyncStatus>? staleWaiter = null;
            bool held = false;
            lock (CloudSealGate)
            {
                // A waiter from the database that is no longer open must not fire.
                if (_cloudSealWaiter is { } old && !string.Equals(old.Id, id, StringComparison.Ordinal))
                {
                    staleWaiter = old.Waiter;
                    _cloudSealWaiter = null;
                }
                if (CloudSealHeld.ContainsKey(id))
                {
                    held = true;
                }
                else if (!CloudSealRuns.TryGetValue(id, out Task? alreadyRunning) || alreadyRunning.IsCompleted)
                {
                    // The key epoch of the seal, captured on the calling thread.
                    epoch = CryptoService.KeyEpoch;
                    Task started = Task.Run(() =>
                    {
                        try
                        {
                            CloudSealReport? finished = SealOwnCloudSecrets(db);
                            // A deferred seal is retried at most CloudSealDeferrals (3) times.
                            // Each retry passes deferrals + 1 through DeferCloudSeal back into
                            // this method.
                            if (finished?.Outcome == CloudSealOutcome.Deferred && deferrals < CloudSealDeferrals)
                            {
                                DeferCloudSeal(db, deferrals + 1);
                            }
                        }
                        catch (Exception ex)
                        {
                            AppLog.Write("vault", "cloud seal failed: " + CloudSecretSeal.Explain(ex));
                            PublishCloudSeal(new CloudSealReport(id, CloudSealOutcome.Failed,
                                CloudSecretSeal.Explain(ex)) { Failure = "server" }, epoch);
                        }
                    });
                    // The task is recorded under the gate, so HoldCloudSeal sees either no run or
                    // this exact task.
                    CloudSealRuns[id] = started;
                    Volatile.Write(ref _cloudSealTask, started);
                }
            }
            // The handler is unsubscribed outside the gate. Removing it from the sync engine while
            // holding CloudSealGate could deadlock against a handler that is taking the gate.
            if (staleWaiter != null)
            {
                // Outside the gate.
                SyncEngine.StatusChanged -= staleWaiter;
            }
            // A held seal reports NotStarted and is not queued. The holder schedules it again when
            // it is done.
            if (held)
            {
                PublishCloudSeal(new CloudSealReport(id, CloudSealOutcome.NotStarted, null));
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("vault", "cloud seal could not start: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Called from the seal's worker: tries again once the sync engine settles. A handler that
    /// never fires costs nothing but the report — the next unlock schedules the same work again.
    /// </summary>
    private static void DeferCloudSeal(DatabaseService db, int deferrals)
    {
        SyncEngine? engine = db.Sync;
        if (engine == null)
        {
            return;
        }
        string id = DbIdentity(db);
        Action<SyncStatus>? waiter = null;
        // The handler refers to itself through this variable. It is declared first so the lambda
        // can compare and unsubscribe itself.
        waiter = status =>
        {
            // Only the engine this waiter was registered for is this one's.
            if (SyncEngine.TryGet(status.Identity) != engine)
            {
                return;
            }
            // Retrying only when the engine is idle with nothing pending and no conflicts matches
            // the two deferral reasons in SealOwnCloudSecrets.
            if (status.State != SyncState.Idle || status.Pending != 0 || status.Conflicts != 0)
            {
                return;
            }
            // Checked under the gate and removed before the run starts: this handler can fire more
            // than once while the queue keeps settling.
            lock (CloudSealGate)
            {
                if (_cloudSealWaiter?.Waiter != waiter)
                {
                    return;
                }
                _cloudSealWaiter = null;
            }
            SyncEngine.StatusChanged -= waiter;
            ScheduleCloudSeal(db, deferrals);
        };
        Action<SyncStatus>? old;
        lock (CloudSealGate)
        {
            old = _cloudSealWaiter?.Waiter;
            // The new waiter replaces any earlier one in the same locked step. The old handler is
            // unsubscribed after the lock is released.
            _cloudSealWaiter = (id, waiter);
        }
        if (old != null)
        {
            SyncEngine.StatusChanged -= old;
        }
        SyncEngine.StatusChanged += waiter;
    }

    /// <summary>
    /// Stops the seal from starting while the handle is held. A seal already running is waited
    /// for, up to <paramref name="wait"/>; on a timeout the hold is released and the call fails.
    /// </summary>
    internal static IDisposable HoldCloudSeal(DatabaseService db, TimeSpan? wait = null)
    {
        ArgumentNullException.ThrowIfNull(db);
        string id = DbIdentity(db);
        Task? running;
        lock (CloudSealGate)
        {
            // Holds are counted, so nested holds on one database release the seal only when the
            // last one is disposed.
            CloudSealHeld[id] = CloudSealHeld.TryGetValue(id, out int depth) ? depth + 1 : 1;
            CloudSealRuns.TryGetValue(id, out running);
        }
        var probe = new CloudSealHold(id);
        try
        {
            // The hold is taken before waiting, so no new run can start during the wait. A null
            // wait means CloudSealWaitBeforeRekey, which is two minutes.
            if (running != null && !running.Wait(wait ?? CloudSealWaitBeforeRekey))
            {
                throw new InvalidOperationException(
                    TerminalManager.Localization.LocalizationService.T(CloudSealStillRunningText));
            }
        }
        catch
        {
            // A failed wait gives its hold back, otherwise the seal would stay blocked for good.
            probe.Dispose();
            throw;
        }
        return probe;
    }

    /// <summary>
    /// Carries every secret of this computer still held under the portal key and not already
    /// under the master password's, and publishes what it did.
    /// </summary>
    public static CloudSealReport? SealOwnCloudSecrets(DatabaseService db)
    {
        ArgumentNullException.ThrowIfNull(db);
        if (!db.IsBraromexCloud)
        {
            return null;
        }
        string id = DbIdentity(db);
        // The epoch is read before any key work. The report is stamped with the epoch the key was
        // taken under, not with one installed later.
        long epoch = CryptoService.KeyEpoch;
        if (db.Sync?.IsOffline == true)
        {
            return PublishCloudSeal(new CloudSealReport(id, CloudSealOutcome.Deferred, "offline"), epoch);
        }
        if (db.HasPendingOfflineWork)
        {
            return PublishCloudSeal(new CloudSealReport(id, CloudSealOutcome.Deferred,
                "the offline queue holds changes"), epoch);
        }
        // A key opened for another database is not used even if it happened to pass a verifier.
        // Only an unstamped key goes on to the verifier check.
        string? owner = KeyOwnerDb;
        if (owner != null && !string.Equals(owner, id, StringComparison.Ordinal))
        {
            return PublishCloudSeal(new CloudSealReport(id, CloudSealOutcome.Locked,
                "the key loaded is another database's"), epoch);
        }
        byte[]? key = CryptoService.GetMasterKeyCopy();
        if (key == null)
        {
            return PublishCloudSeal(new CloudSealReport(id, CloudSealOutcome.Locked, "the vault is locked"), epoch);
        }
        try
        {
            CloudSecretCells cells;
            try
            {
                cells = db.GetCloudSecretCells();
            }
            catch (Exception ex)
            {
                return PublishCloudSeal(new CloudSealReport(id, CloudSealOutcome.Failed,
                    "the catalogue could not be read: " + CloudSecretSeal.Explain(ex))
                { Failure = "server" }, epoch);
            }
            BraromexCloudVault? vault = cells.Vault;
            if (vault is not { Enabled: true } || string.IsNullOrWhiteSpace(vault.Salt)
                || string.IsNullOrWhiteSpace(vault.Verifier))
            {
                return PublishCloudSeal(new CloudSealReport(id, CloudSealOutcome.NoVault, null), epoch);
            }
            // The key is checked against the portal's current verifier. A key left over from
            // before a re-key elsewhere reports Locked and seals nothing.
            if (!VerifierMatches(key, vault.Verifier, vault.Salt))
            {
                return PublishCloudSeal(new CloudSealReport(id, CloudSealOutcome.Locked,
                    "the key loaded does not open this vault"), epoch);
            }
            CloudSealReport report = CloudSecretSeal.Run(
                id, cells, key,
                body => db.PostVaultSeal(body),
                SecretMigration.ThisMachine,
                writes => WriteCloudSealBackup(db, writes),
                item => WasForbiddenThisSession(id, item));
            // This is recorded before publishing, so a rerun triggered by the published report
            // already skips values the portal refused.
            RememberForbidden(id, report);
            // The catalogue is re-read only when something was sent. A pass that sent nothing has
            // nothing to verify.
            if (report.Delivered.Count > 0)
            {
                CheckAfterSeal(db, report);
            }
            return PublishCloudSeal(report, epoch);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Splits the sealed values of a cloud enable into what is sent in clear and what is the
    /// account's own, checking they are the ones that were planned.
    /// </summary>
    internal static (List<SecretWrite> InClear, List<SecretWrite> Own) SplitCloudEnable(
        MigrationPlan plan, MigrationResult carried)
    {
        // Steps and writes are paired by index. A count mismatch would send values to the wrong
        // cells, so nothing is sent.
        if (plan.Steps.Count != carried.Writes.Count)
        {
            throw new InvalidOperationException("The sealed values do not match the plan; nothing was sent.");
        }
        var inClear = new List<SecretWrite>();
        var own = new List<SecretWrite>();
        for (int i = 0; i < plan.Steps.Count; i++)
        {
            (plan.Steps[i].From == SecretClass.Own ? own : inClear).Add(carried.Writes[i]);
        }
        return (inClear, own);
    }

    /// <summary>
    /// Backs up every cell before a cloud enable moves it; a move that cannot be backed up is
    /// refused. Null when there is nothing to carry.
    /// </summary>
    internal static string? BackUpBeforeCloudEnable(
        DatabaseService db, IReadOnlyList<SecretWrite> inClear, IReadOnlyList<SecretWrite> own)
    {
        if (inClear.Count + own.Count == 0)
        {
            return null;
        }
        try
        {
            // Clear and own writes share one backup, so a single file restores every cell the
            // enable touches.
            return WriteCloudSealBackup(db, [.. inClear, .. own]);
        }
        catch (Exception ex)
        {
            AppLog.Write("vault", "cloud enable refused: the backup could not be written: " + ex.GetType().Name);
            throw new InvalidOperationException(
                TerminalManager.Localization.LocalizationService.T(CloudSealBackupFailedText), ex);
        }
    }

    /// <summary>
    /// What the move after a cloud enable did: the enable carried the clear values, and the seal
    /// carries the account's own under the key <see cref="Enable(string, DatabaseService)"/> just derived.
    /// </summary>
    internal static CloudSealReport SealOwnAfterCloudEnable(
        DatabaseService db, string saltHex, CloudSecretCells cells,
        MigrationPlan plan, IReadOnlyList<SecretWrite> inClear, IReadOnlyList<SecretWrite> own,
        string? backupPath = null)
    {
        var report = new CloudSealReport(DbIdentity(db), CloudSealOutcome.Sealed, null)
        {
            BackupPath = backupPath,
        };
        try
        {
            // The plan's inventory describes the report before sending. A failure in Send still
            // leaves a report that names the cells.
            CloudSecretSeal.Describe(report, plan.Inventory, cells, null);
            report.SealedByEnable = inClear.Count;
            report.Delivered = [.. inClear];
            if (inClear.Count == 0 && own.Count == 0)
            {
                // Nothing to carry overrides Sealed. Send may still change the outcome if it
                // fails.
                report.Outcome = CloudSealOutcome.NothingToSeal;
            }
            CloudSecretSeal.Send(report, own, saltHex, body => db.PostVaultSeal(body), null);
            RememberForbidden(report.Database, report);
            if (report.Delivered.Count > 0)
            {
                CheckAfterSeal(db, report);
            }
        }
        catch (Exception ex)
        {
            report.Outcome = CloudSealOutcome.Failed;
            report.Failure = "server";
            report.Detail = CloudSecretSeal.Explain(ex);
        }
        // This is published without an epoch, so it takes the current one, which is the key
        // EnableCloud has just installed.
        return PublishCloudSeal(report);
    }

    /// <summary>
    /// Checks the catalogue, read again, against the values that were just sealed.
    /// </summary>
    private static void CheckAfterSeal(DatabaseService db, CloudSealReport report)
    {
        // The cache is dropped first. Otherwise VerifyAfterSeal would compare against the
        // catalogue read before the seal.
        ReadCatalogAgain(db);
        try
        {
            CloudSecretSeal.VerifyAfterSeal(report, db.GetCloudSecretCells());
        }
        catch (Exception ex)
        {
            string note = "the catalogue could not be read again to check the seal: " + CloudSecretSeal.Explain(ex);
            // A failed check is appended to the detail and does not change the outcome, because
            // the seal itself was delivered.
            report.Detail = string.IsNullOrEmpty(report.Detail) ? note : report.Detail + "; " + note;
        }
    }

    /// <summary>
    /// Writes a backup of the cells about to be sealed, reusing the copy an earlier pass of the
    /// same run already wrote for the same cells.
    /// </summary>
    internal static string WriteCloudSealBackup(
        DatabaseService db, IReadOnlyList<SecretWrite> writes)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(writes);
        // The cells are identified by slot, row and old value. A second pass over the same cells
        // reuses the existing backup file instead of writing another.
        return LocalSecretMove.ReuseCopy(DbIdentity(db),
            writes.Select(w => (w.Slot, w.RowId, w.OldRaw)),
            () => MakeCloudSealBackup(db, writes));
    }

    private static string MakeCloudSealBackup(DatabaseService db, IReadOnlyList<SecretWrite> writes)
    {
        long databaseId = db.CloudDatabaseId;
        var cells = new System.Text.Json.Nodes.JsonArray();
        foreach (var w in writes)
        {
            // `table` restates the flat `slot`.
            string table = w.Slot.Split('#')[0];
            cells.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["databaseId"] = databaseId,
                ["table"] = table,
                ["id"] = w.RowId,
                ["slot"] = w.Slot,
                ["list"] = CloudSecretSeal.Lists.TryGetValue(w.Slot, out var list) ? list.Item1 : w.Slot,
                ["uid"] = w.Uid,
                ["old"] = w.OldRaw,
            });
        }
        var body = new System.Text.Json.Nodes.JsonObject
        {
            ["format"] = "fennenex-cloud-seal-backup/1",
            ["database"] = DbIdentity(db),
            ["databaseId"] = databaseId,
            ["written"] = DateTimeOffset.UtcNow.ToString("O"),
            ["cells"] = cells,
        };
        // The dpapi: envelope ties the backup to this Windows user.
        string wrapped = CryptoService.ProtectForCurrentWindowsUser(body.ToJsonString());
        // Only a dpapi: envelope is accepted. Any other answer would put the old values on disk in
        // a form not tied to this Windows user.
        if (string.IsNullOrEmpty(wrapped) || !wrapped.StartsWith("dpapi:", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The backup could not be sealed for this computer.");
        }
        string directory = ProfilePaths.In(CloudSealBackupFolder);
        Directory.CreateDirectory(directory);
        string file = Path.Combine(directory,
            $"bursucloud-{databaseId}.pre-mp-{DateTime.UtcNow:yyyyMMdd-HHmmssfff}-{Guid.NewGuid():N}.bak");
        // CreateNew, flushed: the file exists on disk before the first row leaves.
        using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(Encoding.UTF8.GetBytes(wrapped));
            // flushToDisk forces the bytes past the OS cache, so the backup survives a crash that
            // happens after the seal has started sending.
            stream.Flush(flushToDisk: true);
        }
        return file;
    }

    /// <summary>
    /// Reads a backup back. Null when the file cannot be opened with this Windows user's DPAPI.
    /// </summary>
    internal static string? ReadCloudSealBackup(string path)
    {
        string envelope = File.ReadAllText(path, Encoding.UTF8);
        // A file without the dpapi: prefix is reported as unreadable (null), not tried as plain
        // JSON.
        if (!envelope.StartsWith("dpapi:", StringComparison.Ordinal))
        {
            return null;
        }
        return CryptoService.TryUnprotectLocal(envelope, out string? json) ? json : null;
    }

    /// <summary>
    /// The cloud vault's master key when this computer holds it (and it is this database's),
    /// verified against the vault's verifier — or null.
    /// </summary>
    internal static byte[]? OpenCloudKeyOf(DatabaseService db)
    {
        string? stamped = KeyOwnerDb;
        if (stamped != null && !string.Equals(stamped, DbIdentity(db), StringComparison.Ordinal))
        {
            return null;
        }
        var vault = db.GetCloudSecretCells().Vault;
        if (vault is not { Enabled: true } || string.IsNullOrWhiteSpace(vault.Salt)
            || string.IsNullOrWhiteSpace(vault.Verifier))
        {
            return null;
        }
        byte[]? key = CryptoService.GetMasterKeyCopy();
        if (key == null)
        {
            return null;
        }
        if (VerifierMatches(key, vault.Verifier, vault.Salt))
        {
            // Ownership of the returned array passes to the caller, who must zero it. The mismatch
            // path zeroes it here.
            return key;
        }
        CryptographicOperations.ZeroMemory(key);
        return null;
    }

    /// <summary>SHA-256 of a secret's exact plaintext: never the value, only its identity in one session's memory.</summary>
    private static string ValueHash(string? raw) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw ?? "")));

    /// <summary>True when the portal refused this exact value earlier in this run of FenneNex.</summary>
    private static bool WasForbiddenThisSession(string db, SecretItem item)
    {
        lock (CloudSealGate)
        {
            return CloudSealForbidden.TryGetValue((db, item.Slot, item.RowId), out string? hash) &&
                string.Equals(hash, ValueHash(item.Raw), StringComparison.Ordinal);
        }
    }

    /// <summary>Remembers the values the seal was refused this session, so the next pass can recognise them.</summary>
    private static void RememberForbidden(string db, CloudSealReport report)
    {
        // Only rows the portal refused with the reason "forbidden" are remembered. Rows uncovered
        // for any other reason are sent again on the next pass.
        var forbidden = report.Uncovered.Where(r => r.Reason == "forbidden").Select(r => (r.Slot, r.RowId)).ToHashSet();
        if (forbidden.Count == 0)
        {
            return;
        }
        lock (CloudSealGate)
        {
            // The hash comes from the delivered row's old value, which is the value
            // WasForbiddenThisSession later compares against.
            foreach (SecretWrite row in report.Delivered)
            {
                if (forbidden.Contains((row.Slot, row.RowId)))
                {
                    CloudSealForbidden[(db, row.Slot, row.RowId)] = ValueHash(row.OldRaw);
                }
            }
        }
    }

    /// <summary>
    /// Drops the database's cached catalogue, so the next read returns what the portal now holds.
    /// </summary>
    private static void ReadCatalogAgain(DatabaseService db)
    {
        try
        {
            db.InvalidateCloudCatalog();
        }
        catch (Exception ex)
        {
            AppLog.Write("vault", "dropping the catalogue after a seal failed: " + ex.GetType().Name);
        }
    }

    /// <summary>Stores the report with its key epoch, logs it when it is not clean and raises <see cref="CloudSecretsSealed"/>.</summary>
    internal static CloudSealReport PublishCloudSeal(CloudSealReport report, long? epoch = null)
    {
        lock (CloudSealGate)
        {
            // The epoch and report are written under one lock, so CurrentCloudSeal never pairs a
            // report with another report's epoch.
            _lastCloudSealEpoch = epoch ?? CryptoService.KeyEpoch;
            Volatile.Write(ref _lastCloudSeal, report);
        }
        // Clean seals are not logged. Any other outcome, or a clean one with unreadable cells, is.
        if (report.Outcome != CloudSealOutcome.Sealed || report.NotReadable.Count > 0)
        {
            AppLog.Write("vault", report.LogLine());
        }
        try
        {
            // Handlers run on the publishing thread, often a pool worker. A handler that throws is
            // logged, so it cannot fail the seal.
            CloudSecretsSealed?.Invoke(report);
        }
        catch (Exception ex)
        {
            AppLog.Write("vault", "a cloud seal handler failed: " + ex.GetType().Name);
        }
        return report;
    }

    /// <summary>
    /// The distinct forms a master password is typed in: as typed, then NFC and NFD. The list
    /// always holds at least the password as it was typed.
    /// </summary>
    private static List<string> PasswordForms(string password)
    {
        var forms = new List<byte[]>();
        var texts = new List<string>();
        // The typed form is tried first, then NFC, then NFD. A password saved on a system that
        // normalised it differently still opens. Forms are compared by their UTF-8 bytes, so an
        // ASCII password yields one entry and costs one derivation.
        foreach (string text in new[]
                 {
                     password,
                     password.Normalize(NormalizationForm.FormC),
                     password.Normalize(NormalizationForm.FormD),
                 })
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            if (!forms.Any(existing => existing.AsSpan().SequenceEqual(bytes)))
            {
                forms.Add(bytes);
                texts.Add(text);
            }
        }
        return texts;
    }

    /// <summary>The number of characters (runes) of a master password, edge whitespace excluded.</summary>
    internal static int MasterPasswordCharacterCount(string? password)
    {
        int count = 0;
        // Runes are counted, not UTF-16 units, so one emoji (two chars) counts as one character
        // toward the 12-character minimum.
        foreach (Rune _ in (password ?? "").Trim(MasterPasswordEdgeWhitespace).EnumerateRunes())
        {
            count++;
        }
        return count;
    }

    internal static void RequireStrongMasterPassword(string? password, AppSettings? settings = null)
    {
        string candidate = password ?? "";
        // Edge whitespace and NUL are trimmed before counting. A password padded with spaces to
        // reach 12 does not pass.
        if (MasterPasswordCharacterCount(candidate) < MasterPasswordMinLength)
        {
            throw new InvalidOperationException(
                TerminalManager.Localization.LocalizationService.N(
                    "The master password must be at least {0} character.|The master password must be at least {0} characters.",
                    MasterPasswordMinLength));
        }
        // The length floor is checked first, so the policy is only consulted for passwords that
        // already reach it.
        string? policyError = PasswordPolicyService.ValidateMasterPassword(candidate, settings);
        if (policyError != null)
        {
            throw new InvalidOperationException(policyError);
        }
    }

    private static bool VerifierMatches(byte[] key, string? verifier, string saltHex)
    {
        // Metadata that is not the expected shape is not this vault's to open; the check stays a
        // quiet no, never an exception.
        if (!CryptoService.IsBoundFormat(verifier))
        {
            return false;
        }
        if (!CryptoService.TryUnprotectWith(key, verifier!, SecretRef.Verifier(saltHex), out string? plain))
        {
            return false;
        }
        if (plain == null)
        {
            return false;
        }
        // The comparison is fixed-time, so the answer's timing does not reveal how much of the
        // token matched.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(plain),
            Encoding.UTF8.GetBytes(VerifierToken));
    }

    /// <summary>
    /// Whether the key currently held opens both of two vaults' state read earlier.
    /// </summary>
    internal static bool HeldKeyOpensBoth(
        IReadOnlyDictionary<string, string> first, IReadOnlyDictionary<string, string> second)
    {
        byte[]? key = CryptoService.GetMasterKeyCopy();
        if (key == null)
        {
            return false;
        }
        try
        {
            return HeldKeyOpens(key, first) && HeldKeyOpens(key, second);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static bool HeldKeyOpens(byte[] key, IReadOnlyDictionary<string, string> vaultMeta)
    {
        if (vaultMeta.GetValueOrDefault(MetaEnabled) == "1"
            && vaultMeta.GetValueOrDefault(MetaSalt) is { } salt
            && !string.IsNullOrWhiteSpace(salt))
        {
            return VerifierMatches(key, vaultMeta.GetValueOrDefault(MetaVerifier), salt);
        }
        return false;
    }

    private static string WrapDataKey(byte[] wrappingKey, byte[] dataKey, SecretRef binding) =>
        CryptoService.ProtectWith(wrappingKey, Convert.ToBase64String(dataKey), binding)
        ?? throw new InvalidOperationException("Refusing to write an empty vault wrap.");

    /// <summary>
    /// Unwraps a vault wrap into <paramref name="dataKey"/>. A wrap this vault cannot open — the
    /// wrong password's key, a record taken from another database, or bytes that cannot be read
    /// back — returns false; it never throws for that reason.
    /// </summary>
    private static bool TryUnwrapDataKey(byte[] wrappingKey, string? wrap, SecretRef binding,
        [NotNullWhen(true)] out byte[]? dataKey)
    {
        dataKey = null;
        if (!CryptoService.IsBoundFormat(wrap))
        {
            return false;
        }
        if (!CryptoService.TryUnprotectWith(wrappingKey, wrap!, binding, out string? payload) || payload == null)
        {
            return false;
        }
        try
        {
            byte[] key = Convert.FromBase64String(payload);
            // A data key is exactly 32 bytes. A payload that decodes to any other length is
            // treated as a wrap that does not open.
            if (key.Length != DataKeyBytes)
            {
                return false;
            }
            dataKey = key;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>The binding of the recovery key's check.</summary>
    private static SecretRef RecoveryCheckRef => SecretRef.VaultWrap(RecoveryCheckText, "v1");

    /// <summary>
    /// The key hierarchy's version marker and the passphrase wrap, read together. A marker that
    /// is present but unreadable is reported as damaged.
    /// </summary>
    private static (int Version, string? Wrap) LoadKeyState(DatabaseService db)
    {
        var meta = db.GetMetaValues(MetaVersion, MetaWrapPassphrase);
        int version = LegacyVaultVersion;
        string? stored = meta.GetValueOrDefault(MetaVersion);
        // A missing marker means the legacy layout (1). Zero, a negative value or text means
        // Damaged (−1), so no caller guesses the layout of a half-written vault.
        if (int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            && parsed > 0)
        {
            version = parsed;
        }
        else if (!string.IsNullOrWhiteSpace(stored))
        {
            version = DamagedVaultVersion;
        }
        string? wrap = meta.GetValueOrDefault(MetaWrapPassphrase);
        return (version, string.IsNullOrWhiteSpace(wrap) ? null : wrap);
    }

    private static void SaveKeyState(DatabaseService db, int version, string wrap)
    {
        db.SetMetaValue(MetaVersion, version.ToString(CultureInfo.InvariantCulture));
        db.SetMetaValue(MetaWrapPassphrase, wrap);
    }

    /// <summary>The recovery wrap on record, or null when there is none.</summary>
    internal static string? LoadRecoveryWrap(DatabaseService db)
    {
        string? wrap = db.GetMetaValue(MetaWrapRecovery);
        return string.IsNullOrWhiteSpace(wrap) ? null : wrap;
    }

    public static RecoveryKeyStatus RecoveryKeyState(DatabaseService db)
    {
        if (db.IsBraromexCloud)
        {
            return CloudRecoveryKeyState(db);
        }
        var state = LoadState(db);
        if (!state.Enabled)
        {
            return default;
        }
        var meta = db.GetMetaValues(MetaWrapRecovery, MetaRecoveryAt, MetaRecoveryCheck);
        // Only the key-hierarchy layout can hold a recovery key. The legacy layout is flagged so
        // the UI can explain why none is offered.
        int category = LoadKeyState(db).Version;
        return RecoveryKeyStateOf(state, meta, category == KeyHierarchyVersion, category == LegacyVaultVersion);
    }

    /// <summary>
    /// The recovery key's state: issued when a wrap is on record, confirmed when the held key
    /// opens the vault and the recovery check, stale when the check no longer opens.
    /// </summary>
    private static RecoveryKeyStatus RecoveryKeyStateOf(
        (bool Enabled, string? SaltHex, string? Verifier, string? Kdf) state,
        IReadOnlyDictionary<string, string> meta, bool available, bool originalLayout)
    {
        // No wrap on record: not issued. The check below is not attempted.
        if (!CryptoService.IsBoundFormat(meta.GetValueOrDefault(MetaWrapRecovery)))
        {
            return new RecoveryKeyStatus(available, false, null, originalLayout);
        }
        byte[]? key = string.IsNullOrWhiteSpace(state.SaltHex) ? null : CryptoService.GetMasterKeyCopy();
        if (key == null || !VerifierMatches(key, state.Verifier, state.SaltHex!))
        {
            // Locked, or the held key is another vault's: the wrap is there but cannot be checked.
            if (key != null)
            {
                CryptographicOperations.ZeroMemory(key);
            }
            return new RecoveryKeyStatus(available, true, null, originalLayout);
        }
        try
        {
            // The wrap is there, but the current data key no longer opens its check. The check is
            // left over from before a re-key, so the key on record is reported as stale, not
            // issued.
            if (!RecoveryCheckOpens(key, meta.GetValueOrDefault(MetaRecoveryCheck)))
            {
                return new RecoveryKeyStatus(available, false, null, originalLayout, Confirmed: false, Stale: true);
            }
            DateTimeOffset? issuedAt = DateTimeOffset.TryParse(meta.GetValueOrDefault(MetaRecoveryAt),
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset parsed)
                ? parsed
                : null;
            return new RecoveryKeyStatus(available, true, issuedAt, originalLayout, Confirmed: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>The vault's recovery-key check under its data key.</summary>
    private static string RecoveryCheck(byte[] dataKey)
    {
        return CryptoService.ProtectWith(dataKey, RecoveryCheckText, RecoveryCheckRef)
            ?? throw new CryptographicException("The recovery key's check could not be sealed.");
    }

    private static bool RecoveryCheckOpens(byte[] dataKey, string? check)
    {
        return CryptoService.IsBoundFormat(check)
            && CryptoService.TryUnprotectWith(dataKey, check!, RecoveryCheckRef, out string? opened)
            && string.Equals(opened, RecoveryCheckText, StringComparison.Ordinal);
    }

    private static (string Key, string Wrap, string Check) NewRecoveryWrap(byte[] dataKey)
    {
        byte[] material = VaultRecoveryKey.NewKey();
        byte[] wrapping = VaultRecoveryKey.WrappingKey(material);
        try
        {
            return (VaultRecoveryKey.Format(material),
                WrapDataKey(wrapping, dataKey, VaultRecoveryKey.Binding),
                RecoveryCheck(dataKey));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(material);
            CryptographicOperations.ZeroMemory(wrapping);
        }
    }

    private static void SaveRecoveryWrap(DatabaseService db, (string Key, string Wrap, string Check) recovery)
    {
        db.SetMetaValue(MetaWrapRecovery, recovery.Wrap);
        db.SetMetaValue(MetaRecoveryCheck, recovery.Check);
        db.SetMetaValue(MetaRecoveryAt, DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Issues a fresh recovery key, committed in the same transaction as its wrap and check.
    /// <paramref name="currentPassword"/> proves the caller still knows the password now.
    /// </summary>
    public static string IssueRecoveryKey(DatabaseService db, string? currentPassword)
    {
        // The public overload insists on a password. Only internal callers may rely on a key the
        // session already holds.
        ArgumentNullException.ThrowIfNull(currentPassword);
        return IssueRecoveryKeyCore(db, currentPassword);
    }

    /// <summary>Issues with no password: the current session proves its knowledge by holding the matching key already.</summary>
    internal static string IssueRecoveryKey(DatabaseService db)
    {
        return IssueRecoveryKeyCore(db, null);
    }

    private static string IssueRecoveryKeyCore(DatabaseService db, string? currentPassword)
    {
        if (db.IsBraromexCloud)
        {
            // The cloud branch is taken before the local offline and layout checks, which do not
            // apply to a portal vault.
            return IssueCloudRecoveryKeyThrottled(db, currentPassword);
        }
        AssertVaultOpOnline(db);
        (bool enabled, string? saltHex, string? verifier, string? kdf) = LoadState(db);
        if (!enabled || string.IsNullOrWhiteSpace(saltHex) || string.IsNullOrWhiteSpace(verifier))
        {
            throw new InvalidOperationException("No master password is set for this database.");
        }
        var keyState = LoadKeyState(db);
        if (keyState.Version == DamagedVaultVersion)
        {
            throw new VaultMetadataDamagedException(MetaVersion);
        }
        if (keyState.Version > KeyHierarchyVersion)
        {
            throw new InvalidOperationException(
                "This database was created by a newer version of FenneNex. Update the app and try again.");
        }
        // The legacy layout has no data key to wrap, so no recovery key can be issued for it.
        if (keyState.Version < KeyHierarchyVersion)
        {
            throw new InvalidOperationException(OriginalLayoutRecoveryText);
        }
        byte[]? key;
        if (currentPassword != null)
        {
            // Typing the current password is a guess like an unlock, so it shares the unlock
            // throttle and its failure count.
            int waitSeconds = UnlockThrottleSeconds(db);
            if (waitSeconds > 0)
            {
                throw new InvalidOperationException(
                    TerminalManager.Localization.LocalizationService.N(
                        "Too many attempts. Try again in {0} second.|Too many attempts. Try again in {0} seconds.",
                        waitSeconds));
            }
            byte[]? authenticated = OpenVaultKey(currentPassword, saltHex, verifier, kdf, keyState);
            if (authenticated == null)
            {
                NoteUnlockFailure(DbIdentity(db));
                throw new InvalidOperationException(WrongCurrentMasterPasswordText);
            }
            ResetUnlockThrottle(DbIdentity(db));
            key = authenticated;
        }
        else
        {
            // The signed-in session must already hold this vault's key: the copy in hand is
            // checked against this database's verifier before anything is touched.
            key = CryptoService.GetMasterKeyCopy() ?? throw new InvalidOperationException("Unlock the vault first.");
            if (!VerifierMatches(key, verifier, saltHex))
            {
                CryptographicOperations.ZeroMemory(key);
                throw new InvalidOperationException("Unlock the vault first.");
            }
        }
        try
        {
            var recovery = NewRecoveryWrap(key);
            // One transaction: the wrap, its check and the issue date.
            db.RunInTransaction(() => SaveRecoveryWrap(db, recovery));
            return recovery.Key;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Recovers a local vault: the key opens the recovery wrap, which yields the data key; the
    /// vault's verifier confirms it, then the data key is wrapped under <paramref name="newPassword"/>.
    /// </summary>
    public static string? RecoverWithKey(DatabaseService db, string recoveryKey, string newPassword)
    {
        if (db.IsBraromexCloud)
        {
            return RecoverCloudWithKeyThrottled(db, recoveryKey, newPassword);
        }
        AssertVaultOpOnline(db);
        // Recovery attempts share the unlock throttle, so a recovery key cannot be guessed faster
        // than a password.
        int waitSeconds = UnlockThrottleSeconds(db);
        if (waitSeconds > 0)
        {
            throw new InvalidOperationException(
                TerminalManager.Localization.LocalizationService.N(
                    "Too many attempts. Try again in {0} second.|Too many attempts. Try again in {0} seconds.",
                    waitSeconds));
        }
        RequireStrongMasterPassword(newPassword);
        (bool enabled, string? saltHex, string? verifier, _) = LoadState(db);
        if (!enabled || string.IsNullOrWhiteSpace(saltHex) || string.IsNullOrWhiteSpace(verifier))
        {
            throw new InvalidOperationException("No master password is set for this database.");
        }
        var keyState = LoadKeyState(db);
        if (keyState.Version == DamagedVaultVersion)
        {
            throw new VaultMetadataDamagedException(MetaVersion);
        }
        if (keyState.Version > KeyHierarchyVersion)
        {
            throw new InvalidOperationException(
                "This database was created by a newer version of FenneNex. Update the app and try again.");
        }
        // Only the key-hierarchy layout keeps a local recovery wrap. Any older marker reports "no
        // recovery key".
        string? recoveryWrap = keyState.Version == KeyHierarchyVersion
            ? LoadRecoveryWrap(db)
            : null;
        if (recoveryWrap == null)
        {
            throw new VaultRecoveryException(VaultRecoveryFailure.NoRecoveryKey);
        }
        if (!VaultRecoveryKey.TryParse(recoveryKey, out var material))
        {
            throw new VaultRecoveryException(VaultRecoveryFailure.NotARecoveryKey);
        }
        byte[] wrapping = VaultRecoveryKey.WrappingKey(material);
        // The parsed key material is cleared as soon as the wrapping key is derived from it.
        CryptographicOperations.ZeroMemory(material);
        byte[]? dataKey;
        try
        {
            if (!TryUnwrapDataKey(wrapping, recoveryWrap, VaultRecoveryKey.Binding, out dataKey) || dataKey == null)
            {
                NoteUnlockFailure(DbIdentity(db));
                throw new VaultRecoveryException(VaultRecoveryFailure.DoesNotOpen);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrapping);
        }
        try
        {
            // Opening the wrap is not enough: the data key must also open this vault's verifier. A
            // wrap restored from another copy of the database is refused.
            if (!VerifierMatches(dataKey, verifier, saltHex))
            {
                NoteUnlockFailure(DbIdentity(db));
                throw new VaultRecoveryException(VaultRecoveryFailure.VerifierMismatch);
            }
            ResetUnlockThrottle(DbIdentity(db));
            // The recovery just proved its wrap, so the stale check, if any, is rewritten under
            // the data key.
            RewrapWithDataKey(db, dataKey, newPassword, recoveryWrapProven: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dataKey);
        }
        return null;
    }

    /// <summary>
    /// The cloud branch of <see cref="IssueRecoveryKey(DatabaseService, string?)"/>. Typing the
    /// current password is throttled like an unlock; holding the key already is not a guess.
    /// </summary>
    private static string IssueCloudRecoveryKeyThrottled(DatabaseService db, string? currentPassword)
    {
        if (currentPassword == null)
        {
            // The held key is not a guess, so it is neither throttled nor counted.
            return IssueCloudRecoveryKey(db, null);
        }
        int waitSeconds = UnlockThrottleSeconds(db);
        if (waitSeconds > 0)
        {
            throw new InvalidOperationException(
                TerminalManager.Localization.LocalizationService.N(
                    "Too many attempts. Try again in {0} second.|Too many attempts. Try again in {0} seconds.",
                    waitSeconds));
        }
        string result;
        try
        {
            result = IssueCloudRecoveryKey(db, currentPassword);
        }
        catch (InvalidOperationException ex) when (ex.Message == WrongCurrentMasterPasswordText)
        {
            NoteUnlockFailure(DbIdentity(db));
            throw;
        }
        ResetUnlockThrottle(DbIdentity(db));
        return result;
    }

    /// <summary>
    /// The cloud branch of <see cref="RecoverWithKey"/>: a key that does not open the wrap, or
    /// opens one the verifier rejects, counts as a failed attempt.
    /// </summary>
    private static string? RecoverCloudWithKeyThrottled(DatabaseService db, string recoveryKey, string newPassword)
    {
        AssertVaultOpOnline(db);
        // A recovery re-keys every secret, so it is refused while queued offline changes are still
        // sealed under the old key.
        AssertNothingWaitingToSync(db);
        int waitSeconds = UnlockThrottleSeconds(db);
        if (waitSeconds > 0)
        {
            throw new InvalidOperationException(
                TerminalManager.Localization.LocalizationService.N(
                    "Too many attempts. Try again in {0} second.|Too many attempts. Try again in {0} seconds.",
                    waitSeconds));
        }
        string? result;
        try
        {
            result = RecoverCloudWithKey(db, recoveryKey, newPassword);
        }
        catch (VaultRecoveryException ex) when (ex.Failure is VaultRecoveryFailure.DoesNotOpen
            or VaultRecoveryFailure.VerifierMismatch)
        {
            NoteUnlockFailure(DbIdentity(db));
            throw;
        }
        ResetUnlockThrottle(DbIdentity(db));
        return result;
    }

    /// <summary>The KDF spec written for every new derivation.</summary>
    private static string WriteKdfSpec()
    {
        return "pbkdf2-sha256:" + CryptoService.DefaultKdfIterations.ToString();
    }

    /// <summary>The PBKDF2 iterations a stored KDF spec asks for; an empty spec is the legacy default, an unbounded one is refused.</summary>
    private static int IterationsFor(string? kdf)
    {
        // A vault written before the spec was stored uses the legacy 210000 iterations.
        if (string.IsNullOrEmpty(kdf))
        {
            return CryptoService.LegacyKdfIterations;
        }
        if (kdf.StartsWith("pbkdf2-sha256:", StringComparison.Ordinal)
            && int.TryParse(kdf.AsSpan("pbkdf2-sha256:".Length), out int iterations))
        {
            // Worked range: 210000 to 5000000. A spec outside it, or not in the pbkdf2-sha256
            // form, is refused before any derivation runs.
            if (iterations < 210000 || iterations > MaxKdfIterations)
            {
                throw new VaultKdfUnsupportedException(kdf);
            }
            return iterations;
        }
        throw new VaultKdfUnsupportedException(kdf);
    }

    public static bool IsEnabled
    {
        get
        {
            AppSettings settings = SettingsService.Load();
            try
            {
                var db = new DatabaseService(settings);
                if (db.IsCloud)
                {
                    string id = DbIdentity(db);
                    // A cloud answer is cached for 3 seconds per database, so repeated UI polls do
                    // not each ask the portal.
                    if (_cloudEnabledCache is { } cached && cached.Db == id
                        && (DateTime.UtcNow - cached.AtUtc).TotalSeconds < 3)
                    {
                        return cached.Enabled;
                    }
                    bool enabled = LoadState(db).Enabled;
                    _cloudEnabledCache = (id, enabled, DateTime.UtcNow);
                    return enabled;
                }
                if (LoadState(db).Enabled)
                {
                    return true;
                }
            }
            catch
            {
                // A database that cannot be opened falls back to the settings.
            }
            return LegacySettingsVaultEnabled(settings);
        }
    }

    public static bool LegacySettingsVaultEnabled(AppSettings settings)
    {
        return settings.MasterPasswordEnabled
            && !string.IsNullOrWhiteSpace(settings.MasterSalt)
            && !string.IsNullOrWhiteSpace(settings.MasterVerifier);
    }

    public static bool IsUnlocked => CryptoService.MasterKeyLoaded;

    // Allows a second unlock attempt after a re-read at most once per interval per database.
    public static bool MayRereadBeforeRetry(string identity, long nowMs)
    {
        bool allowed = false;
        LastUnlockReread.AddOrUpdate(identity,
            _ =>
            {
                allowed = true;
                return nowMs;
            },
            (_, last) =>
            {
                // 120000 ms is two minutes. Within that window a second failed unlock does not
                // re-read the portal, so a wrong password cannot make every attempt cost a server
                // round trip.
                if (nowMs - last >= 120000L)
                {
                    allowed = true;
                    return nowMs;
                }
                return last;
            });
        return allowed;
    }

    public static bool IsEnabledFor(DatabaseService db)
    {
        return LoadState(db).Enabled;
    }

    public static bool IsRememberedOnThisComputer =>
        !string.IsNullOrWhiteSpace(SettingsService.Load().RememberedVaultKey);

    public static bool RememberCurrentKey()
    {
        if (!CryptoService.MasterKeyLoaded)
        {
            return false;
        }
        AppSettings settings = SettingsService.Load();
        DatabaseService? db = null;
        try
        {
            db = new DatabaseService(settings);
        }
        catch
        {
            // Without a database the key is remembered under no name.
        }
        return RememberInstalledKey(db, settings);
    }

    public static bool RememberCurrentKey(DatabaseService db)
    {
        return CryptoService.MasterKeyLoaded && RememberInstalledKey(db, SettingsService.Load());
    }

    /// <summary>
    /// Remembers the installed key for <paramref name="db"/>, only when the key was opened for
    /// that database and its master password has not changed since.
    /// </summary>
    private static bool RememberInstalledKey(DatabaseService? db, AppSettings settings)
    {
        string id = DbIdentity(db);
        long epoch = CryptoService.KeyEpoch;
        byte[]? key = CryptoService.GetMasterKeyCopy();
        if (key == null || key.Length == 0)
        {
            return false;
        }
        try
        {
            (string Db, long Epoch, string? Stamp)? owner;
            lock (_keyOwnerLock)
            {
                // The owner is trusted only if it was stamped for the key's current epoch. A key
                // installed since then has an unknown owner.
                owner = _keyOwner is { } current && current.Epoch == epoch ? current : null;
            }
            // The epoch is re-checked after taking the copy. A key swapped meanwhile is not
            // remembered under the earlier owner.
            if (CryptoService.KeyEpoch != epoch)
            {
                return false;
            }
            if (owner is { } known && !string.Equals(known.Db, id, StringComparison.Ordinal))
            {
                AppLog.Write("vault", "the key loaded now was opened for another database: it is not remembered for this one");
                return false;
            }
            string? stamp = owner?.Stamp;
            if (stamp != null)
            {
                string? now = StampOf(db, settings);
                // A stamp that no longer matches the database's fingerprint means the password was
                // changed since the unlock, so this key would not open the vault next time.
                if (now != null && !string.Equals(now, stamp, StringComparison.Ordinal))
                {
                    AppLog.Write("vault", "the master password of this database was changed since its vault was opened here: the key is not remembered");
                    return false;
                }
            }
            // The stamp read may be slow, so the epoch is checked again just before writing.
            if (CryptoService.KeyEpoch != epoch)
            {
                return false;
            }
            return TryRememberVaultKey(key, id, stamp, "on request");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Honours a wish, recorded at setup, to remember the key — only for the user and database
    /// it was made for; otherwise the vault is locked. The wish is spent either way.
    /// </summary>
    public static bool HonourSetupRememberIntent(DatabaseService? db, string? signingIn)
    {
        AppSettings settings = SettingsService.Load();
        if (!settings.RememberMasterAfterSetup)
        {
            return false;
        }
        string? askedBy = settings.RememberMasterAfterSetupFor;
        // A wish without a recorded user applies to whoever signs in. A wish without a recorded
        // database never applies.
        bool sameUser = string.IsNullOrEmpty(askedBy)
            || string.Equals(askedBy, signingIn, StringComparison.OrdinalIgnoreCase);
        bool sameDb = db != null && !string.IsNullOrEmpty(settings.RememberMasterAfterSetupDb)
            && string.Equals(settings.RememberMasterAfterSetupDb, DbIdentity(db), StringComparison.Ordinal);
        bool honoured = sameUser & sameDb;
        if (!honoured)
        {
            // A wish made for another user or database locks the vault, so a key opened during
            // setup does not stay open for someone else.
            Lock();
        }
        bool remembered = honoured && IsUnlocked && RememberCurrentKey(db!);
        // The wish is cleared whether or not it was honoured, so it fires at most once.
        SettingsWriteFailures.TryUpdateQuiet(s => RecordSetupRememberWish(s, false, null, null), "spending the remember wish");
        return remembered;
    }

    public static void RecordSetupRememberWish(AppSettings s, bool remember, string? askedBy, string? database)
    {
        s.RememberMasterAfterSetup = remember;
        s.RememberMasterAfterSetupFor = remember ? askedBy : null;
        s.RememberMasterAfterSetupDb = remember ? database : null;
    }

    public static void RecordSwitchRememberWish(AppSettings s, bool remember, string? targetDatabase,
        string? currentDatabase, string? signedIn)
    {
        bool sameDatabase = !string.IsNullOrEmpty(targetDatabase)
            && string.Equals(targetDatabase, currentDatabase, StringComparison.Ordinal);
        // The signed-in user is recorded only when the switch stays on the current database.
        RecordSetupRememberWish(s, remember, sameDatabase ? signedIn : null, targetDatabase);
    }

    private static string DbIdentity(DatabaseService? db)
    {
        // Every database without a path shares the identity "", which is also the throttle key
        // used when no database opens.
        return db?.DatabasePath ?? "";
    }

    public static void Forget()
    {
        ForgetRememberedVaultKey(SettingsService.Load());
    }

    private static bool ThrottleRowIsRecent(int fails, DateTime until, DateTime lastFail, DateTime cutoff)
    {
        // A row is kept while either its wait or its last failure is newer than the cutoff. Rows
        // with zero failures are never kept.
        return fails > 0 && (until > cutoff || lastFail > cutoff);
    }

    private static string? UnlockThrottleFile()
    {
        string? root = ProfilePaths.Root;
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            return null;
        }
        return Path.Combine(root, UnlockThrottleFileName);
    }

    /// <summary>Loads the profile's throttle file once per profile; rows older than a day are dropped.</summary>
    private static void LoadUnlockThrottleFile()
    {
        string? path = UnlockThrottleFile();
        // The file is read once per profile path. Switching profiles reloads, but the same profile
        // is not re-read on each attempt.
        if (path == null || string.Equals(path, _unlockThrottleLoadedFrom, StringComparison.Ordinal))
        {
            return;
        }
        _unlockThrottleLoadedFrom = path;
        try
        {
            if (!File.Exists(path))
            {
                return;
            }
            var stored = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, ThrottleEntry>>(File.ReadAllText(path));
            if (stored == null)
            {
                return;
            }
            DateTime cutoff = DateTime.UtcNow.AddDays(-1);
            foreach ((string key, ThrottleEntry? entry) in stored)
            {
                if (entry != null && ThrottleRowIsRecent(entry.Fails, entry.Until, entry.LastFail, cutoff)
                    && !_unlockThrottle.ContainsKey(key))
                {
                    _unlockThrottle[key] = (entry.Fails, entry.Until, entry.LastFail);
                }
            }
        }
        catch
        {
            // An unreadable file leaves the in-memory throttle as it is.
        }
    }

    private static void SaveUnlockThrottleFile()
    {
        string? path = UnlockThrottleFile();
        if (path == null)
        {
            return;
        }
        try
        {
            DateTime cutoff = DateTime.UtcNow.AddDays(-1);
            var rows = _unlockThrottle
                .Where(e => ThrottleRowIsRecent(e.Value.Fails, e.Value.Until, e.Value.LastFail, cutoff))
                .ToDictionary(
                    e => e.Key,
                    e => new ThrottleEntry { Fails = e.Value.Fails, Until = e.Value.Until, LastFail = e.Value.LastFail },
                    StringComparer.Ordinal);
            // Writing to .tmp and then moving it over the file means a crash never leaves a
            // half-written throttle file.
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(rows));
            File.Move(temporary, path, true);
        }
        catch
        {
            // The throttle still holds in memory.
        }
    }

    internal static void ForgetUnlockThrottleInMemory()
    {
        lock (UnlockThrottleGate)
        {
            _unlockThrottle.Clear();
            _unlockThrottleLoadedFrom = null;
        }
    }

    /// <summary>Seconds left before the next unlock attempt for <paramref name="db"/>, or the longest wait of all databases without one.</summary>
    public static int UnlockThrottleSeconds(DatabaseService? db = null)
    {
        lock (UnlockThrottleGate)
        {
            LoadUnlockThrottleFile();
            DateTime now = DateTime.UtcNow;
            if (db != null)
            {
                if (!_unlockThrottle.TryGetValue(DbIdentity(db), out var row))
                {
                    return 0;
                }
                double left = (row.Until - now).TotalSeconds;
                return left > 0 ? (int)Math.Ceiling(left) : 0;
            }
            double longest = 0;
            foreach (var row in _unlockThrottle.Values)
            {
                // Without a database, the longest wait across all databases is returned. A global
                // unlock cannot sidestep one database's throttle.
                longest = Math.Max(longest, (row.Until - now).TotalSeconds);
            }
            return longest > 0 ? (int)Math.Ceiling(longest) : 0;
        }
    }

    /// <summary>Counts a failed attempt; from the fifth on, the wait doubles up to five minutes.</summary>
    private static void NoteUnlockFailure(string key)
    {
        lock (UnlockThrottleGate)
        {
            LoadUnlockThrottleFile();
            int fails = (_unlockThrottle.TryGetValue(key, out var row) ? row.Fails : 0) + 1;
            DateTime now = DateTime.UtcNow;
            // The wait grows as 2 to the power of (fails − 5), with the exponent capped at 8.
            // Worked numbers: the fifth failure waits 1 s, the sixth 2 s, the ninth 16 s, and from
            // the thirteenth on 256 s. The 300-second cap sits above every value the exponent can
            // reach. Below five failures the deadline is DateTime.MinValue, so there is no wait at
            // all.
            DateTime until = fails >= 5
                ? now.AddSeconds(Math.Min(300, (int)Math.Pow(2, Math.Min(fails - 5, 8))))
                : DateTime.MinValue;
            _unlockThrottle[key] = (fails, until, now);
            SaveUnlockThrottleFile();
        }
    }

    private static void ResetUnlockThrottle(string key)
    {
        lock (UnlockThrottleGate)
        {
            LoadUnlockThrottleFile();
            if (_unlockThrottle.Remove(key))
            {
                SaveUnlockThrottleFile();
            }
        }
    }

    public static bool Unlock(string masterPassword, bool rememberOnThisComputer = false)
    {
        // With no database, the global wait applies, and the empty identity is throttled below.
        if (UnlockThrottleSeconds() > 0)
        {
            return false;
        }
        AppSettings settings = SettingsService.Load();
        DatabaseService? db = null;
        try
        {
            db = new DatabaseService(settings);
        }
        catch
        {
            // Without a database only the settings' copy of the vault can be opened.
        }
        if (db == null)
        {
            bool opened = UnlockState(default, default, settings.MasterSalt, settings.MasterVerifier,
                settings.MasterKdf, "", masterPassword, rememberOnThisComputer, null);
            if (opened)
            {
                ResetUnlockThrottle("");
            }
            else
            {
                NoteUnlockFailure("");
            }
            return opened;
        }
        return Unlock(db, masterPassword, rememberOnThisComputer);
    }

    public static bool Unlock(DatabaseService db, string masterPassword, bool rememberOnThisComputer = false)
    {
        if (UnlockThrottleSeconds(db) > 0)
        {
            return false;
        }
        AppSettings settings = SettingsService.Load();
        // After a relock caused by another device, the cache may still hold the old state, so the
        // portal is asked directly.
        bool relocked = WasRelocked(DbIdentity(db));
        if (relocked)
        {
            db.InvalidateCloudCatalog();
        }
        var state = (relocked ? ServerState(db) : null) ?? LoadState(db);
        string? fallbackSalt = db.IsCloud ? null : settings.MasterSalt;
        string? fallbackVerifier = db.IsCloud ? null : settings.MasterVerifier;
        string? fallbackKdf = db.IsCloud ? null : settings.MasterKdf;
        var keyState = LoadKeyState(db);
        bool opened = UnlockState(state, keyState, fallbackSalt, fallbackVerifier, fallbackKdf, DbIdentity(db),
            masterPassword, rememberOnThisComputer, () => db.SetMetaValue(MetaKdf, LegacyKdfSpec));
        if (!opened && db.IsBraromexCloud && MayRereadBeforeRetry(DbIdentity(db), Environment.TickCount64))
        {
            // The cached vault may be older than the server's: read it again and retry once when it changed.
            (bool Enabled, string? SaltHex, string? Verifier, string? Kdf)? reread;
            try
            {
                db.InvalidateCloudCatalog();
                var fresh = ServerState(db) ?? LoadState(db);
                reread = fresh;
                // Key state is reloaded only when the vault state changed, which saves a meta read
                // in the common case.
                if (fresh != state)
                {
                    keyState = LoadKeyState(db);
                }
            }
            catch (Exception ex)
            {
                reread = null;
                AppLog.Write("vault", "the re-read before a second unlock attempt failed: " + ex.Message);
            }
            // The retry runs only if the re-read found a different state. The same wrong password
            // against the same state would fail again.
            if (reread is { } changed && changed != state)
            {
                state = changed;
                opened = UnlockState(state, keyState, fallbackSalt, fallbackVerifier, fallbackKdf, DbIdentity(db),
                    masterPassword, rememberOnThisComputer, () => db.SetMetaValue(MetaKdf, LegacyKdfSpec));
            }
        }
        // A local database unlocked through the settings' copy receives that copy, so the next
        // unlock reads it from the database.
        if (opened && !db.IsCloud && !state.Enabled
            && !string.IsNullOrWhiteSpace(settings.MasterSalt) && !string.IsNullOrWhiteSpace(settings.MasterVerifier))
        {
            SaveState(db, settings.MasterSalt, settings.MasterVerifier, settings.MasterKdf ?? LegacyKdfSpec);
        }
        string id = DbIdentity(db);
        if (opened)
        {
            ResetUnlockThrottle(id);
        }
        else
        {
            NoteUnlockFailure(id);
        }
        // Migration to the key hierarchy is attempted only for local SQLite vaults with nothing
        // queued offline. Cloud vaults keep their layout.
        if (opened && !string.IsNullOrWhiteSpace(state.SaltHex) && keyState.Version < KeyHierarchyVersion
            && MayMigrateAutomatically(db.IsBraromexCloud, db.IsCloud, db.VaultRekeyBlockedOffline, db.HasPendingOfflineWork))
        {
            byte[]? oldKey = CryptoService.GetMasterKeyCopy();
            byte[]? dataKey = null;
            string? stamp = null;
            try
            {
                if (oldKey != null)
                {
                    dataKey = MigrateToKeyHierarchy(db, oldKey, state.SaltHex!, state.Kdf, out stamp);
                    NoteKeyOwner(DbIdentity(db), stamp, CryptoService.InstallMasterKey(dataKey));
                }
            }
            catch
            {
                // The vault stays in its old format and opens as before; the next unlock tries again.
            }
            finally
            {
                // On success the old key is zeroed later, after the outbox reseal. On failure it
                // is zeroed here and the legacy key stays installed.
                if (oldKey != null && dataKey == null)
                {
                    CryptographicOperations.ZeroMemory(oldKey);
                }
            }
            if (oldKey != null && dataKey != null)
            {
                try
                {
                    // The reseal runs after the migration commit, so queued items are moved to the
                    // data key only once it is the vault's key.
                    db.ResealOutboxSecrets(oldKey, dataKey);
                }
                catch (Exception ex)
                {
                    AppLog.Write("vault", "outbox reseal after migration failed: " + ex.Message);
                }
                AppSettings current = SettingsService.Load();
                // The remembered copy held the old derived key, which no longer opens the migrated
                // vault. It is rewritten with the data key if it was kept for this database.
                if (rememberOnThisComputer || IsRememberedFor(current, DbIdentity(db)))
                {
                    try
                    {
                        RememberVaultKey(current, dataKey, DbIdentity(db), stamp);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Write("vault", "remembering the key after migration failed: " + ex.Message);
                    }
                }
                CryptographicOperations.ZeroMemory(oldKey);
            }
        }
        if (opened)
        {
            // Both follow-ups run on background paths. The local move is a no-op for a cloud
            // database and the seal is a no-op for a local one.
            MoveOwnSecretsAfterUnlock(db);
            ScheduleCloudSeal(db);
        }
        return opened;
    }

    /// <summary>Copies the master-password state an older build kept in the settings into a local database that has none.
    /// A failed copy is passed on, since the caller clears the settings' copy after this.</summary>
    public static void MigrateLegacyMetadataToDatabase(DatabaseService db)
    {
        if (db.IsCloud)
        {
            return;
        }
        AppSettings settings = SettingsService.Load();
        if (string.IsNullOrWhiteSpace(settings.MasterSalt) || string.IsNullOrWhiteSpace(settings.MasterVerifier))
        {
            return;
        }
        if (LoadState(db).Enabled)
        {
            return;
        }
        SaveState(db, settings.MasterSalt, settings.MasterVerifier, settings.MasterKdf ?? LegacyKdfSpec);
    }

    /// <summary>
    /// Writes a copy of a local database whose secrets open under <paramref name="masterPassword"/>
    /// on any computer, and checks that the copy opens before returning.
    /// </summary>
    public static void ExportPortableCopy(DatabaseService sourceDb, string destinationPath, string masterPassword,
        bool rememberOnThisComputer)
    {
        if (sourceDb.IsCloud)
        {
            throw new InvalidOperationException("Portable database export is available only for local SQLite files.");
        }
        if (string.IsNullOrWhiteSpace(masterPassword))
        {
            throw new ArgumentException("Master password is required.", nameof(masterPassword));
        }
        string destination = Path.GetFullPath(destinationPath);
        // Exporting onto the source file would overwrite the database being read.
        if (SamePath(sourceDb.DatabasePath, destination))
        {
            throw new InvalidOperationException("Choose a different file name for the exported database.");
        }
        var plainSecrets = new List<(DatabaseService.StoredSecret Secret, string Plain)>();
        int lostAiKeys = 0;
        foreach (DatabaseService.StoredSecret stored in sourceDb.GetAllSecrets())
        {
            if (!CryptoService.TryUnprotect(stored.Blob, stored.Ref, out string? plain))
            {
                // Unreadable AI keys are copied as they are and counted, so the check on the copy
                // can expect them. Any other unreadable secret stops the export before a file is
                // written.
                if (LeaveLostAiKey(stored))
                {
                    lostAiKeys++;
                }
                else
                {
                    throw new InvalidOperationException(
                        "One or more stored passwords cannot be decrypted on this computer. Re-enter them before exporting.");
                }
            }
            else
            {
                plainSecrets.Add((stored, plain!));
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The copy is made first. Its secrets are then rewritten in place under a fresh data key,
        // so the source is never modified.
        sourceDb.BackupDatabaseTo(destination);
        byte[]? wrappingKey = null;
        byte[]? dataKey = null;
        try
        {
            var exportedDb = new DatabaseService(destination);
            byte[] salt = RandomNumberGenerator.GetBytes(CloudWrapTagBytes);
            string saltHex = Convert.ToHexString(salt);
            wrappingKey = CryptoService.DeriveKey(masterPassword, salt, CryptoService.DefaultKdfIterations);
            byte[] sealingKey = RandomNumberGenerator.GetBytes(DataKeyBytes);
            dataKey = sealingKey;
            string wrap = WrapDataKey(wrappingKey, sealingKey, SecretRef.VaultWrap(PassphraseMethod, saltHex));
            string verifier = CryptoService.ProtectWith(sealingKey, VerifierToken, SecretRef.Verifier(saltHex));
            exportedDb.RunInTransaction(() =>
            {
                foreach ((DatabaseService.StoredSecret secret, string plain) in plainSecrets)
                {
                    // Each secret is re-sealed under the copy's data key with its original Ref.
                    // Lost AI keys keep their old blob from the backup.
                    exportedDb.SetSecret(secret.Slot, secret.Id, CryptoService.ProtectWith(sealingKey, plain, secret.Ref));
                }
                SaveState(exportedDb, saltHex, verifier, WriteKdfSpec());
                SaveKeyState(exportedDb, KeyHierarchyVersion, wrap);
                // A recovery key belongs to the source database, not to the copy.
                exportedDb.SetMetaValue(MetaWrapRecovery, null);
                exportedDb.SetMetaValue(MetaRecoveryCheck, null);
                exportedDb.SetMetaValue(MetaRecoveryAt, null);
            });
            // The WAL is folded into the main file, so the copy is complete as one file before it
            // is re-opened for the check.
            exportedDb.CheckpointAndReleaseWal();
            // The check re-opens the file from disk with the password. A copy that does not open
            // raises an error even though it stays on disk.
            AssertExportOpens(destination, masterPassword, plainSecrets.Count, lostAiKeys);
            if (rememberOnThisComputer)
            {
                // The key is remembered only after the copy proved it opens, and under the copy's
                // path.
                TryRememberVaultKey(sealingKey, DbIdentity(exportedDb), RememberedVaultKeyStamp.Of(saltHex, verifier),
                    "after the export");
            }
        }
        finally
        {
            if (wrappingKey != null)
            {
                CryptographicOperations.ZeroMemory(wrappingKey);
            }
            if (dataKey != null)
            {
                CryptographicOperations.ZeroMemory(dataKey);
            }
        }
    }

    private static void AssertExportOpens(string destination, string masterPassword, int expectedSecrets,
        int expectedLostAiKeys)
    {
        const string notOpening =
            "The exported database could not be opened with the password you set. The file was left in place, but do not rely on it: export again.";
        var exported = new DatabaseService(destination);
        try
        {
            var state = LoadState(exported);
            byte[] key = OpenVaultKey(masterPassword, state.SaltHex ?? "", state.Verifier, state.Kdf, LoadKeyState(exported))
                ?? throw new InvalidOperationException(notOpening);
            try
            {
                var secrets = exported.GetAllSecrets();
                // The secret count must equal the readable ones plus the lost AI keys carried
                // over. A row missing from the copy fails the check.
                if (secrets.Count != expectedSecrets + expectedLostAiKeys)
                {
                    throw new InvalidOperationException(notOpening);
                }
                int lost = 0;
                foreach (DatabaseService.StoredSecret secret in secrets)
                {
                    if (!CryptoService.TryUnprotectWith(key, secret.Blob, secret.Ref, out string? plain) || plain == null)
                    {
                        // At most the expected number of AI keys may fail. A further failure, or a
                        // failing non-AI secret, means the copy is not trusted.
                        if (secret.IsAiKey && ++lost <= expectedLostAiKeys)
                        {
                            continue;
                        }
                        throw new InvalidOperationException(notOpening);
                    }
                }
                if (lost != expectedLostAiKeys)
                {
                    throw new InvalidOperationException(notOpening);
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }
        finally
        {
            try
            {
                exported.CheckpointAndReleaseWal();
            }
            catch
            {
                // The check's answer stands.
            }
        }
    }

    /// <summary>
    /// Opens the vault described by the database's state — or the settings' copy when the
    /// database has none — installs its key and names the database it belongs to.
    /// </summary>
    private static bool UnlockState(
        (bool Enabled, string? SaltHex, string? Verifier, string? Kdf) dbState, (int Version, string? Wrap) keyState,
        string? fallbackSalt, string? fallbackVerifier, string? fallbackKdf, string dbId, string masterPassword,
        bool rememberOnThisComputer, Action? repairKdfSpec = null)
    {
        // The database's own state wins whenever it has a salt. The settings' copy is used only
        // for a database that has none.
        bool fromDatabase = !string.IsNullOrWhiteSpace(dbState.SaltHex);
        string? salt = fromDatabase ? dbState.SaltHex : fallbackSalt;
        string? verifier = fromDatabase ? dbState.Verifier : fallbackVerifier;
        string? kdf = fromDatabase ? dbState.Kdf : fallbackKdf;
        if (string.IsNullOrWhiteSpace(salt) || string.IsNullOrWhiteSpace(verifier))
        {
            return false;
        }
        byte[]? key = OpenVaultKey(masterPassword, salt, verifier, kdf, keyState, out bool legacyIterations);
        if (key == null)
        {
            return false;
        }
        // The key is stamped with its database and fingerprint at the epoch it was installed, so
        // later checks can tell it apart from a key installed afterwards.
        NoteKeyOwner(dbId, RememberedVaultKeyStamp.Of(salt, verifier), CryptoService.InstallMasterKey(key));
        if (legacyIterations && fromDatabase)
        {
            try
            {
                repairKdfSpec?.Invoke();
            }
            catch (Exception ex)
            {
                AppLog.Write("vault", "the KDF spec could not be repaired (the vault still opens, at two derivations): " + ex.Message);
            }
        }
        if (rememberOnThisComputer)
        {
            TryRememberVaultKey(key, dbId, RememberedVaultKeyStamp.Of(salt, verifier), "at the unlock");
        }
        return true;
    }

    private static byte[]? OpenVaultKey(string masterPassword, string saltHex, string? verifier, string? kdf,
        (int Version, string? Wrap) keyState)
    {
        return OpenVaultKey(masterPassword, saltHex, verifier, kdf, keyState, out _);
    }

    /// <summary>
    /// The vault's key for <paramref name="masterPassword"/>, tried in each typed form, or null.
    /// A wrap the spec's iterations do not open is tried once more at the legacy count.
    /// </summary>
    private static byte[]? OpenVaultKey(string masterPassword, string saltHex, string? verifier, string? kdf,
        (int Version, string? Wrap) keyState, out bool openedWithLegacyIterations)
    {
        openedWithLegacyIterations = false;
        // A newer or damaged layout throws instead of answering "wrong password", so the user is
        // not sent to retry a correct one.
        if (keyState.Version > KeyHierarchyVersion)
        {
            throw new InvalidOperationException(
                "This database was created by a newer version of FenneNex. Update the app and try again.");
        }
        if (keyState.Version == DamagedVaultVersion)
        {
            throw new VaultMetadataDamagedException(MetaVersion);
        }
        if (!TryParseHex(saltHex, out byte[] salt))
        {
            return null;
        }
        int iterations = IterationsFor(kdf);
        foreach (string form in PasswordForms(masterPassword))
        {
            byte[] derived = CryptoService.DeriveKey(form, salt, iterations);
            // The key-hierarchy layout opens the wrap with the derived key and returns the data
            // key. The legacy layout uses the derived key itself, proven by the verifier.
            if (keyState.Version >= KeyHierarchyVersion)
            {
                if (TryUnwrapDataKey(derived, keyState.Wrap, SecretRef.VaultWrap(PassphraseMethod, saltHex), out byte[]? dataKey)
                    && dataKey != null)
                {
                    CryptographicOperations.ZeroMemory(derived);
                    return dataKey;
                }
            }
            else if (VerifierMatches(derived, verifier, saltHex))
            {
                return derived;
            }
            CryptographicOperations.ZeroMemory(derived);
        }
        // A second pass at 210000 iterations covers a vault whose spec was raised while its wrap
        // was still written at the legacy count. This costs up to three more derivations, one per
        // password form.
        if (keyState.Version >= KeyHierarchyVersion && iterations != CryptoService.LegacyKdfIterations)
        {
            foreach (string form in PasswordForms(masterPassword))
            {
                byte[] derived = CryptoService.DeriveKey(form, salt, CryptoService.LegacyKdfIterations);
                if (TryUnwrapDataKey(derived, keyState.Wrap, SecretRef.VaultWrap(PassphraseMethod, saltHex), out byte[]? dataKey)
                    && dataKey != null)
                {
                    CryptographicOperations.ZeroMemory(derived);
                    openedWithLegacyIterations = true;
                    return dataKey;
                }
                CryptographicOperations.ZeroMemory(derived);
            }
        }
        return null;
    }

    private static bool IsRememberedFor(AppSettings settings, string dbId)
    {
        if (string.IsNullOrWhiteSpace(settings.RememberedVaultKey))
        {
            return false;
        }
        // A key remembered without a database name is taken to belong to the database path in the
        // settings.
        if (!string.IsNullOrEmpty(settings.RememberedVaultKeyDb))
        {
            return SamePath(settings.RememberedVaultKeyDb, dbId);
        }
        // A remembered key with no name and no settings path belongs to no database.
        return !string.IsNullOrWhiteSpace(settings.DatabasePath) && SamePath(settings.DatabasePath, dbId);
    }

    internal static bool MayMigrateAutomatically(bool isBraromexCloud, bool isCloud, bool rekeyBlockedOffline,
        bool hasPendingOfflineWork)
    {
        return !isBraromexCloud && !isCloud && !rekeyBlockedOffline && !hasPendingOfflineWork;
    }

    /// <summary>An AI key the current key cannot open is left as it is; any other secret is not.</summary>
    private static bool LeaveLostAiKey(DatabaseService.StoredSecret secret)
    {
        if (!secret.IsAiKey)
        {
            return false;
        }
        AppLog.Write("vault", $"an AI key (#{secret.Id}) could not be opened under the current key and is left as it is");
        return true;
    }

    /// <summary>
    /// Moves a legacy vault to the key hierarchy: a fresh data key, wrapped under the password's
    /// key, re-encrypts every secret in one transaction.
    /// </summary>
    private static byte[] MigrateToKeyHierarchy(DatabaseService db, byte[] wrappingKey, string saltHex, string? kdf,
        out string stamp)
    {
        byte[] dataKey = RandomNumberGenerator.GetBytes(DataKeyBytes);
        string wrap = WrapDataKey(wrappingKey, dataKey, SecretRef.VaultWrap(PassphraseMethod, saltHex));
        string verifier = CryptoService.ProtectWith(dataKey, VerifierToken, SecretRef.Verifier(saltHex));
        db.RunInTransaction(() =>
        {
            foreach (DatabaseService.StoredSecret stored in db.GetAllSecrets())
            {
                if (!CryptoService.TryUnprotect(stored.Blob, stored.Ref, out string? plain))
                {
                    if (!LeaveLostAiKey(stored))
                    {
                        throw new InvalidOperationException(
                            $"A stored secret ({stored.Slot} #{stored.Id}) could not be decrypted, so the database " +
                            "cannot be moved to the new key format. Nothing was changed.");
                    }
                }
                else
                {
                    db.SetSecret(stored.Slot, stored.Id, CryptoService.ProtectWith(dataKey, plain!, stored.Ref));
                }
            }
            SaveState(db, saltHex, verifier, kdf ?? LegacyKdfSpec);
            SaveKeyState(db, KeyHierarchyVersion, wrap);
        });
        stamp = RememberedVaultKeyStamp.Of(saltHex, verifier);
        return dataKey;
    }

    private static bool TryParseHex(string? hex, out byte[] value)
    {
        value = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(hex))
        {
            return false;
        }
        try
        {
            value = Convert.FromHexString(hex);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Unlocks with the key remembered on this computer, when it still opens this database's
    /// vault and its fingerprint matches the current master password; a key that does not is
    /// forgotten.
    /// </summary>
    public static bool TryUnlockWithRememberedKey()
    {
        AppSettings settings = SettingsService.Load();
        if (string.IsNullOrWhiteSpace(settings.RememberedVaultKey))
        {
            return false;
        }
        DatabaseService? db = null;
        try
        {
            db = new DatabaseService(settings);
        }
        catch
        {
            // Without a database only the settings' copy of the vault can be opened.
        }
        // A key remembered for another database is dropped, not tried against this one.
        if (db != null && !string.IsNullOrEmpty(settings.RememberedVaultKeyDb)
            && !SamePath(settings.RememberedVaultKeyDb, DbIdentity(db)))
        {
            ForgetUnusableRememberedKey(settings);
            return false;
        }
        var state = db == null ? default : LoadState(db);
        string? salt = state.SaltHex ?? (db?.IsCloud == true ? null : settings.MasterSalt);
        string? verifier = state.Verifier ?? (db?.IsCloud == true ? null : settings.MasterVerifier);
        if (string.IsNullOrWhiteSpace(salt) || string.IsNullOrWhiteSpace(verifier))
        {
            return false;
        }
        var keyState = db == null ? default : LoadKeyState(db);
        // Damaged or newer layouts are refused and the remembered key is kept, so it can work
        // again once the layout is whole.
        if (keyState.Version == DamagedVaultVersion || keyState.Version > KeyHierarchyVersion)
        {
            AppLog.Write("vault", keyState.Version == DamagedVaultVersion
                ? "the vault's version marker cannot be read: the remembered key opens nothing until it is whole again"
                : "the vault was made by a newer version: the remembered key opens nothing here");
            return false;
        }
        if (!CryptoService.TryUnprotectVaultKey(settings.RememberedVaultKey, out string? remembered)
            || string.IsNullOrWhiteSpace(remembered))
        {
            ForgetUnusableRememberedKey(settings);
            return false;
        }
        try
        {
            if (!RememberedVaultKeyStamp.TryParse(remembered, out byte[]? key, out string? stamp))
            {
                throw new FormatException("the remembered key is not base64");
            }
            if (VerifierMatches(key!, verifier, salt))
            {
                // The key opens the vault, but the fingerprint says the password changed. It is
                // dropped, and the retired flag lets the UI ask for the new password.
                if (stamp != null && !RememberedVaultKeyStamp.Matches(stamp, salt, verifier))
                {
                    // Without a database there is nowhere to record the retirement, so only the
                    // refusal is returned.
                    if (db == null)
                    {
                        return false;
                    }
                    AppLog.Write("vault", "the master password of this database was changed since its key was remembered on this computer: the remembered key is forgotten and the master password is asked");
                    ForgetUnusableRememberedKey(settings);
                    NoteRememberedKeyRetired(DbIdentity(db));
                    return false;
                }
                // An unfingerprinted key on the key-hierarchy layout cannot be told apart from one
                // remembered before a password change, so the password is asked once.
                if (stamp == null && db != null && keyState.Version >= KeyHierarchyVersion)
                {
                    AppLog.Write("vault", "the key remembered on this computer predates its fingerprint and this vault cannot tell it from a changed one: it is forgotten and the master password is asked once");
                    ForgetUnusableRememberedKey(settings);
                    return false;
                }
                if (db != null && !db.IsCloud && !state.Enabled)
                {
                    string? kdf = !string.IsNullOrWhiteSpace(state.SaltHex) ? state.Kdf : settings.MasterKdf;
                    SaveState(db, salt, verifier, kdf ?? LegacyKdfSpec);
                }
                NoteKeyOwner(DbIdentity(db), RememberedVaultKeyStamp.Of(salt, verifier), CryptoService.InstallMasterKey(key!));
                // An unnamed remembered key is named for this database on first use, so later
                // starts do not rely on the settings path.
                if (string.IsNullOrEmpty(settings.RememberedVaultKeyDb))
                {
                    string named = DbIdentity(db);
                    if (!string.IsNullOrWhiteSpace(named))
                    {
                        try
                        {
                            SettingsService.Update(s => s.RememberedVaultKeyDb = named);
                        }
                        catch (Exception ex)
                        {
                            AppLog.Write("vault", "naming the remembered key failed: " + ex.Message);
                        }
                    }
                }
                // A key that opened without a fingerprint is saved again with one, so the next
                // start can detect a password change.
                if (stamp == null && db != null)
                {
                    string target = string.IsNullOrEmpty(settings.RememberedVaultKeyDb)
                        ? DbIdentity(db)
                        : settings.RememberedVaultKeyDb;
                    if (!string.IsNullOrWhiteSpace(target))
                    {
                        TryRememberVaultKey(key!, target, RememberedVaultKeyStamp.Of(salt, verifier), "with its fingerprint");
                    }
                }
                MoveOwnSecretsAfterUnlock(db);
                ScheduleCloudSeal(db);
                return true;
            }
            // The key did not open this vault, so it is marked retired and then dropped below.
            if (db != null)
            {
                NoteRememberedKeyRetired(DbIdentity(db));
            }
        }
        catch
        {
            // An unreadable remembered key is treated like one that does not open the vault.
        }
        if (db != null)
        {
            ForgetUnusableRememberedKey(settings);
        }
        return false;
    }

    public static void Lock()
    {
        CryptoService.SetMasterKey(null);
    }

    /// <summary>Names the database the installed key (of <paramref name="epoch"/>) belongs to, with its fingerprint.</summary>
    private static void NoteKeyOwner(string dbId, string? stamp, long epoch)
    {
        lock (_keyOwnerLock)
        {
            // An empty identity records no owner, so an unnamed key is never treated as belonging
            // to a database.
            _keyOwner = string.IsNullOrEmpty(dbId) ? null : (dbId, epoch, stamp);
            // Unlocking a database clears its relock and retired flags, so the UI stops asking for
            // the new password.
            if (_keyOwner.HasValue && string.Equals(_relockedDb, dbId, StringComparison.Ordinal))
            {
                _relockedDb = null;
            }
            if (_keyOwner.HasValue && string.Equals(_rememberedKeyRetiredDb, dbId, StringComparison.Ordinal))
            {
                _rememberedKeyRetiredDb = null;
            }
        }
        // Sync flushes held back for a locked vault resume once its key is installed.
        SyncEngine.ResumeFlushesHeldForTheVault(dbId);
    }

    public static bool RememberedKeyRetiredFor(DatabaseService? db)
    {
        return db != null && RememberedKeyRetiredFor(DbIdentity(db));
    }

    public static bool RememberedKeyRetiredFor(string? identity)
    {
        lock (_keyOwnerLock)
        {
            return !string.IsNullOrEmpty(identity)
                && string.Equals(_rememberedKeyRetiredDb, identity, StringComparison.Ordinal);
        }
    }

    public static bool AnyRememberedKeyRetired
    {
        get
        {
            lock (_keyOwnerLock)
            {
                return _rememberedKeyRetiredDb != null;
            }
        }
    }

    private static void NoteRememberedKeyRetired(string dbId)
    {
        lock (_keyOwnerLock)
        {
            _rememberedKeyRetiredDb = string.IsNullOrEmpty(dbId) ? null : dbId;
        }
    }

    /// <summary>The fingerprint of the database's current master password, or null when it cannot be read.</summary>
    private static string? StampOf(DatabaseService? db, AppSettings settings)
    {
        if (db == null)
        {
            return null;
        }
        try
        {
            var state = LoadState(db);
            string? salt = state.SaltHex ?? (db.IsCloud ? null : settings.MasterSalt);
            string? verifier = state.Verifier ?? (db.IsCloud ? null : settings.MasterVerifier);
            return string.IsNullOrWhiteSpace(salt) || string.IsNullOrWhiteSpace(verifier)
                ? null
                : RememberedVaultKeyStamp.Of(salt, verifier);
        }
        catch (Exception ex)
        {
            AppLog.Write("vault", "the fingerprint of the remembered key could not be read: " + ex.GetType().Name);
            return null;
        }
    }

    /// <summary>The cloud vault's state as the server has it now, or null for a local database or an unreadable answer.</summary>
    private static (bool Enabled, string? SaltHex, string? Verifier, string? Kdf)? ServerState(DatabaseService db)
    {
        if (!db.IsBraromexCloud)
        {
            return null;
        }
        try
        {
            BraromexCloudVault? vault = db.FetchVaultFromServer();
            if (vault == null)
            {
                return null;
            }
            return (vault.Enabled && !string.IsNullOrWhiteSpace(vault.Salt) && !string.IsNullOrWhiteSpace(vault.Verifier),
                vault.Salt, vault.Verifier, vault.Kdf);
        }
        catch (Exception ex)
        {
            AppLog.Write("vault", "the vault state could not be read from the server: " + ex.Message);
            return null;
        }
    }

    private static bool WasRelocked(string dbId)
    {
        lock (_keyOwnerLock)
        {
            return !string.IsNullOrEmpty(dbId) && string.Equals(_relockedDb, dbId, StringComparison.Ordinal);
        }
    }

    /// <summary>The database the installed key belongs to, or null when the key was not stamped for its epoch.</summary>
    internal static string? KeyOwnerDb
    {
        get
        {
            long epoch = CryptoService.KeyEpoch;
            lock (_keyOwnerLock)
            {
                return _keyOwner is { } owner && owner.Epoch == epoch ? owner.Db : null;
            }
        }
    }

    /// <summary>The fingerprint the installed key was stamped with, or null.</summary>
    internal static string? KeyOwnerStamp
    {
        get
        {
            long epoch = CryptoService.KeyEpoch;
            lock (_keyOwnerLock)
            {
                return _keyOwner is { } owner && owner.Epoch == epoch ? owner.Stamp : null;
            }
        }
    }

    internal static void NoteRestoredKey(string? dbId, string? stamp, long epoch)
    {
        NoteKeyOwner(dbId ?? "", stamp, epoch);
    }

    /// <summary>Raised with the database's identity when its vault was locked because another device changed its master password.</summary>
    public static event Action<string>? RelockedAfterRekeyElsewhere;

    /// <summary>
    /// Locks the vault when the key installed for this database no longer opens the state just
    /// read — its master password was changed on another device — and forgets its remembered key.
    /// </summary>
    internal static bool RelockIfRekeyedElsewhere(DatabaseService db, bool enabled, string? saltHex, string? verifier,
        long keyEpochAtRequest)
    {
        if (!enabled || string.IsNullOrWhiteSpace(saltHex) || string.IsNullOrWhiteSpace(verifier))
        {
            return false;
        }
        string id = DbIdentity(db);
        long ownerEpoch;
        string? ownerStamp;
        lock (_keyOwnerLock)
        {
            if (_keyOwner is not { } owner || !string.Equals(owner.Db, id, StringComparison.Ordinal))
            {
                return false;
            }
            // A key installed after the read began is judged by a later read.
            if (owner.Epoch > keyEpochAtRequest)
            {
                return false;
            }
            ownerEpoch = owner.Epoch;
            ownerStamp = owner.Stamp;
        }
        byte[]? key = CryptoService.GetMasterKeyCopy();
        if (key == null)
        {
            return false;
        }
        try
        {
            // The key was swapped between the owner read and the copy, so this verdict would apply
            // to the wrong key.
            if (CryptoService.KeyEpoch != ownerEpoch)
            {
                return false;
            }
            if (VerifierMatches(key, verifier, saltHex)
                && (ownerStamp == null || RememberedVaultKeyStamp.Matches(ownerStamp, saltHex, verifier)))
            {
                return false;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
        // The key is cleared only if it is still the one judged. A key installed meanwhile is left
        // alone.
        if (!CryptoService.ClearMasterKeyIfEpoch(ownerEpoch))
        {
            return false;
        }
        lock (_keyOwnerLock)
        {
            if (_keyOwner is { } current && current.Epoch == ownerEpoch)
            {
                _keyOwner = null;
            }
            // The relock is recorded so the next unlock re-reads the portal instead of the stale
            // cache.
            _relockedDb = id;
        }
        AppLog.Write("vault", "the master password of this database was changed on another device: the vault is locked until the new one is entered");
        try
        {
            db.InvalidateCloudCatalog();
        }
        catch (Exception ex)
        {
            AppLog.Write("vault", "dropping the catalogue after a relock failed: " + ex.Message);
        }
        try
        {
            AppSettings settings = SettingsService.Load();
            if (IsRememberedFor(settings, id))
            {
                ForgetRememberedVaultKey(settings);
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("vault", "forgetting the remembered key after a relock failed: " + ex.Message);
        }
        try
        {
            RelockedAfterRekeyElsewhere?.Invoke(id);
        }
        catch (Exception ex)
        {
            AppLog.Write("vault", "a relock handler failed: " + ex.Message);
        }
        return true;
    }

    private static void AssertVaultOpOnline(DatabaseService db)
    {
        if (db.VaultRekeyBlockedOffline)
        {
            throw new InvalidOperationException("Master-password changes are unavailable offline. Reconnect and try again.");
        }
    }

    internal static void AssertNothingWaitingToSync(DatabaseService db)
    {
        if (db.HasPendingOfflineWork || db.HasOpOnTheWire)
        {
            throw new InvalidOperationException(
                TerminalManager.Localization.LocalizationService.T(
                    "This can't be done while changes are waiting to be synchronized. Wait until they are sent, or resolve the conflicts, then try again."));
        }
    }

    public static string? ChangeMasterPassword(DatabaseService db, string currentPassword, string newPassword)
    {
        AssertVaultOpOnline(db);
        AssertNothingWaitingToSync(db);
        RequireStrongMasterPassword(newPassword);
        (bool enabled, string? saltHex, string? verifier, string? kdf) = LoadState(db);
        if (!enabled || string.IsNullOrWhiteSpace(saltHex) || string.IsNullOrWhiteSpace(verifier))
        {
            throw new InvalidOperationException("No master password is set for this database.");
        }
        var keyState = LoadKeyState(db);
        if (keyState.Version == DamagedVaultVersion)
        {
            throw new VaultMetadataDamagedException(MetaVersion);
        }
        // Local key-hierarchy vaults change only the password wrap; their secrets are not touched.
        // Cloud vaults and legacy local vaults fall through to a full re-encryption.
        if (keyState.Version >= KeyHierarchyVersion && !db.IsBraromexCloud)
        {
            RewrapMasterPassword(db, currentPassword, newPassword, (enabled, saltHex, verifier, kdf), keyState);
            return null;
        }
        if (db.IsBraromexCloud)
        {
            RequireCloudOwner(db);
        }
        if (!TryParseHex(saltHex, out byte[]? salt))
        {
            throw new InvalidOperationException("The vault metadata for this database is corrupt (bad salt).");
        }

        // A normalised form that opens the verifier is used. If none does, the typed form is
        // derived so that the check below can reject it.
        byte[] oldKey = CurrentPasswordKey(currentPassword, salt!, IterationsFor(kdf), verifier, saltHex);
        byte[]? newKey = null;
        try
        {
            if (!VerifierMatches(oldKey, verifier, saltHex))
            {
                throw new InvalidOperationException(WrongCurrentMasterPasswordText);
            }

            if (db.IsBraromexCloud)
            {
                // A cloud vault's salt and verifier live on the portal.
                return RekeyCloudWith(db, oldKey, newPassword);
            }

            byte[] newSalt = RandomNumberGenerator.GetBytes(CloudWrapTagBytes);
            newKey = CryptoService.DeriveKey(newPassword, newSalt, CryptoService.DefaultKdfIterations);
            string saltHex2 = Convert.ToHexString(newSalt);
            string verifier2 = CryptoService.ProtectWith(newKey, VerifierToken, SecretRef.Verifier(saltHex2));
            string kdf2 = WriteKdfSpec();

            // Every secret is re-encrypted and the new state saved in one serializable transaction.
            db.RunInSerializableTransaction(() =>
            {
                foreach (DatabaseService.StoredSecret stored in db.GetAllSecrets())
                {
                    if (!CryptoService.TryUnprotectWith(oldKey, stored.Blob, stored.Ref, out string? plain))
                    {
                        if (!LeaveLostAiKey(stored))
                        {
                            throw new InvalidOperationException(
                                TerminalManager.Localization.LocalizationService.T(
                                    "One or more stored passwords could not be decrypted."));
                        }
                        // An unreadable AI key keeps its old blob. It stays unreadable under the
                        // new key, as it was under the old one.
                        continue;
                    }
                    db.SetSecret(stored.Slot, stored.Id, CryptoService.ProtectWith(newKey, plain!, stored.Ref));
                }

                SaveState(db, saltHex2, verifier2, kdf2);
            });

            // Only once the commit has settled: a failed write must leave every pending item
            // under the key it was sealed with.
            db.ResealOutboxSecrets(oldKey, newKey);

            // The remembered value is built before the key is installed, because installing takes
            // ownership of newKey.
            string? rememberedAgain = CryptoService.ProtectVaultKey(
                RememberedVaultKeyStamp.Compose(newKey, RememberedVaultKeyStamp.Of(saltHex2, verifier2)));
            NoteKeyOwner(DbIdentity(db), RememberedVaultKeyStamp.Of(saltHex2, verifier2),
                CryptoService.InstallMasterKey(newKey));
            newKey = null; // ownership moved to the installed master key
            SettingsService.Update(settings =>
            {
                if (!db.IsCloud)
                {
                    settings.MasterPasswordEnabled = true;
                    settings.MasterSalt = saltHex2;
                    settings.MasterVerifier = verifier2;
                    settings.MasterKdf = kdf2;
                }
                // A remembered key for another database is cleared as well; only this database's
                // is replaced.
                settings.RememberedVaultKey = IsRememberedFor(settings, DbIdentity(db)) ? rememberedAgain : null;
            });
            return null;
        }
        catch
        {
            if (newKey != null)
            {
                CryptographicOperations.ZeroMemory(newKey);
            }
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(oldKey);
        }
    }

    private static void RememberVaultKey(AppSettings settings, byte[] key, string dbId, string? stamp)
    {
        string protectedKey = CryptoService.ProtectVaultKey(RememberedVaultKeyStamp.Compose(key, stamp));
        SettingsService.Update(s =>
        {
            s.RememberedVaultKey = protectedKey;
            s.RememberedVaultKeyDb = dbId;
        });
    }

    /// <summary>
    /// Best effort: a failed remember is logged and reported to the caller rather than raised —
    /// the callers run after their main job has landed. The key stays installed for the session.
    /// </summary>
    private static bool TryRememberVaultKey(byte[] key, string dbId, string? stamp, string when)
    {
        try
        {
            RememberVaultKey(SettingsService.Load(), key, dbId, stamp);
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Write("vault", "remembering the key on this computer " + when + " failed: " + ex.Message);
            return false;
        }
    }

    private static void ForgetUnusableRememberedKey(AppSettings settings)
    {
        SettingsWriteFailures.TryQuiet(() => ForgetRememberedVaultKey(settings), "dropping the unusable remembered key");
    }

    private static void ForgetRememberedVaultKey(AppSettings settings)
    {
        SettingsService.Update(s =>
        {
            s.RememberedVaultKey = null;
            s.RememberedVaultKeyDb = null;
        });
    }

    private static (bool Enabled, string? SaltHex, string? Verifier, string? Kdf) LoadState(DatabaseService db)
    {
        long readEpoch = CryptoService.KeyEpoch;
        var meta = db.GetMetaValues(MetaEnabled, MetaSalt, MetaVerifier, MetaKdf);
        bool enabled = meta.GetValueOrDefault(MetaEnabled) == "1";
        string? salt = meta.GetValueOrDefault(MetaSalt);
        string? verifier = meta.GetValueOrDefault(MetaVerifier);
        string? kdf = meta.GetValueOrDefault(MetaKdf);
        // A local vault whose state no longer matches the installed key was re-keyed elsewhere.
        if (!db.IsBraromexCloud && enabled)
        {
            // Reading local state doubles as a relock check. A local file re-keyed by another
            // process locks the installed key here.
            RelockIfRekeyedElsewhere(db, enabled, salt, verifier, readEpoch);
        }
        // Enabled is reported only with both salt and verifier present. A half-written state
        // counts as disabled, but its raw values are still returned.
        return (enabled && !string.IsNullOrWhiteSpace(salt) && !string.IsNullOrWhiteSpace(verifier), salt, verifier, kdf);
    }

    private static void SaveState(DatabaseService db, string saltHex, string verifier, string kdf)
    {
        db.SetMetaValue(MetaEnabled, "1");
        db.SetMetaValue(MetaSalt, saltHex);
        db.SetMetaValue(MetaVerifier, verifier);
        db.SetMetaValue(MetaKdf, kdf);
    }

    private static byte[] CurrentPasswordKey(string password, byte[] salt, int iterations, string? verifier, string saltHex)
    {
        // A normalised form the verifier accepts wins; otherwise the password as typed.
        var candidates = PasswordForms(password);
        // The normalised forms come first (index 1 onward) and the typed form is the fallback.
        // This mirrors the verifier check that follows at the call site.
        for (int i = 1; i < candidates.Count; i++)
        {
            byte[] candidate = CryptoService.DeriveKey(candidates[i], salt, iterations);
            if (VerifierMatches(candidate, verifier, saltHex))
            {
                return candidate;
            }
            CryptographicOperations.ZeroMemory(candidate);
        }
        return CryptoService.DeriveKey(candidates[0], salt, iterations);
    }

    private static bool SamePath(string? left, string? right)
    {
        try
        {
            return string.Equals(
                Path.GetFullPath(left!).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(right!).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // An invalid path falls back to a case-insensitive string comparison instead of
            // throwing.
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static string? Enable(string masterPassword, DatabaseService db)
    {
        return Enable(masterPassword, db, out _);
    }

    public static string? Enable(string masterPassword, DatabaseService db, out LocalMoveReport? moved)
    {
        moved = null;
        AssertVaultOpOnline(db);
        if (IsEnabledFor(db))
        {
            throw new InvalidOperationException(
                TerminalManager.Localization.LocalizationService.T(
                    "This database already has a master password. To change it, use Change master password."));
        }
        RequireStrongMasterPassword(masterPassword);

        if (db.IsBraromexCloud)
        {
            // A cloud vault is the portal's: its salt, verifier and recovery wrap are saved there.
            return EnableCloud(masterPassword, db);
        }
        // Local enable re-seals stored secrets, so queued offline changes must have been sent
        // first. Cloud enable runs its own checks.
        AssertNothingWaitingToSync(db);

        byte[] salt2 = RandomNumberGenerator.GetBytes(CloudWrapTagBytes);
        byte[] key = CryptoService.DeriveKey(masterPassword, salt2, CryptoService.DefaultKdfIterations);
        string saltHex = Convert.ToHexString(salt2);
        byte[] dataKey = RandomNumberGenerator.GetBytes(DataKeyBytes);
        string wrap = WrapDataKey(key, dataKey, SecretRef.VaultWrap(PassphraseMethod, saltHex));
        // The verifier is the data key's open-the-vault test; the wrap is what the password opens.
        string verifier = CryptoService.ProtectWith(dataKey, VerifierToken, SecretRef.Verifier(saltHex));
        string kdf = WriteKdfSpec();
        var recovery = NewRecoveryWrap(dataKey);
        LocalMoveCarried carried;
        try
        {
            carried = LocalSecretMove.Carry(db, dataKey, SecretMigration.ThisMachine,
                () =>
                {
                    SaveState(db, saltHex, verifier, kdf);
                    SaveKeyState(db, KeyHierarchyVersion, wrap);
                    // The state, wrap and recovery are saved inside the move's transaction
                    // callback, so the vault is enabled only if the secrets move with it.
                    SaveRecoveryWrap(db, recovery);
                },
                LocalMoveFaultsForTests, null, null);
        }
        catch (Exception failure)
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(dataKey);
            // Serialization conflicts are reported as a retryable conflict. Any other failure is
            // rethrown as it is.
            if (LocalSecretMove.IsSerializationConflict(failure) && failure is not SecretMoveConflictException)
            {
                throw new SecretMoveConflictException(
                    TerminalManager.Localization.LocalizationService.T(
                        "Another client was changing this data at the same moment. Try again."), failure);
            }
            throw;
        }
        moved = PublishLocalMove(LocalSecretMove.Finish(db, DbIdentity(db), dataKey, carried, LocalMoveFaultsForTests));
        CryptographicOperations.ZeroMemory(key);
        // The key is installed after Finish, so the published report's epoch is fixed up next with
        // the epoch of this key.
        long epoch = CryptoService.InstallMasterKey(dataKey);
        NoteKeyOwner(DbIdentity(db), RememberedVaultKeyStamp.Of(saltHex, verifier), epoch);
        // The report is stamped with the epoch of the key it was made under.
        StampLocalMoveEpoch(moved, epoch);
        SettingsService.Update(settings =>
        {
            if (!db.IsCloud)
            {
                settings.MasterPasswordEnabled = true;
                settings.MasterSalt = saltHex;
                settings.MasterVerifier = verifier;
                settings.MasterKdf = kdf;
            }
            // The saved password and any remembered key from before the vault are dropped.
            settings.SavedPassword = null;
            settings.RememberedVaultKey = null;
        });
        return recovery.Key;
    }

    /// <summary>
    /// <see cref="Enable(string, DatabaseService)"/>'s branch for a cloud vault: the portal holds
    /// the salt, the verifier and the recovery wrap, and every own secret leaves the machine sealed
    /// under the key that opens them.
    /// </summary>
    private static string? EnableCloud(string masterPassword, DatabaseService db)
    {
        CloudSecretCells cells = db.GetCloudSecretCells();
        MigrationPlan plan = CloudSecretSeal.Plan(cells, SecretMigration.ThisMachine, vaultOn: false);
        byte[] salt2 = RandomNumberGenerator.GetBytes(CloudWrapTagBytes);
        byte[] key = CryptoService.DeriveKey(masterPassword, salt2, CryptoService.DefaultKdfIterations);
        string saltHex = Convert.ToHexString(salt2);
        List<SecretWrite> inClear;
        List<SecretWrite> own;
        string? backup;
        string verifier;
        (string Key, string Wrap) recovery;
        try
        {
            verifier = CryptoService.ProtectWith(key, VerifierToken, SecretRef.Verifier(saltHex));
            recovery = NewCloudRecoveryWrap(key, saltHex);
            // Execute seals every planned cell under the new key before the portal is asked. A
            // failure up to and including EnableCloudVault zeroes the key and changes nothing
            // locally.
            var split = SplitCloudEnable(plan, SecretMigration.Execute(plan, key));
            inClear = split.InClear;
            own = split.Own;
            // A backup that cannot be written stops the move before the portal is asked.
            backup = BackUpBeforeCloudEnable(db, inClear, own);
            db.EnableCloudVault(saltHex, WriteKdfSpec(), verifier,
                inClear.Select(w => (w.Slot, w.RowId, w.NewBlob)), recovery.Wrap);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(key);
            throw;
        }
        NoteKeyOwner(DbIdentity(db), RememberedVaultKeyStamp.Of(saltHex, verifier), CryptoService.InstallMasterKey(key));
        // The 3-second enabled cache would still say "disabled", so it is cleared.
        _cloudEnabledCache = null;
        // The own values are sealed after the enable, under the key just installed. The clear
        // values have already gone with the enable request.
        SealOwnAfterCloudEnable(db, saltHex, cells, plan, inClear, own, backup);
        SettingsService.Update(s =>
        {
            s.SavedPassword = null;
            s.RememberedVaultKey = null;
            s.RememberedVaultKeyDb = null;
        });
        // Only once the portal has kept this wrap: a recovery key that opens nothing is not shown.
        return CloudRecoveryKept(db, recovery.Wrap) ? recovery.Key : null;
    }

    public static bool VerifyMasterPassword(DatabaseService db, string password)
    {
        (bool enabled, string? saltHex, string? verifier, string? kdf) = LoadState(db);
        if (!enabled || string.IsNullOrWhiteSpace(saltHex) || string.IsNullOrWhiteSpace(verifier))
        {
            return false;
        }
        var keyState = LoadKeyState(db);
        byte[]? key = OpenVaultKey(password, saltHex, verifier, kdf, keyState);
        if (key == null)
        {
            return false;
        }
        CryptographicOperations.ZeroMemory(key);
        return true;
    }

    /// <summary>Opens the data key with the current password and wraps it under the new one.</summary>
    private static void RewrapMasterPassword(
        DatabaseService db, string currentPassword, string newPassword,
        (bool Enabled, string? SaltHex, string? Verifier, string? Kdf) state,
        (int Version, string? Wrap) keyState)
    {
        byte[] dataKey = OpenVaultKey(currentPassword, state.SaltHex!, state.Verifier, state.Kdf, keyState)
            ?? throw new InvalidOperationException(WrongCurrentMasterPasswordText);
        try
        {
            RewrapWithDataKey(db, dataKey, newPassword, false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dataKey);
        }
    }

    /// <summary>
    /// Wraps the data key under a new password with a fresh salt; the secrets stay as they are.
    /// A recovery that proved its wrap also refreshes the recovery check.
    /// </summary>
    private static void RewrapWithDataKey(DatabaseService db, byte[] dataKey, string newPassword,
        bool recoveryWrapProven = false)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(CloudWrapTagBytes);
        string saltHex = Convert.ToHexString(salt);
        byte[] wrappingKey = CryptoService.DeriveKey(newPassword, salt, CryptoService.DefaultKdfIterations);
        try
        {
            string wrap = WrapDataKey(wrappingKey, dataKey, SecretRef.VaultWrap(PassphraseMethod, saltHex));
            string verifier = CryptoService.ProtectWith(dataKey, VerifierToken, SecretRef.Verifier(saltHex));
            string kdf = WriteKdfSpec();
            // The recovery check is refreshed only when a recovery proved the wrap; a plain
            // password change keeps the existing check.
            string? check = recoveryWrapProven ? RecoveryCheck(dataKey) : null;
            db.RunInTransaction(() =>
            {
                SaveState(db, saltHex, verifier, kdf);
                SaveKeyState(db, KeyHierarchyVersion, wrap);
                if (check != null)
                {
                    db.SetMetaValue(MetaRecoveryCheck, check);
                }
            });
            NoteKeyOwner(DbIdentity(db), RememberedVaultKeyStamp.Of(saltHex, verifier),
                CryptoService.InstallMasterKey((byte[])dataKey.Clone()));
            SettingsService.Update(settings =>
            {
                if (!db.IsCloud)
                {
                    settings.MasterPasswordEnabled = true;
                    settings.MasterSalt = saltHex;
                    settings.MasterVerifier = verifier;
                    settings.MasterKdf = kdf;
                }
                settings.RememberedVaultKey = IsRememberedFor(settings, DbIdentity(db))
                    ? CryptoService.ProtectVaultKey(
                        RememberedVaultKeyStamp.Compose(dataKey, RememberedVaultKeyStamp.Of(saltHex, verifier)))
                    : null;
            });
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrappingKey);
        }
    }

    /// <summary>Raised once per published report, on whatever thread moved the secrets.</summary>
    public static event Action<LocalMoveReport>? LocalSecretsMoved;

    /// <summary>What the latest move did, or null before one has run.</summary>
    public static LocalMoveReport? LastLocalMove => Volatile.Read(ref _lastLocalMove);

    /// <summary>The worker started last, for tests; a task whatever was found, finished when there was nothing to move.</summary>
    internal static Task LocalMoveTask => Volatile.Read(ref _localMoveTask);

    /// <summary>The fault schedule threaded through every move from this process; always null in a shipped build.</summary>
    internal static LocalMoveFaults? LocalMoveFaultsForTests { get; set; }

    /// <summary>
    /// Reads what a move of this computer's secrets could do to <paramref name="db"/>, without
    /// writing anything. Null for a cloud database.
    /// </summary>
    public static LocalMoveReport? SurveyOwnSecrets(DatabaseService db)
    {
        ArgumentNullException.ThrowIfNull(db);
        if (db.IsBraromexCloud)
        {
            return null;
        }
        try
        {
            AssertVaultMetaReadable(db);
        }
        catch (InvalidOperationException ex)
        {
            return new LocalMoveReport(DbIdentity(db), LocalMoveOutcome.Failed, LocalSecretMove.Explain(ex))
            { Failure = LocalSecretMove.FailureOf(ex) };
        }
        byte[]? key = OpenKeyOf(db);
        try
        {
            return LocalSecretMove.Survey(db, key);
        }
        finally
        {
            if (key != null)
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }
    }

    /// <summary>
    /// An enabled vault whose version marker cannot be read is reported as damaged before a move
    /// touches it.
    /// </summary>
    private static void AssertVaultMetaReadable(DatabaseService db)
    {
        if (!MoveState(db).Enabled)
        {
            return;
        }
        if (LoadKeyState(db).Version == DamagedVaultVersion)
        {
            throw new VaultMetadataDamagedException(MetaVersion);
        }
    }

    /// <summary>
    /// Moves this computer's secrets into a local database under its master key, synchronously,
    /// and publishes the report.
    /// </summary>
    public static LocalMoveReport? MoveOwnSecrets(DatabaseService db)
    {
        return MoveOwnSecrets(db, SecretMigration.ThisMachine, LocalMoveFaultsForTests);
    }

    internal static LocalMoveReport? MoveOwnSecrets(
        DatabaseService db, SecretMigration.LocalOpener opener, LocalMoveFaults? faults)
    {
        ArgumentNullException.ThrowIfNull(db);
        if (db.IsBraromexCloud)
        {
            return null;
        }
        string id = DbIdentity(db);
        long epoch = CryptoService.KeyEpoch;
        byte[]? key = null;
        LocalMoveReport report;
        try
        {
            if (db.VaultRekeyBlockedOffline)
            {
                return PublishLocalMove(new LocalMoveReport(id, LocalMoveOutcome.Deferred, "offline"), epoch);
            }
            if (db.HasPendingOfflineWork || db.HasOpOnTheWire)
            {
                return PublishLocalMove(new LocalMoveReport(id, LocalMoveOutcome.Deferred,
                    "the offline queue holds changes"), epoch);
            }
            var state = MoveState(db);
            if (!state.Enabled)
            {
                return PublishLocalMove(new LocalMoveReport(id, LocalMoveOutcome.NoVault, null), epoch);
            }
            AssertVaultMetaReadable(db);
            string? owner = KeyOwnerDb;
            if (owner != null && !string.Equals(owner, id, StringComparison.Ordinal))
            {
                return PublishLocalMove(new LocalMoveReport(id, LocalMoveOutcome.Locked,
                    "the key loaded is another database's"), epoch);
            }
            key = CryptoService.GetMasterKeyCopy();
            if (key == null)
            {
                return PublishLocalMove(new LocalMoveReport(id, LocalMoveOutcome.Locked, "the vault is locked"), epoch);
            }
            if (!VerifierMatches(key, state.Verifier, state.SaltHex!))
            {
                return PublishLocalMove(new LocalMoveReport(id, LocalMoveOutcome.Locked,
                    "the key loaded does not open this vault"), epoch);
            }
            // The vault entries are captured before the move. The callback refuses to commit if
            // they changed while the move ran, for example through a re-key from another process.
            string?[] seen = VaultEntriesOf(db);
            var self = key;
            var carried = LocalSecretMove.Carry(db, key, opener, null, faults, null, () =>
            {
                // The vault's state must not have moved while the move held.
                string?[] now = VaultEntriesOf(db);
                // Besides being unchanged, the vault must still be enabled and open under the key
                // in hand.
                return now.SequenceEqual(seen)
                    && now[0] == "1"
                    && VerifierMatches(self, now[2], now[1]!);
            });
            report = LocalSecretMove.Finish(db, id, key, carried, faults);
        }
        catch (LocalMoveVaultChangedException ex)
        {
            report = new LocalMoveReport(id, LocalMoveOutcome.Locked, ex.Message);
        }
        catch (Exception ex)
        {
            report = new LocalMoveReport(id, LocalMoveOutcome.Failed, LocalSecretMove.Explain(ex))
            { Failure = LocalSecretMove.FailureOf(ex) };
        }
        finally
        {
            if (key != null)
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }
        return PublishLocalMove(report, epoch);
    }

    /// <summary>
    /// Queues the move of this computer's secrets behind any move already queued, off the
    /// caller's thread; the database is counted as having a report on the way until it publishes.
    /// </summary>
    internal static void MoveOwnSecretsAfterUnlock(DatabaseService? db)
    {
        if (db is not { IsBraromexCloud: false })
        {
            return;
        }
        try
        {
            string id = DbIdentity(db);
            lock (LocalMoveGate)
            {
                _localMoveDb = id;
                // The count rises before the continuation exists, so a caller never sees "no
                // report pending" between queueing and publishing.
                _localMovesUnreported++;
                try
                {
                    // Each move is chained after the previous one, so moves for this process never
                    // overlap.
                    Task task = _localMoveTask.ContinueWith(_ =>
                    {
                        // The flag marks the worker thread, so CountReported decrements only for
                        // queued runs, not for synchronous callers of MoveOwnSecrets.
                        t_unreportedRun = true;
                        try
                        {
                            MoveOwnSecrets(db);
                        }
                        catch (Exception ex)
                        {
                            AppLog.Write("vault", "moving this computer's passwords failed: " + LocalSecretMove.Explain(ex));
                        }
                        finally
                        {
                            // If MoveOwnSecrets already published, the flag has been cleared and
                            // this call does nothing. This keeps the count from dropping twice.
                            CountReported();
                        }
                    }, CancellationToken.None,
                        TaskContinuationOptions.DenyChildAttach, TaskScheduler.Default);
                    Volatile.Write(ref _localMoveTask, task);
                }
                catch
                {
                    // A continuation that was never made must not hold the count back.
                    _localMovesUnreported--;
                    throw;
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("vault", "the move of this computer's passwords could not start: " + ex.GetType().Name);
        }
    }

    private static string?[] VaultEntriesOf(DatabaseService db)
    {
        var meta = db.GetMetaValues(
            MetaEnabled, MetaSalt, MetaVerifier, MetaWrapPassphrase, MetaVersion);
        return
        [
            meta.GetValueOrDefault(MetaEnabled), meta.GetValueOrDefault(MetaSalt),
            meta.GetValueOrDefault(MetaVerifier), meta.GetValueOrDefault(MetaWrapPassphrase),
            meta.GetValueOrDefault(MetaVersion),
        ];
    }

    /// <summary>
    /// The key the database is answering under: the cloud vault's, or the installed key when it
    /// was opened for this database and opens its verifier — or null.
    /// </summary>
    internal static byte[]? OpenKeyOf(DatabaseService db)
    {
        if (db.IsBraromexCloud)
        {
            return OpenCloudKeyOf(db);
        }
        var state = MoveState(db);
        if (!state.Enabled)
        {
            return null;
        }
        string? owner = KeyOwnerDb;
        if (owner != null && !string.Equals(owner, DbIdentity(db), StringComparison.Ordinal))
        {
            return null;
        }
        byte[]? key = CryptoService.GetMasterKeyCopy();
        if (key == null)
        {
            return null;
        }
        if (VerifierMatches(key, state.Verifier, state.SaltHex!))
        {
            return key;
        }
        CryptographicOperations.ZeroMemory(key);
        return null;
    }

    private static (bool Enabled, string? SaltHex, string? Verifier) MoveState(DatabaseService db)
    {
        var meta = db.GetMetaValues(MetaEnabled, MetaSalt, MetaVerifier);
        string? salt = meta.GetValueOrDefault(MetaSalt);
        string? verifier = meta.GetValueOrDefault(MetaVerifier);
        return (meta.GetValueOrDefault(MetaEnabled) == "1"
            && !string.IsNullOrWhiteSpace(salt) && !string.IsNullOrWhiteSpace(verifier), salt, verifier);
    }

    /// <summary>The held key, when it opens the vault described by <paramref name="vaultMeta"/>; otherwise null.</summary>
    internal static byte[]? HeldKeyFor(IReadOnlyDictionary<string, string> vaultMeta)
    {
        ArgumentNullException.ThrowIfNull(vaultMeta);
        byte[]? key = CryptoService.GetMasterKeyCopy();
        if (key == null)
        {
            return null;
        }
        if (HeldKeyOpens(key, vaultMeta))
        {
            return key;
        }
        CryptographicOperations.ZeroMemory(key);
        return null;
    }

    /// <summary>
    /// The cells the latest move or seal could not read with this computer's key, by slot and
    /// row — only from a report of this database made under the current key epoch. Null when
    /// there is no such report.
    /// </summary>
    public static IReadOnlySet<(string Slot, int RowId)>? NamedUnreadable(DatabaseService db)
    {
        ArgumentNullException.ThrowIfNull(db);
        try
        {
            if (!IsUnlocked)
            {
                return null; // locked, so no key this computer could read anything with
            }
            string id = DbIdentity(db);
            string? owner = KeyOwnerDb;
            if (owner != null && !string.Equals(owner, id, StringComparison.Ordinal))
            {
                return null; // the key belongs to another database
            }
            if (db.IsBraromexCloud)
            {
                (CloudSealReport? seal, long sealEpoch) = CurrentCloudSeal();
                // A report counts only if it is for this database and under the current key's
                // epoch. A report from before an unlock says nothing about the key now held.
                if (seal == null || !string.Equals(seal.Database, id, StringComparison.Ordinal)
                    || sealEpoch != CryptoService.KeyEpoch)
                {
                    return null; // nobody's report, or out of date against the unlock
                }
                // Unreadable cells are named only after a clean pass. A failed or deferred pass
                // may not have looked at every cell.
                return seal.Outcome is CloudSealOutcome.Sealed or CloudSealOutcome.NothingToSeal
                    ? seal.NotReadable.Select(row => (row.Slot, row.RowId)).ToHashSet()
                    : null;
            }
            // A queued move may still replace the report, so nothing is named until it publishes.
            if (LocalMoveRunning(id))
            {
                // A report for this database is still on the way.
                return null;
            }
            (LocalMoveReport? report, long reportEpoch) = CurrentLocalMove();
            if (report == null || !string.Equals(report.Database, id, StringComparison.Ordinal)
                || reportEpoch != CryptoService.KeyEpoch)
            {
                return null;
            }
            return report.Outcome is LocalMoveOutcome.NothingToMove or LocalMoveOutcome.Moved
                ? report.NotReadable.Select(row => (row.Slot, row.RowId)).ToHashSet()
                : null;
        }
        catch (Exception ex)
        {
            AppLog.Write("vault", "the cells the move names could not be told: " + ex.GetType().Name);
            return null;
        }
    }

    /// <summary>True when a move's or seal's report for this database under the current key is still to come.</summary>
    public static bool UnreadableReportPending(DatabaseService db)
    {
        ArgumentNullException.ThrowIfNull(db);
        try
        {
            if (!IsUnlocked)
            {
                return false;
            }
            string id = DbIdentity(db);
            string? owner = KeyOwnerDb;
            if (owner != null && !string.Equals(owner, id, StringComparison.Ordinal))
            {
                return false;
            }
            if (!IsEnabledFor(db))
            {
                return false;
            }
            long epoch = CryptoService.KeyEpoch;
            if (db.IsBraromexCloud)
            {
                (CloudSealReport? seal, long sealEpoch) = CurrentCloudSeal();
                // For a cloud database, no matching report means one is still expected, since the
                // unlock always schedules a seal.
                return seal == null || !string.Equals(seal.Database, id, StringComparison.Ordinal)
                    || sealEpoch != epoch;
            }
            if (LocalMoveRunning(id))
            {
                return true;
            }
            (LocalMoveReport? report, long reportEpoch) = CurrentLocalMove();
            return report == null || !string.Equals(report.Database, id, StringComparison.Ordinal)
                || reportEpoch != epoch;
        }
        catch (Exception ex)
        {
            AppLog.Write("vault", "whether a move's report is still to come could not be told: " + ex.GetType().Name);
            return false;
        }
    }

    private static bool LocalMoveRunning(string id)
    {
        lock (LocalMoveGate)
        {
            return _localMovesUnreported > 0 && string.Equals(_localMoveDb, id, StringComparison.Ordinal);
        }
    }

    /// <summary>Ends the count once the queued move that holds it has published; never on a caller's own thread.</summary>
    private static void CountReported()
    {
        if (!t_unreportedRun)
        {
            return;
        }
        t_unreportedRun = false;
        lock (LocalMoveGate)
        {
            _localMovesUnreported--;
        }
    }

    private static (LocalMoveReport? Report, long Epoch) CurrentLocalMove()
    {
        lock (LocalMoveGate)
        {
            return (Volatile.Read(ref _lastLocalMove), _lastLocalMoveEpoch);
        }
    }

    private static (CloudSealReport? Report, long Epoch) CurrentCloudSeal()
    {
        lock (CloudSealGate)
        {
            return (Volatile.Read(ref _lastCloudSeal), _lastCloudSealEpoch);
        }
    }

    /// <summary>Stamps the published report with the epoch of the key installed after it, when it is still the held report.</summary>
    internal static void StampLocalMoveEpoch(LocalMoveReport? report, long epoch)
    {
        if (report == null)
        {
            return;
        }
        lock (LocalMoveGate)
        {
            // The epoch is stamped only if no later report has replaced this one.
            if (ReferenceEquals(Volatile.Read(ref _lastLocalMove), report))
            {
                _lastLocalMoveEpoch = epoch;
            }
        }
    }

    /// <summary>Stores the move's report with its key epoch, logs it when it is not clean and raises <see cref="LocalSecretsMoved"/>.</summary>
    internal static LocalMoveReport PublishLocalMove(LocalMoveReport report, long? epoch = null)
    {
        lock (LocalMoveGate)
        {
            _lastLocalMoveEpoch = epoch ?? CryptoService.KeyEpoch;
            Volatile.Write(ref _lastLocalMove, report);
        }
        // Publishing ends a queued run's count here, so the gap between the report and the counter
        // is as short as possible.
        CountReported();
        if (report.Outcome != LocalMoveOutcome.NothingToMove || report.NotReadable.Count > 0)
        {
            AppLog.Write("vault", report.LogLine());
        }
        try
        {
            LocalSecretsMoved?.Invoke(report);
        }
        catch (Exception ex)
        {
            AppLog.Write("vault", "a local move handler failed: " + ex.GetType().Name);
        }
        return report;
    }

    /// <summary>How long a re-key waits for a running seal to finish.</summary>
    internal static readonly TimeSpan CloudSealWaitBeforeRekey = TimeSpan.FromMinutes(2);

    private static CloudSealReport? _lastCloudSeal;

    /// <summary>
    /// −1 matches no real epoch, so a report published before any key was loaded never counts as
    /// current.
    /// </summary>
    private static long _lastCloudSealEpoch = -1;

    private static readonly object CloudSealGate = new();

    /// <summary>The task of every current or last seal run, keyed by the database it is working on.</summary>
    private static readonly Dictionary<string, Task> CloudSealRuns = new(StringComparer.Ordinal);

    /// <summary>Databases whose seal is held off, with how many holds are open.</summary>
    private static readonly Dictionary<string, int> CloudSealHeld = new(StringComparer.Ordinal);

    /// <summary>Values the portal refused this session, by SHA-256 of the value — the next pass compares instead of sending again.</summary>
    private static readonly Dictionary<(string Db, string Slot, int Row), string> CloudSealForbidden = [];

    /// <summary>The waiter a deferred seal is parked on: the database it waits for, and the handler registered.</summary>
    private static (string Id, Action<SyncStatus>? Waiter)? _cloudSealWaiter;

    /// <summary>How many times a deferred seal is retried once the sync engine settles.</summary>
    private const int CloudSealDeferrals = 3;

    /// <summary>The seal worker started last.</summary>
    private static Task _cloudSealTask = Task.CompletedTask;

    private sealed class CloudSealHold : IDisposable
    {
        private readonly string db;
        private int _done;

        public CloudSealHold(string id) => db = id;

        public void Dispose()
        {
            // Dispose runs at most once, so double-disposing a hold cannot release someone else's
            // hold.
            if (Interlocked.Exchange(ref _done, 1) != 0)
            {
                return;
            }
            lock (CloudSealGate)
            {
                // A missing entry gives −1 here, and the entry is removed. The count never goes
                // negative.
                int left = CloudSealHeld.GetValueOrDefault(db) - 1;
                if (left > 0)
                {
                    CloudSealHeld[db] = left;
                }
                else
                {
                    CloudSealHeld.Remove(db);
                }
            }
        }
    }

    private const int DataKeyBytes = 32;
    /// <summary>
    /// The verifier seals this fixed token. Changing it would make every existing vault fail to
    /// open.
    /// </summary>
    private const string VerifierToken = "FENNENEX_VAULT_OK";

    public readonly record struct RecoveryKeyStatus(bool Available, bool Issued, DateTimeOffset? IssuedAt, bool OriginalLayout,
        bool Confirmed = false, bool Stale = false);

    private sealed class ThrottleEntry
    {
        public int Fails { get; set; }
        public DateTime Until { get; set; }
        public DateTime LastFail { get; set; }
    }

    private const string MetaEnabled = "vault.enabled";
    private const string MetaSalt = "vault.salt";
    private const string MetaVerifier = "vault.verifier";
    private const string MetaKdf = "vault.kdf";
    private const string MetaVersion = "vault.version";
    /// <summary>
    /// A real version marker is always above zero, so −1 never collides with one.
    /// </summary>
    private const int DamagedVaultVersion = -1;
    private const string MetaWrapPrefix = "vault.wrap.";
    private const string PassphraseMethod = "passphrase";
    private const string MetaWrapPassphrase = MetaWrapPrefix + PassphraseMethod;
    private const string MetaWrapRecovery = MetaWrapPrefix + "recovery";
    private const string MetaRecoveryAt = "vault.recovery.at";
    private const string MetaRecoveryCheck = "vault.recovery.check";

    private const string RecoveryCheckText = "recovery-check";

    /// <summary>
    /// Version 2 keeps a random data key wrapped under the password. Version 1 uses the
    /// password-derived key directly.
    /// </summary>
    private const int KeyHierarchyVersion = 2;
    private const int LegacyVaultVersion = 1;

    public const string OriginalLayoutRecoveryText =
        "This database keeps its master password in an older format, so a recovery key cannot be issued for it.";

    public const string StaleRecoveryKeyText =
        "The recovery key on record no longer opens this database. Issue a new recovery key.";

    public const string UncheckedRecoveryKeyText =
        "Unlock the vault to check the recovery key.";

    public const string MasterPasswordChangedText =
        "The master password of this database was changed. Enter the new one.";

    public const int MasterPasswordMinLength = 12;

    /// <summary>
    /// NUL and vertical tab are trimmed along with ordinary whitespace, so invisible edges never
    /// count toward the length.
    /// </summary>
    internal static readonly char[] MasterPasswordEdgeWhitespace = [' ', '\t', '\n', '\r', '\0', '\v'];

    private static readonly ConcurrentDictionary<string, long> LastUnlockReread = new();

    private const string LegacyKdfSpec = "pbkdf2-sha256:210000";

    // The KDF spec arrives from storage, so one that asks for an unbounded number of iterations
    // must not reach PBKDF2.
    private const int MaxKdfIterations = 5_000_000;

    /// <summary>One-element cache of whether the selected cloud database has a master password.</summary>
    private static (string Db, bool Enabled, DateTime AtUtc)? _cloudEnabledCache;

    private const string UnlockThrottleFileName = "unlock-throttle.json";

    /// <summary>The throttle file the in-memory dictionary was last filled from.</summary>
    private static string? _unlockThrottleLoadedFrom;

    private static readonly object UnlockThrottleGate = new();

    private static readonly Dictionary<string, (int Fails, DateTime Until, DateTime LastFail)> _unlockThrottle = new();

    private static readonly object _keyOwnerLock = new();

    /// <summary>The database the installed key belongs to, the epoch it was installed at and the fingerprint of its master password.</summary>
    private static (string Db, long Epoch, string? Stamp)? _keyOwner;

    /// <summary>The database whose vault was locked because its master password was changed on another device. Cleared by unlocking it.</summary>
    private static string? _relockedDb;

    /// <summary>The database whose remembered key was set aside this session, remembered for an older master password.</summary>
    private static string? _rememberedKeyRetiredDb;

    private static LocalMoveReport? _lastLocalMove;

    /// <summary>
    /// −1 matches no real epoch, so a move report published before any key was loaded never counts
    /// as current.
    /// </summary>
    private static long _lastLocalMoveEpoch = -1;

    private static Task _localMoveTask = Task.CompletedTask;

    private static readonly object LocalMoveGate = new();

    /// <summary>The database whose move is queued, with how many queued moves have not published yet.</summary>
    private static string? _localMoveDb;

    private static int _localMovesUnreported;

    /// <summary>True on the queued move's own thread, so its count is ended once.</summary>
    [ThreadStatic]
    private static bool t_unreportedRun;
}
