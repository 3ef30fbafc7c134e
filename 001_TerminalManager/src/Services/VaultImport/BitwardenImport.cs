using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using TerminalManager.Services.KeePass;

namespace TerminalManager.Services.VaultImport;

/// <summary>
/// Reads a Bitwarden export — the plain JSON, the password-protected JSON (opened by
/// <see cref="BitwardenEncryptedExport"/>) or the CSV — into entries, and maps them like a
/// KeePass import.
/// </summary>
internal static class BitwardenImport
{
    /// <summary>
    /// Written on every item this import creates so the items can be found again by it.
    /// </summary>
    public const string Tag = "bitwarden-import";
    public const string SourceName = "Bitwarden";

    // Item types of the JSON export.
    private const int LoginType = 1;
    private const int SshKeyType = 5;

    /// <summary>The export's shape, from what the file holds.</summary>
    public static BitwardenFormat DetectFile(string path)
    {
        var text = KeePassImport.ReadText(path, NotUtf8);
        var start = text.TrimStart();
        // Only text that starts with '{' after leading whitespace is read as JSON. Anything else
        // must have a CSV header naming both login_username and name, or it is rejected.
        if (!start.StartsWith('{'))
        {
            // Only the header row is looked at here.
            var header = KeePassCsv.ParseRfc4180(text, partial: true).FirstOrDefault();
            if (header != null && header.Contains("login_username") && header.Contains("name"))
                return BitwardenFormat.Csv;
            throw new VaultFormatException("Not a Bitwarden export: neither JSON nor a Bitwarden CSV.");
        }
        using var doc = Parse(text);
        var root = doc.RootElement;
        // A missing or non-true "encrypted" flag means the plain JSON export.
        if (!root.TryGetProperty("encrypted", out var encrypted) || encrypted.ValueKind != JsonValueKind.True)
            return BitwardenFormat.Json;
        // An export encrypted with the account's own key opens only inside that account.
        if (!root.TryGetProperty("passwordProtected", out var pp) || pp.ValueKind != JsonValueKind.True)
            throw new VaultUnsupportedException(VaultUnsupportedException.AccountRestrictedWhat);
        return BitwardenFormat.JsonEncrypted;
    }

    /// <summary>Only the password-protected export asks for a password.</summary>
    public static bool NeedsPassword(BitwardenFormat format) => format == BitwardenFormat.JsonEncrypted;

    /// <summary>The export's items as connections and credentials.</summary>
    public static ImportService.ImportResult Read(string path, string? password, KeePassBareHostRule rule,
        CancellationToken cancellation = default)
    {
        // DetectFile reads the file itself, so it is read twice. An account-restricted export
        // fails here, before any password is looked at.
        var format = DetectFile(path);
        var text = KeePassImport.ReadText(path, NotUtf8);
        cancellation.ThrowIfCancellationRequested();
        List<KeePassEntry> entries;
        switch (format)
        {
            case BitwardenFormat.Csv:
                entries = ReadCsv(text);
                break;
            case BitwardenFormat.JsonEncrypted:
                // A null or empty password is reported as a wrong password without trying to
                // decrypt.
                if (string.IsNullOrEmpty(password)) throw new VaultWrongPasswordException();
                entries = ReadJson(BitwardenEncryptedExport.Decrypt(text, password, cancellation));
                break;
            default:
                entries = ReadJson(text);
                break;
        }
        cancellation.ThrowIfCancellationRequested();
        return KeePassImport.Map(entries, rule, Tag, SourceName, cancellation);
    }

    internal static List<KeePassEntry> ReadJson(string text)
    {
        using var doc = Parse(text);
        var root = doc.RootElement;
        // Folders with an empty id are skipped. For a repeated id, the last name wins.
        var folders = new Dictionary<string, string>(System.StringComparer.Ordinal);
        if (root.TryGetProperty("folders", out var fs) && fs.ValueKind == JsonValueKind.Array)
            foreach (var f in fs.EnumerateArray())
                if (Str(f, "id") is { Length: > 0 } id) folders[id] = Str(f, "name");
        if (!root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            throw new VaultFormatException("Not a Bitwarden export: no items.");

        var entries = new List<KeePassEntry>();
        foreach (var item in items.EnumerateArray())
        {
            // A missing or non-integer type reads as 0. That is neither LoginType nor SshKeyType,
            // so the item is marked Unsupported.
            int type = item.TryGetProperty("type", out var t) && t.TryGetInt32(out var n) ? n : 0;
            var folderId = Str(item, "folderId");
            var entry = new KeePassEntry
            {
                Title = Str(item, "name"),
                Notes = Str(item, "notes"),
                GroupPath = folders.TryGetValue(folderId, out var folder) ? folder.Replace('/', '\\') : "",
                // Cards, identities and notes carry no login; they are not imported.
                Unsupported = type != LoginType && type != SshKeyType,
                InRecycleBin = item.TryGetProperty("deletedDate", out var del) && del.ValueKind == JsonValueKind.String,
            };
            if (item.TryGetProperty("login", out var login) && login.ValueKind == JsonValueKind.Object)
            {
                entry.UserName = Str(login, "username");
                entry.Password = Str(login, "password");
                entry.Otp = Str(login, "totp");
                if (login.TryGetProperty("uris", out var uris) && uris.ValueKind == JsonValueKind.Array)
                    entry.Url = uris.EnumerateArray().Select(u => Str(u, "uri")).FirstOrDefault(u => u.Length > 0) ?? "";
            }
            if (item.TryGetProperty("sshKey", out var key) && key.ValueKind == JsonValueKind.Object)
            {
                entry.PrivateKey = Str(key, "privateKey");
                entry.PublicKey = Str(key, "publicKey");
            }
            if (item.TryGetProperty("fields", out var fields) && fields.ValueKind == JsonValueKind.Array)
                foreach (var f in fields.EnumerateArray())
                    if (Str(f, "name") is { Length: > 0 } fieldName)
                        entry.CustomFields.Add(new KeyValuePair<string, string>(fieldName, Str(f, "value")));
            entries.Add(entry);
        }
        return entries;
    }

    internal static List<KeePassEntry> ReadCsv(string text)
    {
        var rows = KeePassCsv.ParseRfc4180(text, damaged: () => new VaultFormatException("The CSV is damaged: a quoted value is not closed."));
        var entries = new List<KeePassEntry>();
        if (rows.Count == 0) return entries;
        var columns = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        // Header names are trimmed and matched ignoring case. For a repeated column name, the last
        // column wins.
        for (var i = 0; i < rows[0].Count; i++) columns[rows[0][i].Trim()] = i;
        // A missing column, or a row shorter than the header, reads as "".
        string Field(List<string> record, string name) => columns.TryGetValue(name, out var i) && i < record.Count ? record[i] : "";
        foreach (var record in rows.Skip(1))
        {
            // A blank line parses as one empty field and is skipped.
            if (record.Count == 1 && record[0].Length == 0) continue;
            var type = Field(record, "type");
            entries.Add(new KeePassEntry
            {
                GroupPath = Field(record, "folder").Replace('/', '\\'),
                Title = Field(record, "name"),
                Notes = Field(record, "notes"),
                Url = Field(record, "login_uri").Split(',')[0].Trim(),
                UserName = Field(record, "login_username"),
                Password = Field(record, "login_password"),
                Otp = Field(record, "login_totp"),
                Unsupported = type.Length > 0 && type != "login",
            });
        }
        return entries;
    }

    private static JsonDocument Parse(string text)
    {
        try { return JsonDocument.Parse(text); }
        catch (JsonException e) { throw new VaultFormatException("Not a Bitwarden export: the JSON cannot be read (" + e.Message + ")."); }
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static System.Exception NotUtf8(string message) => new VaultFormatException("Not a Bitwarden export: " + message);
}
