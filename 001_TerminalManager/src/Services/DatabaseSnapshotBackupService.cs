/*
 * Writes and restores the whole database as one password-protected file. Export serializes the
 * database's snapshot to JSON, seals it with the master password, and writes an envelope that
 * records the format, version, KDF name, iteration count, salt, cipher name, nonce, tag and cipher
 * text. Import first refuses cloud mode, offline-mirror mode and pending sync. It then opens the
 * envelope, checks that every snapshot section is present, and takes a safety copy. Next it
 * detaches the offline mirror and checks for pending sync again. Only after all of that does it
 * replace the database contents and return the safety copy's result.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TerminalManager.Services;

/// <summary>
/// Encrypted whole-database backup. The snapshot is sealed with a key derived from the master
/// password (PBKDF2-SHA256) in an AES-256-GCM envelope; import replaces the database's contents and
/// returns the result of the safety copy taken first.
/// </summary>
public static class DatabaseSnapshotBackupService
{
    public const string Extension = ".bcmsnapshot";
    private const string Format = "FenneNex.DatabaseSnapshot";
    private const int Version = 1;
    /// <summary>
    /// Stored in each exported file, and import derives with the file's own count. A file written
    /// with any count from 1,000 to 10,000,000 still opens if this value changes later.
    /// </summary>
    private const int Iterations = 600_000;
    private const int SaltBytes = 16, NonceBytes = 12, TagBytes = 16;

    /// <summary>
    /// Null properties are left out of the written JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static void Export(DatabaseService db, string path, string masterPassword)
    {
        if (string.IsNullOrWhiteSpace(masterPassword)) throw new ArgumentException("Master password is required.", nameof(masterPassword));
        var snapshot = db.ExportSnapshot();
        var plain = JsonSerializer.SerializeToUtf8Bytes(snapshot, JsonOptions);

        var (salt, nonce, tag, cipher) = CryptoEnvelope.Seal(plain, masterPassword);

        // The full path is resolved first because a bare file name like "backup.bcmsnapshot" has
        // an empty directory part, which would not give a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        ExportFileWriter.WriteSealed(path, new ExportFileWriter.SealedEnvelope(
            Format, Version, "PBKDF2-SHA256", Iterations, salt, "AES-256-GCM", nonce, tag, cipher));
    }

    /// <summary>
    /// The order matters: the payload is decrypted and validated before the safety copy is taken. A
    /// wrong password or a damaged file therefore fails before anything is saved or detached.
    /// </summary>
    public static string Import(DatabaseService db, string path, string masterPassword)
    {
        if (string.IsNullOrWhiteSpace(masterPassword)) throw new ArgumentException("Master password is required.", nameof(masterPassword));
        if (db.IsBraromexCloud)
            throw new NotSupportedException(Localization.LocalizationService.T("Import/export is not available in BURSUcloud mode."));
        if (db.WorkingFromOfflineMirror)
            throw new InvalidOperationException(Localization.LocalizationService.T(
                "Importing a database snapshot is unavailable offline. Reconnect and try again."));
        VaultService.AssertNothingWaitingToSync(db);
        var plain = ReadAndDecrypt(path, masterPassword);
        ExportFileWriter.ReleaseEnvelopeMemory(plain.Length);
        DatabaseSnapshot snapshot;
        // Deserialize returns null for a JSON literal null rather than throwing, so both that case
        // and malformed JSON end in the same payload error.
        try { snapshot = JsonSerializer.Deserialize<DatabaseSnapshot>(plain) ?? throw new InvalidOperationException("Invalid database snapshot payload."); }
        catch (JsonException ex) { throw new InvalidOperationException("Invalid database snapshot payload.", ex); }

        RequireComplete(snapshot);
        // This runs only after RequireComplete passes, and always before the mirror is detached
        // and contents are replaced. Its result is the string Import returns.
        var safety = RestoreSafetyCopy.Save(db, masterPassword);

        // The offline copy of the very database being replaced must not overwrite what we restored,
        // so the mirror is detached first; "no" aborts the import rather than leaving that open.
        if (!OfflineCacheStore.DetachAllAndAwaitSettled())
            throw new InvalidOperationException(Localization.LocalizationService.T(
                "This can't be done while changes are waiting to be synchronized. Wait until they are sent, or resolve the conflicts, then try again."));
        // Checked again after the mirror is detached.
        VaultService.AssertNothingWaitingToSync(db);

        // The using scope lasts until the method returns, so ReplaceWithSnapshot runs inside it.
        using var _ = FailoverSqlExecutor.PrimaryOnly();
        db.ReplaceWithSnapshot(snapshot);
        return safety;
    }

    private static byte[] ReadAndDecrypt(string path, string masterPassword)
    {
        SnapshotEnvelope env;
        try { env = JsonSerializer.Deserialize<SnapshotEnvelope>(ExportFileWriter.ReadEnvelopeBytes(path, "Invalid database snapshot file.").Span) ?? throw new InvalidOperationException("Invalid database snapshot file."); }
        catch (JsonException ex) { throw new InvalidOperationException("Invalid database snapshot file.", ex); }
        return DecryptEnvelope(env, masterPassword);
    }

    // A missing section or a null entry is refused rather than restored as empty.
    private static void RequireComplete(DatabaseSnapshot s)
    {
        // Contains(null!) tests each list for a null element. A list such as [client, null] is
        // refused just like a missing list.
        if (s.Clients == null || s.Clients.Contains(null!) || s.Credentials == null || s.Credentials.Contains(null!)
            || s.Folders == null || s.Folders.Contains(null!) || s.Users == null || s.Users.Contains(null!)
            || s.Permissions == null || s.Permissions.Contains(null!) || s.Meta == null)
            throw new InvalidOperationException("Invalid database snapshot payload.");
    }

    private static byte[] DecryptEnvelope(SnapshotEnvelope envelope, string masterPassword)
    {
        // Checked before any key derivation, so an unsupported file fails without paying the
        // derivation cost. The bounds cap that cost: an envelope with 600,000 iterations passes,
        // while one with 500 or with 20,000,000 is refused.
        if (!string.Equals(envelope.Format, Format, StringComparison.Ordinal) || envelope.Version != Version
            || envelope.Iterations < 1000 || envelope.Iterations > 10_000_000
            || !string.Equals(envelope.Kdf, "PBKDF2-SHA256", StringComparison.Ordinal)
            || !string.Equals(envelope.Cipher, "AES-256-GCM", StringComparison.Ordinal))
            throw new InvalidOperationException("Unsupported database snapshot format.");
        try
        {
            // A missing Salt, Nonce or Tag makes Convert.FromBase64String throw
            // ArgumentNullException, and bad Base64 throws FormatException. Both map to the
            // invalid-file message, whereas a CryptographicException maps to the wrong-password
            // message.
            return CryptoEnvelope.Open(Convert.FromBase64String(envelope.Salt),
                Convert.FromBase64String(envelope.Nonce), Convert.FromBase64String(envelope.Tag),
                envelope.CipherText ?? throw new FormatException("No cipher text."), masterPassword, envelope.Iterations);
        }
        catch (CryptographicException ex) { throw new InvalidOperationException("Incorrect master password or corrupted database snapshot.", ex); }
        catch (Exception ex) when (ex is FormatException or ArgumentException) { throw new InvalidOperationException("Invalid database snapshot file.", ex); }
    }

    /// <summary>
    /// System.Text.Json reads CipherText as a byte array from a Base64 JSON string, which is why it
    /// alone needs no FromBase64String call.
    /// </summary>
    private sealed record SnapshotEnvelope(string Format, int Version, string Kdf, int Iterations,
        string Salt, string Cipher, string Nonce, string Tag, byte[] CipherText);
}
