/*
 * Writes the connection database to a single JSON backup file, and reads such a file back into an
 * import result that other code applies. Export gathers connections, credentials, snippets, folder
 * links and folder colours, and replaces database ids with text keys such as "client:3" so
 * references still resolve after a move. It then either embeds the payload in plain JSON or seals
 * it with the master password. Import reads the envelope and opens the sealed payload when there
 * is one. It then rebuilds rows in a fixed order: credentials first, so connections and folder
 * links can only point at credential keys the file itself defines. Unusable rows are mostly
 * counted as skipped rather than failing the import.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TerminalManager.Models;

namespace TerminalManager.Services
{
    public static class DataBackupService
    {
        public const string Extension = ".bcmbackup";
        private const string Format = "FenneNex.DataBackup";
        private const int Version = 1;
        /// <summary>
        /// Key derivation rounds written into every sealed export; DecryptEnvelope accepts any
        /// count from 1,000 to 10,000,000, and this value sits inside that range.
        /// </summary>
        private const int Iterations = 600_000;
        private const int KeyBytes = 32;
        private const int SaltBytes = 16;
        private const int NonceBytes = 12;
        private const int TagBytes = 16;
        /// <summary>
        /// Used when writing the envelope and the sealed payload; the reads in this class call
        /// Deserialize without options, so these settings shape only the written text.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
        /// <summary>
        /// Connection types accepted on import, matched case-insensitively after trimming, so " SSH
        /// " passes. A row whose non-blank type is not listed is skipped, while a blank type
        /// becomes ssh.
        /// </summary>
        private static readonly HashSet<string> KnownTypes = new(StringComparer.OrdinalIgnoreCase)
        { "ssh", "rdp", "telnet", "serial", "web", "ftp", "vnc", "ard", "winrm", "pam-db", "pam-rdp", "pam-vnc" };

        // Folder colours carry a sanity cap, both when exporting and when importing.
        internal const int MaxFolderColors = 5_000;

        /// <summary>
        /// Both refusal checks, unreadable secrets and too many colours, run before the directory
        /// or file is touched. A null or blank masterPassword writes every secret as plain text.
        /// </summary>
        public static void Export(DatabaseService db, string path, string? masterPassword)
        {
            // pam-db connections are left out, and clientKeys is built from this filtered list, so
            // a connection whose jump host is a pam-db row exports a null jump-host key.
            var clients = db.GetAll().Where(c => c.Type != "pam-db").ToList();
            var credentials = db.GetAllCredentials();
            var snippets = db.GetAllSnippets();
            // Counts connections and credentials with any secret that could not be decrypted; a
            // single one aborts the export, because the payload copies only the plain values. A
            // TOTP counts as unavailable when the plain secret is null while its stored form is
            // reported as protected.
            if (clients.Count(c =>
                    c.PasswordUnavailable
                    || c.KeyPassphraseUnavailable
                    || c.SshKeyUnavailable)
                + credentials.Count(c =>
                    c.PasswordUnavailable
                    || (c.TotpSecret is null && CryptoService.IsProtected(c.ProtectedTotpSecret))
                    || c.PrivateKeyUnavailable
                    || c.KeyPassphraseUnavailable) > 0)
                throw new InvalidOperationException(
                    "One or more stored passwords cannot be decrypted. Unlock the master password or re-enter unavailable passwords before exporting.");

            // Ids become text keys such as "credential:7"; import links rows by these keys rather
            // than by database ids, so the links survive rows getting new ids.
            var credentialKeys = credentials.ToDictionary(c => c.Id, c => CredentialKey(c.Id));
            var clientKeys = clients.ToDictionary(c => c.Id, c => ClientKey(c.Id));
            // A folder link whose credential is not in this export is dropped, so every exported
            // link resolves inside the file.
            var folderCredentials = db.GetFolderCredentials()
                .Where(pair => credentialKeys.ContainsKey(pair.Value))
                .Select(pair => new BackupFolderCredential(NormalizePath(pair.Key), credentialKeys[pair.Value]))
                .ToList();
            // Only colours that pass IsColor, on paths that normalise to non-empty text, are kept.
            var connectionsColors = ColorList(db.GetFolderColors(FolderTreeKind.Connections));
            var credentialsColors = ColorList(db.GetFolderColors(FolderTreeKind.Credentials));
            if (connectionsColors.Count > MaxFolderColors || credentialsColors.Count > MaxFolderColors)
                throw new InvalidOperationException(Localization.LocalizationService.T(
                    "This database has more folder colours than a backup can hold. Nothing was exported."));
            // Dates are written in round-trip "O" form in UTC, so ParseDate restores the same
            // instant. Each connection also stores its own key, which other rows' jump-host keys
            // refer to. RDP and protocol options travel as nested JSON strings.
            var payload = new BackupPayload(
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                clients.Select(c => new BackupClient(c.Name, c.Type, c.Host, c.Port, c.Username, c.Password,
                    NormalizePathOrNull(c.Group), c.Notes,
                    CredentialReference(c.CredentialId, credentialKeys),
                    c.IsFavorite, c.Tags,
                    c.CreatedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                    c.LastConnectedAt is { } last
                        ? last.AsUtc().ToString("O", CultureInfo.InvariantCulture)
                        : null,
                    ClientKey(c.Id),
                    c.SshAuthMethod, c.SshPrivateKeyPath, c.SshKeyPassphrase, c.SshKeepAliveSeconds,
                    c.SshConnectTimeoutSeconds,
                    c.SshJumpHostId is { } jumpId && clientKeys.TryGetValue(jumpId, out var jumpKey) ? jumpKey : null,
                    c.SshIsJumpHost,
                    c.TerminalRightClickMode,
                    JsonSerializer.Serialize(c.Rdp),
                    JsonSerializer.Serialize(c.Protocol),
                    c.SshKey,
                    string.IsNullOrWhiteSpace(c.LinkAgentId) ? null : c.LinkAgentId,
                    // The row marks travel with the connection.
                    ConnectionMarks.NormalizeOs(c.Os), c.OsManual,
                    ConnectionMarks.NormalizeIcon(c.Icon), ConnectionMarks.NormalizeColor(c.IconColor)))
                    .ToList(),
                credentials.Select(c => new BackupCredential(CredentialKey(c.Id), c.Name, c.Username,
                        // The backup carries plaintext, which is why the whole file is sealed
                        // below when a password is set.
                        c.Password, NormalizePathOrNull(c.Group), c.TotpSecret,
                        CredentialKinds.ToStorage(c.Kind), c.PrivateKey, c.KeyPassphrase,
                        c.PublicKey, c.Comment))
                    .ToList(),
                BuildClientFolders(clients, folderCredentials),
                BuildCredentialFolders(credentials),
                folderCredentials,
                snippets.Select(x => new BackupSnippet(x.Name, x.Command, x.Description, NormalizePathOrNull(x.Group))).ToList(),
                connectionsColors,
                credentialsColors);

            // The target directory is created for both branches.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            if (string.IsNullOrWhiteSpace(masterPassword))
            {
                // The plain envelope has no KDF, zero iterations and no cipher fields; the payload
                // sits inline.
                var plain = JsonSerializer.Serialize(new BackupEnvelope(Format, Version, null, 0, null, null, null, null, null, payload), JsonOptions);
                // The size check runs before anything is written.
                ExportFileWriter.RefuseOverReadLimit(3L + Encoding.UTF8.GetByteCount(plain));
                ExportFileWriter.WriteAllText(path, plain, true);
                return;
            }

            // Only the payload is sealed. The envelope header names the KDF, iteration count and
            // cipher, and DecryptEnvelope later insists on exactly these.
            var (salt, nonce, tag, cipherText) = CryptoEnvelope.Seal(
                JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions), masterPassword);
            ExportFileWriter.WriteSealed(path, new(
                Format, Version, "PBKDF2-SHA256", Iterations, salt, "AES-256-GCM", nonce, tag, cipherText));
        }

        /// <summary>
        /// True when the file holds a non-empty cipher text. Unlike Import, this checks only the
        /// format name and not the version, so a file can report true here and still be refused by
        /// Import.
        /// </summary>
        public static bool IsEncrypted(string path)
        {
            var envelope = ReadEnvelope(path);
            if (!string.Equals(envelope.Format, Format, StringComparison.Ordinal))
                throw new InvalidOperationException("Invalid backup file.");
            return envelope.CipherText is { Length: > 0 };
        }

        public static ImportService.ImportResult Import(string path, string? masterPassword)
        {
            // An encrypted file is also checked against DecryptEnvelope's stricter header rules.
            var envelope = ReadEnvelope(path);
            if (!string.Equals(envelope.Format, Format, StringComparison.Ordinal) || envelope.Version != Version)
                throw new InvalidOperationException("Invalid backup file.");
            BackupPayload payload;
            // A missing or empty CipherText means a plain file whose payload is read from the
            // envelope; any masterPassword passed in is then ignored.
            if (envelope.CipherText is { Length: > 0 })
            {
                if (string.IsNullOrWhiteSpace(masterPassword))
                    throw new ArgumentException("Master password is required.", nameof(masterPassword));
                // A wrong password or altered data surfaces from DecryptEnvelope; bytes that
                // decrypt but are not valid JSON get the same "Invalid backup payload." message as
                // a broken plain file.
                var data = DecryptEnvelope(envelope, masterPassword);
                try { payload = JsonSerializer.Deserialize<BackupPayload>(data) ?? throw new InvalidOperationException("Invalid backup payload."); }
                catch (JsonException ex) { throw new InvalidOperationException("Invalid backup payload.", ex); }
            }
            else payload = envelope.Payload ?? throw new InvalidOperationException("Invalid backup payload.");
            // Clients and credentials are required. Folders, snippets, folder links and colours
            // may be absent and are then treated as empty.
            if (payload.Clients is null || payload.Credentials is null)
                throw new InvalidOperationException("Invalid backup payload.");
            if ((payload.ClientFolderColors?.Count ?? 0) > MaxFolderColors
                || (payload.CredentialFolderColors?.Count ?? 0) > MaxFolderColors)
                throw new InvalidOperationException(Localization.LocalizationService.T(
                    "This backup has more folder colours than a database can hold. Nothing was imported."));

            var result = new ImportService.ImportResult();
            // Filled while credentials are read, before connections and folder links, which keep a
            // credential key only if it is in this set.
            var usedCredentials = new HashSet<string>(StringComparer.Ordinal);
            // Listed folders are added with every ancestor, whether or not any row uses them.
            foreach (var folder in payload.ClientFolders ?? new())
                AddFolderWithAncestors(result.ClientFolders, ImportedPathOrNull(folder));
            foreach (var folder in payload.CredentialFolders ?? new())
                AddFolderWithAncestors(result.CredentialFolders, ImportedPathOrNull(folder));

            foreach (var item in payload.Credentials)
            {
                if (item is null) { result.SkippedRows++; continue; }
                // A blank key gets a fresh random key that no connection in the file can name.
                // Duplicate keys are not merged: each row is added under the same key.
                var key = string.IsNullOrWhiteSpace(item.Key) ? Guid.NewGuid().ToString("N") : item.Key!;
                usedCredentials.Add(key);
                // TotpSecret wins over the alternative Totp field; missing name and username
                // become empty strings.
                result.Credentials.Add(new ImportService.ImportedCredential(key, new Credential
                {
                    Name = item.Name ?? "",
                    Username = item.Username ?? "",
                    Password = item.Password,
                    Group = ImportedPathOrNull(item.Group),
                    TotpSecret = item.TotpSecret ?? item.Totp,
                    Kind = CredentialKinds.Parse(item.Kind),
                    PrivateKey = item.PrivateKey,
                    KeyPassphrase = item.KeyPassphrase,
                    PublicKey = item.PublicKey,
                    Comment = item.Comment
                }));
                AddFolderWithAncestors(result.CredentialFolders, ImportedPathOrNull(item.Group));
            }

            foreach (var item in payload.Clients)
            {
                // Null rows and rows with an unknown non-blank type are counted as skipped.
                if (item is null || (!string.IsNullOrWhiteSpace(item.Type) && !KnownTypes.Contains(item.Type.Trim())))
                { result.SkippedRows++; continue; }
                // A credential key that names no credential read above is dropped, and the
                // connection falls back to its inline password.
                var credentialKey = !string.IsNullOrWhiteSpace(item.CredentialKey) && usedCredentials.Contains(item.CredentialKey!)
                    ? item.CredentialKey : null;
                // Blank fields get defaults: type ssh, auth method password, right-click mode
                // copy. A port outside 1 to 65535, including the 0 a missing field reads as, falls
                // back to Client.DefaultPort; port 70000 on an rdp row becomes the rdp default.
                // The inline password is dropped when a credential key is kept. OsManual survives
                // only if Os is recognised, and unreadable RDP or protocol JSON yields default
                // options.
                result.Clients.Add(new ImportService.ImportedClient(new Client
                {
                    Name = item.Name ?? "",
                    Type = string.IsNullOrWhiteSpace(item.Type) ? "ssh" : item.Type,
                    Host = item.Host ?? "",
                    Port = item.Port > 0 && item.Port <= 65535 ? item.Port : Client.DefaultPort(item.Type ?? "ssh"),
                    Username = item.Username ?? "",
                    Password = credentialKey is null ? item.Password : null,
                    Group = ImportedPathOrNull(item.Group),
                    Notes = item.Notes,
                    IsFavorite = item.IsFavorite,
                    Tags = item.Tags,
                    CreatedAt = ParseDate(item.CreatedAtUtc) ?? DateTime.UtcNow,
                    LastConnectedAt = ParseDate(item.LastConnectedAtUtc),
                    SshAuthMethod = string.IsNullOrWhiteSpace(item.SshAuthMethod) ? "password" : item.SshAuthMethod!,
                    SshPrivateKeyPath = item.SshPrivateKeyPath,
                    SshKeyPassphrase = item.SshKeyPassphrase,
                    SshKey = item.SshKey,
                    SshKeepAliveSeconds = item.SshKeepAliveSeconds,
                    SshConnectTimeoutSeconds = item.SshConnectTimeoutSeconds,
                    SshIsJumpHost = item.SshIsJumpHost,
                    TerminalRightClickMode = string.IsNullOrWhiteSpace(item.TerminalRightClickMode) ? "copy" : item.TerminalRightClickMode!,
                    Rdp = DeserializeOrNew<RdpOptions>(item.RdpOptionsJson),
                    Protocol = DeserializeOrNew<ProtocolOptions>(item.ProtocolOptionsJson),
                    LinkAgentId = string.IsNullOrWhiteSpace(item.LinkAgentId) ? null : item.LinkAgentId,
                    Os = ConnectionMarks.NormalizeOs(item.Os),
                    OsManual = ConnectionMarks.IsOs(item.Os) && item.OsManual,
                    Icon = ConnectionMarks.NormalizeIcon(item.Icon),
                    IconColor = ConnectionMarks.NormalizeColor(item.IconColor)
                }, credentialKey, item.Key, item.JumpHostKey));
                // The connection's group joins the connection folder tree with its ancestors.
                AddFolderWithAncestors(result.ClientFolders, ImportedPathOrNull(item.Group));
            }
            foreach (var item in payload.Snippets ?? new())
            {
                if (item is null) { result.SkippedRows++; continue; }
                // A snippet without a command is dropped without being counted as skipped; a blank
                // name falls back to the command text.
                if (string.IsNullOrWhiteSpace(item.Command)) continue;
                result.Snippets.Add(new Snippet { Name = string.IsNullOrWhiteSpace(item.Name) ? item.Command : item.Name!, Command = item.Command, Description = item.Description, Group = NormalizePathOrNull(item.Group) });
            }
            foreach (var item in payload.FolderCredentials ?? new())
            {
                if (item is null) { result.SkippedRows++; continue; }
                // A link needs a non-empty folder and a credential key defined in this file, or it
                // is dropped silently. A later link for the same folder replaces an earlier one.
                var folder = ImportedPathOrNull(item.Path) ?? "";
                if (folder.Length == 0 || string.IsNullOrWhiteSpace(item.CredentialKey)
                    || !usedCredentials.Contains(item.CredentialKey!)) continue;
                result.FolderCredentialKeys[folder] = item.CredentialKey!;
                // The linked folder joins the connection tree, matching how Export builds client
                // folders from these paths.
                AddFolderWithAncestors(result.ClientFolders, folder);
            }
            ReadFolderColors(payload.ClientFolderColors, result.ClientFolderColors);
            ReadFolderColors(payload.CredentialFolderColors, result.CredentialFolderColors);
            return result;
        }

        // The last valid colour for a path wins; an unusable entry changes nothing.
        private static void ReadFolderColors(
            List<BackupFolderColor>? list, Dictionary<string, string> into)
        {
            foreach (var item in list ?? new())
            {
                // A null colour entry fails the whole import, unlike null rows in the other lists,
                // which are only counted as skipped.
                if (item is null) { throw new InvalidOperationException("Invalid backup payload."); }
                var path = ImportedPathOrNull(item.Path);
                // Assignment by key lets a later entry for the same path overwrite an earlier one.
                if (path is not null && ConnectionMarks.IsColor(item.Color)) into[path] = item.Color;
            }
        }

        /// <summary>
        /// The case-insensitive sort gets an ordinal tie-break, so paths equal apart from case
        /// still come out in a fixed order: "A" before "a".
        /// </summary>
        private static List<BackupFolderColor> ColorList(
            Dictionary<string, string> colors)
            => colors.Where(kv => ConnectionMarks.IsColor(kv.Value) && NormalizePathOrNull(kv.Key) is not null)
                .Select(kv => new BackupFolderColor(NormalizePath(kv.Key), kv.Value))
                .OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Path, StringComparer.Ordinal)
                .ToList();

        /// <summary>
        /// A JSON error and a null result both become "Invalid backup file."
        /// </summary>
        private static BackupEnvelope ReadEnvelope(string path)
        {
            try
            {
                var bytes = ExportFileWriter.ReadEnvelopeBytes(path, "Invalid backup file.");
                return JsonSerializer.Deserialize<BackupEnvelope>(bytes.Span)
                       ?? throw new InvalidOperationException("Invalid backup file.");
            }
            catch (JsonException ex) { throw new InvalidOperationException("Invalid backup file.", ex); }
        }

        /// <summary>
        /// Every header field must match exactly what Export writes before any key derivation runs.
        /// </summary>
        private static byte[] DecryptEnvelope(BackupEnvelope envelope, string masterPassword)
        {
            if (!string.Equals(envelope.Format, Format, StringComparison.Ordinal) || envelope.Version != Version ||
                // Bounds on the iteration count keep a crafted backup from forcing a very
                // long key derivation before the secret is rejected.
                envelope.Iterations < 1_000 ||
                envelope.Iterations > 10_000_000 ||
                !string.Equals(envelope.Kdf, "PBKDF2-SHA256", StringComparison.Ordinal) ||
                !string.Equals(envelope.Cipher, "AES-256-GCM", StringComparison.Ordinal))
                throw new InvalidOperationException("Unsupported backup file format.");
            // A null salt, nonce or tag makes Convert.FromBase64String throw
            // ArgumentNullException, and bad base64 throws FormatException; both map to "Invalid
            // backup file." A CryptographicException gets one message covering a wrong password
            // and a corrupted file.
            try
            {
                return CryptoEnvelope.Open(
                    Convert.FromBase64String(envelope.Salt!),
                    Convert.FromBase64String(envelope.Nonce!),
                    Convert.FromBase64String(envelope.Tag!),
                    envelope.CipherText!,
                    masterPassword,
                    envelope.Iterations);
            }
            catch (CryptographicException ex)
            {
                throw new InvalidOperationException("Incorrect master password or corrupted backup file.", ex);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException)
            {
                throw new InvalidOperationException("Invalid backup file.", ex);
            }
        }

        /// <summary>
        /// Connection folders combine connection groups and linked folder paths, each with its
        /// ancestors, deduplicated case-insensitively and sorted.
        /// </summary>
        private static List<string> BuildClientFolders(IEnumerable<Client> clients, IEnumerable<BackupFolderCredential> folderCredentials)
        {
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in clients) AddFolderWithAncestors(folders, c.Group);
            foreach (var item in folderCredentials) AddFolderWithAncestors(folders, item.Path);
            return folders.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// Credential folders come only from credential groups, with their ancestors.
        /// </summary>
        private static List<string> BuildCredentialFolders(IEnumerable<Credential> credentials)
        {
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in credentials) AddFolderWithAncestors(folders, c.Group);
            return folders.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// The invariant culture keeps the digits stable, so keys written on one machine match on
        /// another.
        /// </summary>
        private static string CredentialKey(int id) => "credential:" + id.ToString(CultureInfo.InvariantCulture);
        private static string ClientKey(int id) => "client:" + id.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Blank text, a null result or malformed JSON all yield a default instance, so a bad
        /// options string never skips the connection.
        /// </summary>
        private static T DeserializeOrNew<T>(string? json) where T : new()
        {
            if (string.IsNullOrWhiteSpace(json)) return new();
            try { return JsonSerializer.Deserialize<T>(json!) ?? new(); }
            catch (JsonException) { return new(); }
        }
        /// <summary>
        /// Null when the connection has no credential or its credential is not being exported.
        /// </summary>
        private static string? CredentialReference(int? id, IReadOnlyDictionary<int, string> credentialKeys)
            => id.HasValue && credentialKeys.TryGetValue(id.Value, out var key) ? key : null;
        /// <summary>
        /// RoundtripKind keeps the kind the text states, so a value ending in Z reads back as UTC.
        /// Null or unparseable text gives null, which the caller turns into now for CreatedAt.
        /// </summary>
        private static DateTime? ParseDate(string? value) =>
            DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : null;
        private static string NormalizePath(string? path) => AppUser.NormalizePath(path);
        /// <summary>
        /// Caps a path at 256 backslash-separated parts, so a 300-part path keeps its first 256. A
        /// path that is empty after normalising gives null.
        /// </summary>
        private static string? ImportedPathOrNull(string? path)
        {
            var normalized = NormalizePath(path);
            if (normalized.Length == 0) return null;
            const int MaxComponents = 256;
            var parts = normalized.Split('\\');
            return parts.Length > MaxComponents
                ? string.Join("\\", parts.Take(MaxComponents))
                : normalized;
        }
        private static string? NormalizePathOrNull(string? path) { var n = NormalizePath(path); return n.Length == 0 ? null : n; }
        /// <summary>
        /// Adds every prefix of the path, so A\B\C adds A, A\B and A\B\C, and empty segments are
        /// skipped. ChargeFolderPrefix runs only for prefixes new to the set, with that prefix's
        /// length.
        /// </summary>
        private static void AddFolderWithAncestors(ISet<string> target, string? path)
        {
            path = NormalizePath(path); if (path.Length == 0) return;
            var current = "";
            foreach (var part in path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                current = current.Length == 0 ? part : current + "\\" + part;
                if (target.Add(current)) ImportService.ChargeFolderPrefix(target, current.Length);
            }
        }

        /// <summary>
        /// One shape serves both file kinds. Plain files fill Payload and leave the crypto fields
        /// null; sealed files carry base64 salt, nonce and tag strings, CipherText bytes that
        /// System.Text.Json writes as base64, and no Payload.
        /// </summary>
        private sealed record BackupEnvelope(
            string Format, int Version, string? Kdf, int Iterations, string? Salt,
            string? Cipher, string? Nonce, string? Tag, byte[]? CipherText, BackupPayload? Payload);

        /// <summary>
        /// The trailing lists default to null, so files without snippets or colours still
        /// deserialise.
        /// </summary>
        private sealed record BackupPayload(
            string CreatedAtUtc, List<BackupClient> Clients, List<BackupCredential> Credentials,
            List<string> ClientFolders, List<string> CredentialFolders,
            List<BackupFolderCredential> FolderCredentials, List<BackupSnippet>? Snippets = null,
            List<BackupFolderColor>? ClientFolderColors = null,
            List<BackupFolderColor>? CredentialFolderColors = null);

        /// <summary>
        /// Both fields read through the lenient name reader, so a non-text path or colour reads as
        /// null and is then ignored by ReadFolderColors.
        /// </summary>
        private sealed record BackupFolderColor(
            [property: JsonConverter(typeof(LenientNameConverter))] string Path,
            [property: JsonConverter(typeof(LenientNameConverter))] string Color);
        private sealed record BackupSnippet(string Name, string Command, string? Description, string? Group);

        /// <summary>
        /// Totp is read only as an alternative to TotpSecret on import; Export never fills it.
        /// </summary>
        private sealed record BackupCredential(
            string Key, string Name, string Username, string Password, string? Group,
            string? TotpSecret = null, string? Kind = null, string? PrivateKey = null,
            string? KeyPassphrase = null, string? PublicKey = null, string? Comment = null,
            string? Totp = null);

        /// <summary>
        /// Fields after LastConnectedAtUtc have defaults, so rows written without them still
        /// deserialise. The row-mark fields use the lenient readers below.
        /// </summary>
        private sealed record BackupClient(
            string Name, string Type, string Host, int Port, string? Username, string? Password,
            string? Group, string? Notes, string? CredentialKey, bool IsFavorite, string? Tags,
            string CreatedAtUtc, string? LastConnectedAtUtc, string? Key = null,
            string? SshAuthMethod = null, string? SshPrivateKeyPath = null,
            string? SshKeyPassphrase = null, int? SshKeepAliveSeconds = null,
            int? SshConnectTimeoutSeconds = null, string? JumpHostKey = null,
            bool SshIsJumpHost = false, string? TerminalRightClickMode = null,
            string? RdpOptionsJson = null, string? ProtocolOptionsJson = null, string? SshKey = null,
            string? LinkAgentId = null,
            [property: JsonConverter(typeof(LenientNameConverter))] string? Os = null,
            [property: JsonConverter(typeof(LenientFlagConverter))] bool OsManual = false,
            [property: JsonConverter(typeof(LenientNameConverter))] string? Icon = null,
            [property: JsonConverter(typeof(LenientNameConverter))] string? IconColor = null);

        private sealed record BackupFolderCredential(
            string Path, string CredentialKey);

        // Lenient readers for the row marks: a name is read only from text (any other
        // scalar reads as null), a flag is true only for true, 1 or "1"; a list or an
        // object is refused in both cases.
        private sealed class LenientNameConverter : JsonConverter<string?>
        {
            /// <summary>
            /// A number or true reads as null, so the row keeps a blank mark instead of failing. An
            /// object or array fails the whole payload read.
            /// </summary>
            public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
                => reader.TokenType switch
                {
                    JsonTokenType.String => reader.GetString(),
                    JsonTokenType.StartObject or JsonTokenType.StartArray =>
                        throw new JsonException("A name cannot be a list or an object."),
                    _ => null
                };
            /// <summary>
            /// Writes the value as a JSON string.
            /// </summary>
            public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
                => writer.WriteStringValue(value);
        }

        private sealed class LenientFlagConverter : JsonConverter<bool>
        {
            /// <summary>
            /// The number 1 and the text "1" read as true, while 2, 1.5 and the text "true" read as
            /// false.
            /// </summary>
            public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
                => reader.TokenType switch
                {
                    JsonTokenType.True => true,
                    JsonTokenType.Number => reader.TryGetInt64(out var n) && n == 1,
                    JsonTokenType.String => reader.GetString() == "1",
                    JsonTokenType.StartObject or JsonTokenType.StartArray =>
                        throw new JsonException("A flag cannot be a list or an object."),
                    _ => false
                };
            /// <summary>
            /// Writes a JSON true or false.
            /// </summary>
            public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
                => writer.WriteBooleanValue(value);
        }
    }
}
