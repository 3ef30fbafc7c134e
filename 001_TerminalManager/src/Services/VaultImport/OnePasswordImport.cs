using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using TerminalManager.Services.KeePass;

namespace TerminalManager.Services.VaultImport;

// Reads a .1pux export or a 1Password CSV into the neutral KeePassEntry.
// A .1pux is a zip holding export.data; everything we want is in it.
// Spec: https://support.1password.com/1pux-format/
//
// A section field's value is a wrapper holding one populated member; the
// member's name is the field's kind. A category the list below does not hold
// is a category FenneNex does not know, and its items are counted as unsupported.
internal static class OnePasswordImport
{
    public const string Tag = "1password-import";
    public const string SourceName = "1Password";

    // Categories read as entries; every other item is marked unsupported.
    private static readonly HashSet<string> EntryCategories = new(StringComparer.Ordinal)
    {
        "001", "005", "110", "102", "112", "109", "111",
    };

    // Categories that carry credentials only: no URL of theirs becomes the
    // entry's primary URL, and section fields are not searched for one.
    private static readonly HashSet<string> CredentialOnlyCategories = new(StringComparer.Ordinal)
    {
        "005", "102", "109", "111",
    };

    private const string SshKeyCategory = "114";

    public static ImportService.ImportResult Read(
        string path,
        KeePassBareHostRule rule,
        System.Threading.CancellationToken cancellation = default)
    {
        ImportService.RequireSaneImportFile(path);
        // Everything cooperative before the parse: a large export is a real
        // stretch of inflate and parse for a caller who already hit Cancel.
        cancellation.ThrowIfCancellationRequested();
        // The first two bytes decide the format, so a renamed file is still read by what it holds.
        var entries = Detect(path) == OnePasswordFormat.Pux
            ? ReadPux(File.ReadAllBytes(path))
            : ReadCsv(KeePassImport.ReadText(path, NotUtf8));
        cancellation.ThrowIfCancellationRequested();
        return KeePassImport.Map(entries, rule, Tag, SourceName, cancellation);
    }

    // ---------------------------------------------------------------- detect

    public static OnePasswordFormat Detect(string path)
    {
        ImportService.RequireSaneImportFile(path);
        Span<byte> magic = stackalloc byte[2];
        int read;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            read = stream.Read(magic);
        // A zip is recognised by its PK signature; the archive is opened only to confirm
        // export.data is present, and any other PK file is refused instead of being tried as CSV.
        if (read == 2 && magic[0] == 'P' && magic[1] == 'K')
        {
            try
            {
                using var archive = ZipFile.OpenRead(path);
                if (archive.GetEntry("export.data") != null)
                    return OnePasswordFormat.Pux;
            }
            catch (InvalidDataException)
            {
                // PK but not a zip: fall through to the unsupported answer.
            }
            throw new VaultFormatException("Not a 1Password export: a zip archive without export.data.");
        }
        // A CSV is recognised by its header line alone.
        if (CsvColumns(FirstLine(KeePassImport.ReadText(path, NotUtf8))) != null)
            return OnePasswordFormat.Csv;
        throw new VaultFormatException("Not a 1Password export: neither a .1pux archive nor a 1Password CSV.");
    }

    // ------------------------------------------------------------------ .1pux

    internal static List<KeePassEntry> ReadPux(byte[] bytes)
    {
        // The archive is read from the bytes already loaded, so the file is not opened a second
        // time between detection and reading.
        using var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        var entry = archive.GetEntry("export.data")
                    ?? throw new VaultFormatException("Not a 1Password export: no export.data in the archive.");
        // The size cap on the archive does not cap what it inflates into, and
        // ZipArchiveEntry.Length is the archive's to lie about: the inflated
        // bytes are counted as they arrive.
        const long maxExport = 64L * 1024 * 1024;
        // A declared length over the cap is refused before any inflating; a smaller one is still
        // checked chunk by chunk below.
        if (entry.Length > maxExport)
            throw new VaultFormatException(
                "Not a 1Password export FenneNex will read: export.data is larger than the import limit.");
        using var inflated = new MemoryStream();
        try
        {
            using var text = entry.Open();
            var chunk = new byte[64 * 1024];
            int c;
            while ((c = text.Read(chunk, 0, chunk.Length)) > 0)
            {
                // Checked before the write, so the buffer never grows past 64 MiB: with 64 MiB
                // minus 10 bytes held, a 64 KiB chunk is refused.
                if (inflated.Length + c > maxExport)
                    throw new VaultFormatException(
                        "Not a 1Password export FenneNex will read: export.data inflates past the import limit.");
                inflated.Write(chunk, 0, c);
            }
        }
        catch (InvalidDataException e)
        {
            // A broken deflate stream surfaces as InvalidDataException and is reported as this
            // importer's format error with the library's reason attached.
            throw new VaultFormatException("Not a 1Password export: export.data cannot be read from the archive ("
                                           + e.Message + ").");
        }
        // GetBuffer, not ToArray(): ToArray would copy the whole export a
        // second time.
        JsonDocument document;
        try
        {
            // The cast to int is within range because the loop above holds the length to 64 MiB.
            document = JsonDocument.Parse(
                new ReadOnlyMemory<byte>(inflated.GetBuffer(), 0, (int)inflated.Length));
        }
        catch (JsonException e)
        {
            throw new VaultFormatException("Not a 1Password export: export.data is not JSON ("
                                           + e.Message + ").");
        }
        // The document owns pooled buffers; it is disposed only after every string has been copied
        // out into entries.
        using (document)
            return ReadExportData(document.RootElement);
    }

    internal static List<KeePassEntry> ReadExportData(JsonElement root)
    {
        var entries = new List<KeePassEntry>();
        if (!root.TryGetProperty("accounts", out var accounts) || accounts.ValueKind != JsonValueKind.Array)
            throw new VaultFormatException("Not a 1Password export: export.data has no accounts.");
        foreach (var account in accounts.EnumerateArray())
        {
            // Accounts without a vaults array, or that are not objects, are skipped without a
            // count.
            if (!TryArray(account, "vaults", out var vaults))
                continue;
            foreach (var vault in vaults.EnumerateArray())
            {
                if (vault.ValueKind != JsonValueKind.Object)
                    continue;
                var vaultName = vault.TryGetProperty("attrs", out var attrs) ? Str(attrs, "name") : "";
                if (!TryArray(vault, "items", out var items))
                    continue;
                foreach (var item in items.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                    {
                        // Counted as unsupported: an item that vanished
                        // without showing up in a count is data lost twice.
                        entries.Add(new KeePassEntry { Unsupported = true });
                        continue;
                    }
                    // Every object item yields exactly one entry, unsupported or not, so the
                    // caller's counts add up to the items in the export.
                    entries.Add(ReadItem(item, vaultName));
                }
            }
        }
        return entries;
    }

    internal static KeePassEntry ReadItem(JsonElement item, string vaultName)
    {
        var category = Str(item, "categoryUuid");
        // A missing or non-object overview or details becomes default, whose ValueKind is
        // Undefined; every later read checks for Object first.
        var overview = item.TryGetProperty("overview", out var o) && o.ValueKind == JsonValueKind.Object
            ? o : default;
        var details = item.TryGetProperty("details", out var d) && d.ValueKind == JsonValueKind.Object
            ? d : default;
        var entry = new KeePassEntry
        {
            Title = overview.ValueKind == JsonValueKind.Object ? Str(overview, "title") : "",
            Notes = details.ValueKind == JsonValueKind.Object ? Str(details, "notesPlain") : "",
            GroupPath = GroupOf(vaultName, overview),
        };
        var state = Str(item, "state");
        // Archived and trashed items are still imported, only marked as in the recycle bin.
        if (state == "archived" || state == "trashed")
            entry.InRecycleBin = true;            // kept, and visible as such

        bool isSshKey = category == SshKeyCategory;
        // The SSH key category is read even though it is not in EntryCategories; any other unknown
        // category returns with only title, notes, group and the recycle mark.
        if (!isSshKey && !EntryCategories.Contains(category))
        {
            entry.Unsupported = true;
            return entry;
        }

        // loginFields first: the only place a username provably belongs.
        if (details.ValueKind == JsonValueKind.Object && TryArray(details, "loginFields", out var logins))
        {
            foreach (var field in logins.EnumerateArray())
            {
                if (field.ValueKind != JsonValueKind.Object)
                    continue;
                var designation = Str(field, "designation");
                var value = Str(field, "value");
                // The spec writes "username"; a dump that reserialises it as
                // "USERNAME" would land every login in Extended fields.
                if (designation.Equals("username", StringComparison.OrdinalIgnoreCase)
                    && entry.UserName.Length == 0)
                    entry.UserName = value;
                else if (designation.Equals("password", StringComparison.OrdinalIgnoreCase)
                         && entry.Password.Length == 0)
                    entry.Password = value;
                else if (value.Length > 0)
                {
                    var key = Str(field, "name");
                    if (key.Length == 0)
                        continue;   // a value with no label is noise, not a field
                    // A concealed login field is a custom field whose name is also a protected name.
                    entry.CustomFields.Add(new KeyValuePair<string, string>(key, value));
                    if (Str(field, "fieldType") == "P")
                        entry.ProtectedFieldNames.Add(key);
                }
            }
        }
        // Runs after loginFields, so a login item's designated password always takes precedence
        // over details.password.
        if (entry.Password.Length == 0 && details.ValueKind == JsonValueKind.Object)
            entry.Password = Str(details, "password");   // a Password item's own value

        var urls = new List<string>();                   // spec order: primary first, unique
        if (overview.ValueKind == JsonValueKind.Object)
        {
            var primary = Str(overview, "url");
            if (primary.Length > 0)
                urls.Add(primary);
            if (TryArray(overview, "urls", out var all))
                foreach (var u in all.EnumerateArray())
                {
                    var href = u.ValueKind == JsonValueKind.Object ? Str(u, "url") : "";
                    // URLs are deduplicated ignoring case, so the same address differing only in
                    // case is listed once.
                    if (href.Length > 0 && !urls.Contains(href, StringComparer.OrdinalIgnoreCase))
                        urls.Add(href);
                }
        }

        // Section fields are read once into a list so that the passes below can share the Consumed
        // marks.
        var sections = ReadSectionFields(details);
        foreach (var f in sections)
        {
            // SSH key material is not a part of the field loop: its fields
            // are one item's key, not things to match by what they are called.
            if (f.Kind == "sshKey")
            {
                // Marked consumed even when the key wrapper is not an object, so it never
                // reappears as a blank custom field.
                ReadSshKey(entry, f.Value);
                f.Consumed = true;
                continue;
            }
            if (f.Text.Length == 0)
            {
                f.Consumed = true;                       // carries nothing worth a line
                continue;
            }
            if (f.Kind == "totp")
            {
                // Only the first TOTP is taken; any further one is left unconsumed and later
                // stored as a protected custom field.
                if (entry.Otp.Length == 0)
                {
                    entry.Otp = f.Text;                  // the otpauth URI
                    f.Consumed = true;
                }
                continue;
            }
            // Each role is taken at most once: a second field of the same
            // role stays a field of its own further down.
            if (entry.UserName.Length == 0
                && UserNameFieldIds.Contains(f.Id, StringComparer.OrdinalIgnoreCase))
            {
                entry.UserName = f.Text;
                f.Consumed = true;
            }
            else if (entry.Password.Length == 0
                     && PasswordFieldIds.Contains(f.Id, StringComparer.OrdinalIgnoreCase))
            {
                entry.Password = f.Text;
                f.Consumed = true;
            }
            else if (!CredentialOnlyCategories.Contains(category)
                     && UrlFieldIds.Contains(f.Id, StringComparer.OrdinalIgnoreCase)
                     && !urls.Contains(f.Text, StringComparer.OrdinalIgnoreCase))
            {
                urls.Add(f.Text);
                f.Consumed = true;
            }
        }

        // Still no password: the first concealed section field is taken.
        // Last resort, so an item with a real primary field never grows a
        // second password from a security question or a PIN listed further down.
        if (entry.Password.Length == 0 && !isSshKey)
        {
            // Section order decides which concealed field wins; fields already claimed above are
            // passed over.
            var concealed = sections.FirstOrDefault(f =>
                !f.Consumed && f.Kind == "concealed" && f.Text.Length > 0);
            if (concealed != null)
            {
                entry.Password = concealed.Text;
                concealed.Consumed = true;
            }
        }

        // The first URL is the entry's own and the rest become custom fields.
        // Credential-only items have no primary URL: every URL they carry is
        // a custom field.
        if (!CredentialOnlyCategories.Contains(category) && urls.Count > 0)
            entry.Url = urls[0];
        // Custom URL labels count from the whole list: with three URLs on a login, the second and
        // third become "URL 2" and "URL 3"; a credential-only item with one URL gets a plain
        // "URL".
        for (var i = CredentialOnlyCategories.Contains(category) ? 0 : 1; i < urls.Count; i++)
            entry.CustomFields.Add(new KeyValuePair<string, string>(
                urls.Count > 1 ? "URL " + (i + 1) : "URL", urls[i]));

        foreach (var f in sections.Where(f => !f.Consumed && f.Text.Length > 0))
        {
            // Section title when there is one, id when there is not: a blank
            // label row keeps its value.
            var label = f.Title.Length > 0 ? f.Title : f.Id;
            // Concealed and TOTP leftovers are custom fields whose label is also a protected name.
            entry.CustomFields.Add(new KeyValuePair<string, string>(label, f.Text));
            if (f.Kind is "concealed" or "totp")
                entry.ProtectedFieldNames.Add(label);
        }
        return entry;
    }

    // One section field: its id and title, and the single populated member of
    // its value wrapper, as kind, element and text.
    private sealed class SectionField
    {
        public string Id = "";
        public string Title = "";
        public string Kind = "";
        public string Text = "";
        public JsonElement Value;      // the wrapper's one member, for sshKey
        public bool Consumed;
    }

    private static List<SectionField> ReadSectionFields(JsonElement details)
    {
        var fields = new List<SectionField>();
        if (details.ValueKind != JsonValueKind.Object
            || !TryArray(details, "sections", out var sections))
            return fields;
        foreach (var section in sections.EnumerateArray())
        {
            if (section.ValueKind != JsonValueKind.Object)
                continue;
            if (!TryArray(section, "fields", out var sectionFields))
                continue;
            foreach (var field in sectionFields.EnumerateArray())
            {
                if (field.ValueKind != JsonValueKind.Object)
                    continue;
                var f = new SectionField
                {
                    Id = Str(field, "id"),
                    Title = Str(field, "title"),
                };
                // Only the first non-null member of the wrapper is taken; a wrapper whose members
                // are all null leaves Kind and Text empty.
                if (field.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Object)
                {
                    foreach (var member in value.EnumerateObject())
                    {
                        if (member.Value.ValueKind == JsonValueKind.Null)
                            continue;
                        f.Kind = member.Name;
                        f.Value = member.Value;
                        f.Text = ValueText(member.Name, member.Value);
                        break;
                    }
                }
                fields.Add(f);
            }
        }
        return fields;
    }

    // The text of a value wrapper's populated member, by its kind.
    internal static string ValueText(string kind, JsonElement value)
    {
        switch (kind)
        {
            case "email":
                return value.ValueKind == JsonValueKind.Object
                    ? Str(value, "email_address")
                    : "";
            case "address":
                if (value.ValueKind != JsonValueKind.Object)
                    return "";
                var parts = new[]
                {
                    Str(value, "street"), Str(value, "city"), Str(value, "state"),
                    Str(value, "zip"), Str(value, "country"),
                }.Where(p => p.Length > 0);
                return string.Join(", ", parts);
            case "date":
                // The bounds are 0001-01-01 and 9999-12-31 in Unix seconds; FromUnixTimeSeconds
                // throws outside them, so such values fall back to their raw text.
                if (value.ValueKind != JsonValueKind.Number
                    || !value.TryGetInt64(out var epoch) || epoch < -62135596800L || epoch > 253402300799L)
                    return value.ToString();      // not a number, or outside DateTimeOffset's own range
                return DateTimeOffset.FromUnixTimeSeconds(epoch)
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            case "monthYear":
                var date = value.ValueKind == JsonValueKind.Number ? value.GetRawText() : Str(value);
                // Six digits are a year and a month: printed as yyyy-MM.
                return date.Length == 6 ? date[..4] + "-" + date[4..] : date;
            case "sshKey":
                return "";                            // handled as a group in ReadItem
            default:
                // Strings as they are, numbers and booleans as written;
                // anything else carries no text.
                return value.ValueKind == JsonValueKind.String ? Str(value)
                    : value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False
                        ? value.GetRawText()
                        : "";
        }
    }

    // The private key comes from the wrapper itself, else from its metadata;
    // public key, fingerprint and key type come from the metadata.
    private static void ReadSshKey(KeePassEntry entry, JsonElement sshKey)
    {
        if (sshKey.ValueKind != JsonValueKind.Object)
            return;
        var metadata = sshKey.TryGetProperty("metadata", out var m) && m.ValueKind == JsonValueKind.Object
            ? m : default;
        var pem = Str(sshKey, "privateKey");
        if (pem.Length == 0 && metadata.ValueKind == JsonValueKind.Object)
            pem = Str(metadata, "privateKey");
        entry.PrivateKey = pem;
        if (metadata.ValueKind == JsonValueKind.Object)
        {
            entry.PublicKey = Str(metadata, "publicKey");
            var fingerprint = Str(metadata, "fingerprint");
            if (fingerprint.Length > 0)
                entry.CustomFields.Add(new KeyValuePair<string, string>("Fingerprint", fingerprint));
            var keyType = Str(metadata, "keyType");
            if (keyType.Length > 0)
                entry.CustomFields.Add(new KeyValuePair<string, string>("Key type", keyType));
        }
    }

    private static string GroupOf(string vaultName, JsonElement overview)
    {
        var group = vaultName.Trim();
        if (overview.ValueKind == JsonValueKind.Object && TryArray(overview, "tags", out var tags))
        {
            foreach (var t in tags.EnumerateArray())
            {
                // Only the first non-blank string tag is used, appended below the vault name; a
                // slash becomes a backslash so a tag like a/b nests as groups.
                var tag = (t.ValueKind == JsonValueKind.String ? t.GetString() : null)?.Trim() ?? "";
                if (tag.Length == 0)
                    continue;
                tag = tag.Replace('/', '\\');
                group = group.Length == 0 ? tag : group + "\\" + tag;
                break;
            }
        }
        return group;
    }

    // --------------------------------------------------------------- JSON bits

    private static bool TryArray(JsonElement element, string name, out JsonElement array)
    {
        if (element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out array)
            && array.ValueKind == JsonValueKind.Array)
            return true;
        array = default;
        return false;
    }

    private static string Str(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var v)
            ? Str(v) : "";

    private static string Str(JsonElement value)
        => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "",
            // Numbers and booleans as written; anything else is no text.
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
            _ => "",
        };

    // ---------------------------------------------------------------- errors

    // A text that cannot be decoded is reported as this importer's format error.
    private static Exception NotUtf8(string message)
        => new VaultFormatException("Not a 1Password export: " + message);

    // ------------------------------------------------------------------- csv

    // Section field ids that carry a username, a password or a URL.
    private static readonly string[] UserNameFieldIds = { "username", "pop_username", "admin_console_username" };
    private static readonly string[] PasswordFieldIds = { "password", "credential", "pop_password", "wireless_password" };
    private static readonly string[] UrlFieldIds = { "url", "website", "hostname", "server" };

    internal static List<KeePassEntry> ReadCsv(string text)
    {
        // Damaged quoting is reported as this importer's format error through the factory passed
        // in.
        var rows = KeePassCsv.ParseRfc4180(text, false,
            () => new VaultFormatException("Not a 1Password export: the CSV is damaged."));
        if (rows.Count == 0)
            throw new VaultFormatException("Not a 1Password export: empty CSV.");
        var columns = CsvColumns(rows[0])
                      ?? throw new VaultFormatException("Not a 1Password export: the CSV header is not 1Password's.");

        var entries = new List<KeePassEntry>();
        foreach (var row in rows.Skip(1))
        {
            // Rows with every cell blank are filler: skipped.
            if (row.All(c => c.Trim().Length == 0))
                continue;
            // Short rows give empty cells rather than throwing, and a column missing from the
            // header reads as empty.
            string Cell(string name) => columns.TryGetValue(name, out var i) && i < row.Count ? row[i] : "";
            var e = new KeePassEntry
            {
                Title = Cell("title"),
                UserName = Cell("username"),
                Password = Cell("password"),
                Url = Cell("url").Length > 0 ? Cell("url") : Cell("website"),
                Otp = Cell("otpauth"),
                Notes = Cell("notes"),
            };
            // Only the first tag becomes the group; the rest are dropped.
            var tags = Cell("tags").Split(new[] { ',', ';' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (tags.Length > 0)
                e.GroupPath = tags[0].Replace('/', '\\');
            if (IsTrue(Cell("archived")))
                e.InRecycleBin = true;
            // Other columns are not carried.
            entries.Add(e);
        }
        return entries;
    }

    // Case-insensitive header columns, ignoring a BOM and surrounding space,
    // or null when the header lacks a title, a URL column or a credential column.
    private static Dictionary<string, int> CsvColumns(List<string> header)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < header.Count; i++)
        {
            // The BOM is stripped so the first header name still matches when the text keeps its
            // byte order mark; the first of any duplicate column names wins.
            var name = header[i].Trim().TrimStart('\uFEFF');
            if (name.Length > 0)
                map.TryAdd(name, i);
        }
        // ContainsKey only: the indexer throws on a missing key.
        bool HasUrl() => map.ContainsKey("url") || map.ContainsKey("website");
        bool HasCredentials() => map.ContainsKey("username") || map.ContainsKey("password");
        return map.ContainsKey("title") && HasUrl() && HasCredentials() ? map : null;
    }

    private static Dictionary<string, int> CsvColumns(string firstLine)
    {
        // A leading brace or angle bracket is rejected early so a JSON or XML file is never parsed
        // as a CSV header.
        if (firstLine.Length == 0 || firstLine[0] == '{' || firstLine[0] == '<')
            return null;   // JSON or markup, not a CSV
        // The true argument parses the single header line, with no damage factory given.
        var parsed = KeePassCsv.ParseRfc4180(firstLine, true, null);
        return parsed.Count > 0 ? CsvColumns(parsed[0]) : null;
    }

    private static string FirstLine(string text)
    {
        // Only the first line is parsed, so detection does not run the whole file through the CSV
        // parser.
        var nl = text.IndexOfAny(new[] { '\r', '\n' });
        return (nl < 0 ? text : text[..nl]).Trim();
    }

    /// <summary>
    /// Only 1, true or yes count, ignoring case and surrounding space; anything else, blank
    /// included, leaves the item live.
    /// </summary>
    private static bool IsTrue(string value)
        => value.Trim() == "1" || value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)
                               || value.Trim().Equals("yes", StringComparison.OrdinalIgnoreCase);
}
