using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services.KeePass;
using TerminalManager.Services.VaultImport;

namespace TerminalManager.Services;

/// <summary>
/// Reads connections and credentials out of other tools' files (SSH config, PuTTY, .rdp and
/// .vnc files, WinSCP, mRemoteNG, Remote Desktop Manager CSV, Royal TS JSON, KeePass,
/// 1Password, Bitwarden) into one <see cref="ImportResult"/>, which the main view model writes
/// into the database. Nothing here writes to the database except the folder colours.
/// </summary>
public sealed class ImportService
{
    /// <summary>Where an import comes from (the Tag of the source buttons in the import window).</summary>
    public enum Source
    {
        BraromexBackup,
        SshConfig,
        Putty,
        RdpFolder,
        VncFolder,
        WinScp,
        MRemoteNg,
        RdmCsv,
        RoyalTsJson,
        KeePass,
        OnePassword,
        Bitwarden,
    }

    /// <summary>A connection read from a file. Keys tie it to a credential and a jump host of the same import.</summary>
    public sealed record ImportedClient(Client Client, string? CredentialKey, string? Key, string? JumpHostKey);

    /// <summary>A credential read from a file, under the key connections and folders refer to it by.</summary>
    public sealed record ImportedCredential(string Key, Credential Credential);

    /// <summary>Everything one import read.</summary>
    public sealed class ImportResult
    {
        public List<ImportedClient> Clients { get; } = new();
        public List<ImportedCredential> Credentials { get; } = new();
        public List<Snippet> Snippets { get; } = new();
        /// <summary>
        /// The folder sets and maps compare paths ignoring case, so "Prod" and "prod" are one
        /// folder.
        /// </summary>
        public ISet<string> ClientFolders { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public ISet<string> CredentialFolders { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Folder path to the key of the credential the folder's connections use.</summary>
        public Dictionary<string, string> FolderCredentialKeys { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> ClientFolderColors { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> CredentialFolderColors { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Rows of the file that could not be imported.</summary>
        public int SkippedRows { get; set; }
        public int ClientCount => Clients.Count;
        public int CredentialCount => Credentials.Count;
    }

    /// <summary>Largest file an import reads.</summary>
    private const long MaxImportFileBytes = 256L << 20;

    /// <summary>Most characters all folder paths of one import may hold together.</summary>
    private const long MaxFolderChars = 128L * 1024 * 1024;

    /// <summary>
    /// One running character total per folder set, kept only while the set itself is alive; each
    /// new ImportResult starts at zero.
    /// </summary>
    private static readonly ConditionalWeakTable<ISet<string>, StrongBox<long>> FolderCharges = new();

    public static string DefaultSshConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "config");

    public static string DefaultMRemoteNgPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "mRemoteNG", "confCons.xml");

    // ---------------------------------------------------------------- vaults

    internal static ImportResult ImportKeePass(string path, string? password, string? keyFile,
        KeePassBareHostRule rule, CancellationToken cancellation = default)
    {
        var entries = KeePassImport.Read(path, password, keyFile, cancellation);
        return KeePassImport.Map(entries, rule, "keepass-import", "KeePass", cancellation);
    }

    internal static ImportResult ImportOnePassword(string path, KeePassBareHostRule rule, CancellationToken cancellation = default) =>
        OnePasswordImport.Read(path, rule, cancellation);

    internal static ImportResult ImportBitwarden(string path, string? password, KeePassBareHostRule rule,
        CancellationToken cancellation = default) =>
        BitwardenImport.Read(path, password, rule, cancellation);

    // ---------------------------------------------------------------- SSH config

    /// <summary>
    /// The Host blocks of an OpenSSH client config; patterns with wildcards are settings for
    /// other hosts, not hosts. ProxyJump to another block becomes its jump host.
    /// </summary>
    public static ImportResult ImportSshConfig(string path)
    {
        var result = new ImportResult();
        // Blocks in file order; keywords before the first Host or Match line belong to no block
        // and are not imported.
        var blocks = new List<(List<string> Aliases, Dictionary<string, string> Values)>();
        foreach (var raw in ReadLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var (key, value) = SplitSshLine(line);
            // A line that starts with "=" has no keyword and is passed over.
            if (key.Length == 0) continue;
            if (key.Equals("Host", StringComparison.OrdinalIgnoreCase))
            {
                // Host patterns are space separated; "Host a b" gives two aliases sharing one
                // block's settings.
                blocks.Add((value.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList(),
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)));
                continue;
            }
            if (key.Equals("Match", StringComparison.OrdinalIgnoreCase))
            {
                // Match opens a block with no aliases, so its keywords are absorbed and yield no
                // connection.
                blocks.Add(([], new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)));
                continue;
            }
            // The first value of a keyword wins, as in ssh itself.
            if (blocks.Count > 0) blocks[^1].Values.TryAdd(key, value);
        }
        foreach (var (aliases, values) in blocks)
        {
            foreach (var alias in aliases)
            {
                // "!" marks a negated pattern, not a host name.
                if (alias.IndexOfAny(['*', '?', '!']) >= 0) continue;
                // HostName falls back to the alias itself; a missing or unreadable Port gives 22.
                var client = new Client
                {
                    Name = alias,
                    Type = "ssh",
                    Host = values.GetValueOrDefault("HostName", alias),
                    Port = ParsePort(values.GetValueOrDefault("Port"), 22),
                    Username = values.GetValueOrDefault("User", ""),
                };
                // Only the first IdentityFile is kept, since each keyword keeps its first value;
                // quotes are stripped and a leading "~" is expanded.
                if (values.TryGetValue("IdentityFile", out var identity))
                {
                    client.SshAuthMethod = "key";
                    client.SshPrivateKeyPath = ExpandHome(identity.Trim('"'));
                }
                // ProxyJump "none" means no jump host; a list "a,b" keeps only its first hop.
                string? jump = values.TryGetValue("ProxyJump", out var pj) && !pj.Equals("none", StringComparison.OrdinalIgnoreCase)
                    ? pj.Split(',')[0].Trim() : null;
                // user@host:port of a jump host is reduced to the alias it may name.
                if (jump != null) jump = jump.Split('@')[^1].Split(':')[0];
                // The alias is the key, so another block's ProxyJump can find this connection by
                // name.
                result.Clients.Add(new ImportedClient(client, null, alias, jump));
            }
        }
        // A jump host named in a config must be a connection of its own to be used as one.
        var keys = result.Clients.Select(c => c.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // "ProxyJump admin@bastion:2222" keys "bastion"; a key that names no imported alias is
        // dropped, and one that does marks the first connection with that key as a jump host.
        for (int i = 0; i < result.Clients.Count; i++)
        {
            var c = result.Clients[i];
            if (c.JumpHostKey != null && !keys.Contains(c.JumpHostKey))
                result.Clients[i] = c with { JumpHostKey = null };
            else if (c.JumpHostKey != null)
                result.Clients.First(x => string.Equals(x.Key, c.JumpHostKey, StringComparison.OrdinalIgnoreCase)).Client.SshIsJumpHost = true;
        }
        return result;
    }

    /// <summary>
    /// Splits at the first space, tab or "=": "Port=22", "Port 22" and "Port = 22" all give
    /// ("Port", "22"); a keyword alone gives an empty value.
    /// </summary>
    private static (string Key, string Value) SplitSshLine(string line)
    {
        int at = line.IndexOfAny([' ', '\t', '=']);
        if (at < 0) return (line, "");
        var key = line[..at];
        var value = line[at..].TrimStart(' ', '\t', '=').Trim();
        return (key, value);
    }

    /// <summary>
    /// Only "~/" and "~\" are expanded; a bare "~" or "~user/..." stays as written.
    /// </summary>
    private static string ExpandHome(string path) =>
        path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith("~\\", StringComparison.Ordinal)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path[2..])
            : path;

    // ---------------------------------------------------------------- PuTTY

    /// <summary>PuTTY's saved sessions, from the current Windows user's registry.</summary>
    public static ImportResult ImportPutty()
    {
        var result = new ImportResult();
        // PuTTY sessions live in the Windows registry, so elsewhere the result is empty.
        if (!OperatingSystem.IsWindows()) return result;
        using var sessions = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\SimonTatham\PuTTY\Sessions");
        // No sessions key means nothing to import, and nothing counts as skipped.
        if (sessions == null) return result;
        foreach (var keyName in sessions.GetSubKeyNames())
        {
            using var s = sessions.OpenSubKey(keyName);
            if (s == null) continue;
            var host = s.GetValue("HostName") as string ?? "";
            // A session with no Protocol value is read as SSH; any protocol other than ssh, telnet
            // and serial is skipped.
            var protocol = (s.GetValue("Protocol") as string ?? "ssh").ToLowerInvariant();
            var type = protocol switch { "ssh" => "ssh", "telnet" => "telnet", "serial" => "serial", _ => null };
            // Session key names are URL-escaped: "My%20Server" becomes "My Server".
            var name = Uri.UnescapeDataString(keyName);
            // Serial sessions need no host, every other kind does; "Default Settings" is PuTTY's
            // template, not a session.
            if (type == null || (type != "serial" && host.Length == 0) || name == "Default Settings")
            {
                result.SkippedRows++;
                continue;
            }
            // For serial the host holds the serial line and the port holds the speed; a network
            // port outside 1..65535 falls back to the type's default.
            var client = new Client
            {
                Name = name,
                Type = type,
                Host = type == "serial" ? s.GetValue("SerialLine") as string ?? "" : host,
                Port = type == "serial"
                    ? s.GetValue("SerialSpeed") is int speed ? speed : Client.DefaultPort("serial")
                    : s.GetValue("PortNumber") is int port && port is > 0 and <= 65535 ? port : Client.DefaultPort(type),
                Username = s.GetValue("UserName") as string ?? "",
            };
            // An empty key file path leaves the default authentication.
            if (s.GetValue("PublicKeyFile") is string keyFile && keyFile.Length > 0)
            {
                client.SshAuthMethod = "key";
                client.SshPrivateKeyPath = keyFile;
            }
            result.Clients.Add(new ImportedClient(client, null, null, null));
        }
        return result;
    }

    // ---------------------------------------------------------------- .rdp / .vnc files

    /// <summary>Every .rdp file of a folder (not its subfolders), one connection each.</summary>
    public static ImportResult ImportRdpFolder(string dir)
    {
        var result = new ImportResult();
        // Name order, ignoring case, so the connections come out in the same order each time.
        foreach (var file in Directory.EnumerateFiles(dir, "*.rdp").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in ReadLines(file))
            {
                // name:type:value — the value may itself hold colons.
                var parts = line.Split(':', 3);
                // "full address:s:host:3390" splits into "full address", "s" and "host:3390"; the
                // first line of a name wins.
                if (parts.Length == 3) values.TryAdd(parts[0].Trim(), parts[2].Trim());
            }
            // The alternate address is used only when "full address" is missing altogether; a
            // present but empty one leads to a skipped file.
            var address = values.GetValueOrDefault("full address") ?? values.GetValueOrDefault("alternate full address");
            if (string.IsNullOrWhiteSpace(address))
            {
                result.SkippedRows++;
                continue;
            }
            // Port 3389 when the address names none.
            var (host, port) = SplitHostPort(address, 3389);
            var user = values.GetValueOrDefault("username", "");
            string? domain = null;
            // Splits at the first backslash: "CORP\admin" gives domain "CORP" and user "admin".
            if (user.Contains('\\'))
            {
                domain = user[..user.IndexOf('\\')];
                user = user[(user.IndexOf('\\') + 1)..];
            }
            var client = new Client
            {
                Name = Path.GetFileNameWithoutExtension(file),
                Type = "rdp",
                Host = host,
                Port = port,
                Username = user,
            };
            // A non-empty domain line beats the domain taken from the user name.
            client.Rdp.Domain = values.GetValueOrDefault("domain") is { Length: > 0 } d ? d : domain;
            result.Clients.Add(new ImportedClient(client, null, null, null));
        }
        return result;
    }

    /// <summary>Every .vnc file of a folder: "[connection] host= port=" or "Host=host:port".</summary>
    public static ImportResult ImportVncFolder(string dir)
    {
        var result = new ImportResult();
        foreach (var file in Directory.EnumerateFiles(dir, "*.vnc").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in ReadLines(file))
            {
                // Only lines with a name before "=" count, so a "[connection]" header is ignored.
                int eq = line.IndexOf('=');
                if (eq > 0) values.TryAdd(line[..eq].Trim(), line[(eq + 1)..].Trim());
            }
            if (!values.TryGetValue("host", out var address) || address.Length == 0)
            {
                result.SkippedRows++;
                continue;
            }
            // "host::5901" names the port after a double colon; otherwise "host:port", with 5900
            // when none is given.
            var (host, port) = address.Contains("::")
                ? (address[..address.IndexOf("::", StringComparison.Ordinal)],
                    ParsePort(address[(address.IndexOf("::", StringComparison.Ordinal) + 2)..], 5900))
                : SplitHostPort(address, 5900);
            // A separate port line overrides the address's port; if it does not parse, the
            // address's port stays.
            if (values.TryGetValue("port", out var p)) port = ParsePort(p, port);
            result.Clients.Add(new ImportedClient(new Client
            {
                Name = Path.GetFileNameWithoutExtension(file),
                Type = "vnc",
                Host = host,
                Port = port,
                Username = values.GetValueOrDefault("UserName", ""),
            }, null, null, null));
        }
        return result;
    }

    // ---------------------------------------------------------------- WinSCP

    /// <summary>The [Sessions\...] sections of a WinSCP.ini; a session's folder is the path in its name.</summary>
    public static ImportResult ImportWinScp(string path)
    {
        var result = new ImportResult();
        // The current session; null inside any other section, so that section's keys are ignored.
        string? session = null;
        var sessions = new List<(string Name, Dictionary<string, string> Values)>();
        foreach (var raw in ReadLines(path))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                var section = line[1..^1];
                // section[9..] drops the 9 characters of "Sessions\".
                session = section.StartsWith(@"Sessions\", StringComparison.OrdinalIgnoreCase) ? section[9..] : null;
                if (session != null) sessions.Add((session, new(StringComparer.OrdinalIgnoreCase)));
                continue;
            }
            int eq = line.IndexOf('=');
            // Keys are kept untrimmed as written, and the first occurrence wins.
            if (session != null && eq > 0) sessions[^1].Values.TryAdd(line[..eq], line[(eq + 1)..]);
        }
        foreach (var (encoded, values) in sessions)
        {
            // Session names are URL-escaped; after decoding, "/" separates the folder from the
            // name.
            var name = Uri.UnescapeDataString(encoded);
            if (!values.TryGetValue("HostName", out var host) || host.Length == 0 || name == "Default Settings")
            {
                result.SkippedRows++;
                continue;
            }
            // FSProtocol: 0 SCP, 1 SFTP with SCP fallback, 2 SFTP, 5 FTP; the rest (WebDAV, S3) has no connection type here.
            var type = values.GetValueOrDefault("FSProtocol", "2") switch
            {
                "0" or "1" or "2" => "ssh",
                "5" => "ftp",
                _ => null,
            };
            if (type == null)
            {
                result.SkippedRows++;
                continue;
            }
            // "Work/main" gives folder "Work" and name "main"; a leading "/" (index 0) gives no
            // folder, but the slash is still dropped from the name.
            var slash = name.LastIndexOf('/');
            var folder = slash > 0 ? NormalizeFolder(name[..slash]) : null;
            var client = new Client
            {
                Name = slash >= 0 ? name[(slash + 1)..] : name,
                Type = type,
                Host = host,
                Port = ParsePort(values.GetValueOrDefault("PortNumber"), Client.DefaultPort(type)),
                Username = Uri.UnescapeDataString(values.GetValueOrDefault("UserName", "")),
                Group = folder,
            };
            if (values.TryGetValue("PublicKeyFile", out var keyFile) && keyFile.Length > 0)
            {
                client.SshAuthMethod = "key";
                client.SshPrivateKeyPath = Uri.UnescapeDataString(keyFile);
            }
            result.Clients.Add(new ImportedClient(client, null, null, null));
            // Each folder prefix new to the set is charged against the import's folder-name
            // budget.
            if (folder != null) AddFolderWithAncestors(result.ClientFolders, folder);
        }
        return result;
    }

    // ---------------------------------------------------------------- mRemoteNG

    /// <summary>
    /// The Node tree of an mRemoteNG confCons.xml: containers become folders, connections
    /// connections. Saved passwords stay behind (they are sealed by mRemoteNG).
    /// </summary>
    public static ImportResult ImportMRemoteNg(string path)
    {
        var result = new ImportResult();
        XDocument doc;
        // The file is size-checked before parsing; a file with a DTD throws rather than loads, and
        // no external resource is resolved.
        using (var stream = OpenImportFile(path))
        using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            doc = XDocument.Load(reader);
        if (doc.Root == null) return result;
        // A fully encrypted file has no readable Node tree; it is refused rather than imported as
        // empty.
        if (string.Equals((string?)doc.Root.Attribute("FullFileEncryption"), "true", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(LocalizationService.T("This mRemoteNG file is fully encrypted. Save it again in mRemoteNG without full file encryption, then import it."));
        // Top-level nodes have no folder (null).
        Walk(doc.Root, null);
        return result;

        void Walk(XElement parent, string? folder)
        {
            foreach (var node in parent.Elements("Node"))
            {
                var name = (string?)node.Attribute("Name") ?? "";
                if (string.Equals((string?)node.Attribute("Type"), "Container", StringComparison.OrdinalIgnoreCase))
                {
                    // An empty container name adds no level, so its contents stay in the enclosing
                    // folder; a name holding "\" adds several levels.
                    var sub = NormalizeFolder(folder == null ? name : folder + "\\" + name);
                    if (sub != null) AddFolderWithAncestors(result.ClientFolders, sub);
                    Walk(node, sub ?? folder);
                    continue;
                }
                // A missing protocol or one not listed here leads to a skipped node.
                var type = ((string?)node.Attribute("Protocol") ?? "").ToUpperInvariant() switch
                {
                    "RDP" => "rdp",
                    "SSH1" or "SSH2" => "ssh",
                    "TELNET" => "telnet",
                    "VNC" => "vnc",
                    "HTTP" or "HTTPS" => "web",
                    _ => null,
                };
                var host = (string?)node.Attribute("Hostname") ?? "";
                if (type == null || host.Length == 0)
                {
                    result.SkippedRows++;
                    continue;
                }
                var client = new Client
                {
                    Name = name,
                    Type = type,
                    Host = type == "web" ? ((string?)node.Attribute("Protocol"))!.ToLowerInvariant() + "://" + host : host,
                    Port = ParsePort((string?)node.Attribute("Port"), Client.DefaultPort(type)),
                    Username = (string?)node.Attribute("Username") ?? "",
                    Group = folder,
                    Notes = (string?)node.Attribute("Descr") is { Length: > 0 } d ? d : null,
                };
                if (type == "rdp" && (string?)node.Attribute("Domain") is { Length: > 0 } domain) client.Rdp.Domain = domain;
                result.Clients.Add(new ImportedClient(client, null, null, null));
            }
        }
    }

    // ---------------------------------------------------------------- RDM CSV

    /// <summary>A Remote Desktop Manager entry-list CSV, by its header names.</summary>
    public static ImportResult ImportRdmCsv(string path)
    {
        var result = new ImportResult();
        // Row 0 is the header; columns are found by name, not position.
        var rows = KeePassCsv.ParseRfc4180(ReadText(path));
        if (rows.Count == 0) return result;
        var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // A repeated header name keeps its first column.
        for (int i = 0; i < rows[0].Count; i++) columns.TryAdd(rows[0][i].Trim(), i);
        // The first listed name whose column exists and holds a non-empty value wins; a short row
        // gives "" instead of throwing.
        string Field(List<string> r, params string[] names)
        {
            foreach (var n in names)
                if (columns.TryGetValue(n, out var i) && i < r.Count && r[i].Length > 0) return r[i];
            return "";
        }
        if (!columns.ContainsKey("Host") && !columns.ContainsKey("Name"))
            throw new InvalidOperationException(LocalizationService.T("This is not a Remote Desktop Manager CSV export."));
        foreach (var r in rows.Skip(1))
        {
            // A blank line parses as one empty field and is passed over without counting as
            // skipped.
            if (r.Count == 1 && r[0].Length == 0) continue;
            var kind = Field(r, "ConnectionType", "Type").ToLowerInvariant();
            // The first match wins, so order matters: "SFTP" becomes ftp, and a kind naming both
            // rdp and ssh becomes rdp.
            var type = kind switch
            {
                var k when k.Contains("rdp") || k.Contains("remote desktop") => "rdp",
                var k when k.Contains("ssh") || k.Contains("shell") => "ssh",
                var k when k.Contains("telnet") => "telnet",
                var k when k.Contains("vnc") => "vnc",
                var k when k.Contains("ftp") => "ftp",
                var k when k.Contains("web") => "web",
                _ => null,
            };
            var host = Field(r, "Host", "HostName", "Computer");
            if (type == null || host.Length == 0)
            {
                result.SkippedRows++;
                continue;
            }
            // Slashes become backslashes, so "A/B" becomes the nested folder "A\B".
            var folder = NormalizeFolder(Field(r, "Group", "Folder").Replace('/', '\\'));
            // A row without a name is named after its host; the password is kept only when
            // non-empty.
            var client = new Client
            {
                Name = Field(r, "Name") is { Length: > 0 } n ? n : host,
                Type = type,
                Host = host,
                Port = ParsePort(Field(r, "Port"), Client.DefaultPort(type)),
                Username = Field(r, "Username", "UserName", "User name"),
                Password = Field(r, "Password") is { Length: > 0 } pw ? pw : null,
                Group = folder,
                Notes = Field(r, "Description", "Notes") is { Length: > 0 } notes ? notes : null,
            };
            if (type == "rdp" && Field(r, "Domain") is { Length: > 0 } domain) client.Rdp.Domain = domain;
            result.Clients.Add(new ImportedClient(client, null, null, null));
            if (folder != null) AddFolderWithAncestors(result.ClientFolders, folder);
        }
        return result;
    }

    // ---------------------------------------------------------------- Royal TS JSON

    /// <summary>A Royal TS JSON export: an array (or "Objects") of connection objects.</summary>
    public static ImportResult ImportFile(string path)
    {
        var result = new ImportResult();
        JsonDocument doc;
        // Malformed JSON becomes an InvalidOperationException with a localized message, the same
        // type the other imports throw for a wrong file.
        try { doc = JsonDocument.Parse(ReadText(path)); }
        catch (JsonException ex) { throw new InvalidOperationException(LocalizationService.T("This is not a Royal TS JSON export: {0}", ex.Message), ex); }
        using (doc)
        {
            // The root is the array itself or an object with an "Objects" array; anything else
            // leaves default, whose kind is Undefined, and is refused.
            var items = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement
                : doc.RootElement.TryGetProperty("Objects", out var objects) ? objects : default;
            if (items.ValueKind != JsonValueKind.Array)
                throw new InvalidOperationException(LocalizationService.T("This is not a Royal TS JSON export."));
            foreach (var o in items.EnumerateArray())
            {
                // Strings come back as they are, numbers as their JSON text (a numeric Port 22
                // gives "22"); any other kind gives "" at once, without trying the later names.
                string S(params string[] names)
                {
                    foreach (var n in names)
                        if (o.TryGetProperty(n, out var v))
                            return v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : "";
                    return "";
                }
                var kind = S("Type", "ObjectType").ToLowerInvariant();
                // The first match wins, so order matters: "RemoteDesktopConnection" becomes rdp.
                var type = kind switch
                {
                    var k when k.Contains("remotedesktop") || k.Contains("rdp") || k.Contains("rds") => "rdp",
                    var k when k.Contains("vnc") => "vnc",
                    var k when k.Contains("web") => "web",
                    var k when k.Contains("ftp") || k.Contains("filetransfer") => "ftp",
                    var k when k.Contains("terminal") || k.Contains("ssh") => "ssh",
                    _ => null,
                };
                var host = S("URI", "ComputerName", "Host");
                if (type == null || host.Length == 0)
                {
                    // Folder objects carry no host and are expected; only other unusable entries
                    // count as skipped.
                    if (!kind.Contains("folder")) result.SkippedRows++;
                    continue;
                }
                // The path may use "/" or "\"; both give nested folders.
                var folder = NormalizeFolder(S("Path", "Folder").Replace('/', '\\'));
                var client = new Client
                {
                    Name = S("Name") is { Length: > 0 } n ? n : host,
                    Type = type,
                    Host = host,
                    Port = ParsePort(S("Port"), Client.DefaultPort(type)),
                    Username = S("Username", "CredentialUsername"),
                    Password = S("Password", "CredentialPassword") is { Length: > 0 } pw ? pw : null,
                    Group = folder,
                    Notes = S("Description", "Notes") is { Length: > 0 } notes ? notes : null,
                };
                result.Clients.Add(new ImportedClient(client, null, null, null));
                if (folder != null) AddFolderWithAncestors(result.ClientFolders, folder);
            }
        }
        return result;
    }

    // ---------------------------------------------------------------- shaping

    /// <summary>
    /// The rows a person ticked, placed under <paramref name="targetFolder"/>. The credentials
    /// that ticked connections use come along even when not ticked themselves, and the loaded
    /// folder credentials and colours follow the folders that are still there.
    /// </summary>
    public static ImportResult BuildFiltered(List<ImportedClient> clients, List<ImportedCredential> credentials,
        List<ImportedCredential> allCredentials, string? targetFolder, ImportResult loaded)
    {
        // Null keeps each row in its own folder.
        var prefix = NormalizeFolder(targetFolder);
        // Target "Imported" and group "Prod\Web" give "Imported\Prod\Web"; a top-level row lands
        // in the target itself.
        string? Under(string? group)
        {
            var g = NormalizeFolder(group);
            return prefix == null ? g : g == null ? prefix : prefix + "\\" + g;
        }

        var result = new ImportResult();
        // A copy, so the extra credentials below are not added to the caller's list.
        var creds = credentials.ToList();
        // Folder credentials are matched against each connection's group before it is moved below;
        // after the move no loaded folder path would match.
        var wanted = clients.Select(c => c.CredentialKey).Where(k => k != null).ToHashSet(StringComparer.OrdinalIgnoreCase);
        wanted.UnionWith(loaded.FolderCredentialKeys
            .Where(kv => clients.Any(c => InFolder(c.Client.Group, kv.Key))).Select(kv => kv.Value));
        // A wanted credential that was not ticked is added once, matching keys while ignoring
        // case.
        foreach (var extra in allCredentials)
            if (wanted.Contains(extra.Key) && !creds.Any(c => string.Equals(c.Key, extra.Key, StringComparison.OrdinalIgnoreCase)))
                creds.Add(extra);

        var credFolderMap = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in creds)
        {
            // Group is changed on the shared object itself; rows passed through here twice would
            // be prefixed twice.
            var original = c.Credential.Group;
            c.Credential.Group = Under(original);
            if (original != null) credFolderMap[NormalizeFolder(original) ?? ""] = c.Credential.Group;
            result.Credentials.Add(c);
            if (c.Credential.Group != null) AddFolderWithAncestors(result.CredentialFolders, c.Credential.Group);
        }
        var clientFolderMap = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in clients)
        {
            var original = c.Client.Group;
            c.Client.Group = Under(original);
            if (original != null) clientFolderMap[NormalizeFolder(original) ?? ""] = c.Client.Group;
            result.Clients.Add(c);
            if (c.Client.Group != null) AddFolderWithAncestors(result.ClientFolders, c.Client.Group);
        }
        // The target folder is listed in a tree only when something landed in that tree.
        if (prefix != null && result.ClientCount > 0) AddFolderWithAncestors(result.ClientFolders, prefix);
        if (prefix != null && result.CredentialCount > 0) AddFolderWithAncestors(result.CredentialFolders, prefix);

        // A folder credential carries over only when the credential is part of this import and its
        // moved folder still holds a connection.
        var keys = result.Credentials.Select(c => c.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (folder, key) in loaded.FolderCredentialKeys)
            if (keys.Contains(key) && Under(folder) is { } moved && result.ClientFolders.Contains(moved))
                result.FolderCredentialKeys[moved] = key;
        foreach (var (folder, color) in loaded.ClientFolderColors)
            if (Under(folder) is { } moved && result.ClientFolders.Contains(moved))
                result.ClientFolderColors[moved] = color;
        foreach (var (folder, color) in loaded.CredentialFolderColors)
            if (Under(folder) is { } moved && result.CredentialFolders.Contains(moved))
                result.CredentialFolderColors[moved] = color;
        // Snippets come along in full; ticks do not filter them.
        result.Snippets.AddRange(loaded.Snippets);
        return result;

        // "A" holds "A" and "A\B" but not "AB".
        static bool InFolder(string? group, string folder) =>
            group != null && (string.Equals(group, folder, StringComparison.OrdinalIgnoreCase)
                              || group.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Gives the imported folders their colours, where the folder now exists.</summary>
    public static void ApplyFolderColors(DatabaseService db, FolderTreeKind tree, IReadOnlyDictionary<string, string> colors,
        ISet<string> folders, Func<string, bool> exists)
    {
        // Only folders of this import that exist now get a colour; a refused colour is logged and
        // the loop goes on, while any other exception stops it.
        foreach (var (folder, color) in colors)
        {
            if (!folders.Contains(folder) || !exists(folder)) continue;
            try { db.SetFolderColor(tree, folder, color); }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                AppLog.Write("import", $"folder colour of {folder} not set: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Charges <paramref name="chars"/> characters of folder path to the import that fills
    /// <paramref name="target"/>; past the budget the whole import is refused.
    /// </summary>
    public static void ChargeFolderPrefix(ISet<string> target, int chars)
    {
        // The lock makes concurrent charges against one set add up.
        var box = FolderCharges.GetValue(target, _ => new StrongBox<long>());
        lock (box)
        {
            box.Value += chars;
            // The budget is 128 × 1024 × 1024 = 134,217,728 characters; the total stays above it
            // after the throw, so every later charge to the same set throws too.
            if (box.Value > MaxFolderChars)
                throw new InvalidOperationException(LocalizationService.T("This file has more folder names than can be imported. Nothing was imported."));
        }
    }

    /// <summary>Adds a folder path and each folder above it.</summary>
    internal static void AddFolderWithAncestors(ISet<string> target, string? path)
    {
        path = NormalizeFolder(path);
        if (path == null) return;
        var current = "";
        // "A\B\C" adds "A", "A\B" and "A\B\C"; only prefixes new to the set are charged, here 1 +
        // 3 + 5 = 9 characters.
        foreach (var part in path.Split('\\'))
        {
            current = current.Length == 0 ? part : current + "\\" + part;
            if (target.Add(current)) ChargeFolderPrefix(target, current.Length);
        }
    }

    /// <summary>A folder path with backslashes, no empty or padded parts; null for the top level.</summary>
    internal static string? NormalizeFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Only backslash separates parts: " A \\ B\" gives "A\B", and a path of only separators
        // and spaces gives null.
        var parts = path.Split('\\', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 0 ? null : string.Join("\\", parts);
    }

    // ---------------------------------------------------------------- files

    /// <summary>Refuses what is not a plain file: devices, pipes, folders.</summary>
    public static void RefuseSpecialFile(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
            throw new FileNotFoundException(LocalizationService.T("The file was not found."), path);
        // Refuses device or folder attributes, "\\.\" device paths and GLOBALROOT paths, and on
        // other systems anything that resolves under /dev or /proc.
        if ((info.Attributes & (FileAttributes.Device | FileAttributes.Directory)) != 0
            || path.StartsWith(@"\\.\", StringComparison.Ordinal) || path.StartsWith(@"\\?\GLOBALROOT", StringComparison.OrdinalIgnoreCase)
            || (!OperatingSystem.IsWindows() && IsUnixSpecial(path)))
            throw new InvalidOperationException(LocalizationService.T("This is not a file that can be imported."));
    }

    /// <summary>A plain file, not larger than an import reads.</summary>
    public static void RequireSaneImportFile(string path)
    {
        RefuseSpecialFile(path);
        // The limit is 256L << 20 = 268,435,456 bytes.
        if (new FileInfo(path).Length > MaxImportFileBytes)
            throw new InvalidOperationException(LocalizationService.T("The file is larger than the import limit."));
    }

    private static bool IsUnixSpecial(string path)
    {
        // Follows the whole link chain, so a link into /dev is caught; a path that is not a link
        // is checked as given.
        var link = new FileInfo(path).ResolveLinkTarget(returnFinalTarget: true);
        var target = link?.FullName ?? path;
        return target.StartsWith("/dev/", StringComparison.Ordinal) || target.StartsWith("/proc/", StringComparison.Ordinal);
    }

    private static FileStream OpenImportFile(string path)
    {
        RequireSaneImportFile(path);
        // Other readers may open the file meanwhile, but no writer.
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    private static string ReadText(string path)
    {
        using var stream = OpenImportFile(path);
        // A byte order mark picks the encoding; without one UTF-8 is assumed.
        using var reader = new StreamReader(stream, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The whole file is read first, then split on "\n" with a trailing "\r" dropped, so both line
    /// ends work.
    /// </summary>
    private static IEnumerable<string> ReadLines(string path) =>
        ReadText(path).Split('\n').Select(l => l.TrimEnd('\r'));

    private static (string Host, int Port) SplitHostPort(string address, int fallback)
    {
        address = address.Trim();
        // "[::1]:2222" gives ("::1", 2222); "[::1]" alone gives the fallback port. Without a
        // closing bracket the address is read below.
        if (address.StartsWith('['))
        {
            int close = address.IndexOf(']');
            if (close > 0)
                return (address[1..close], close + 2 < address.Length && address[close + 1] == ':' ? ParsePort(address[(close + 2)..], fallback) : fallback);
        }
        // Only a single colon splits: "host:3390" gives ("host", 3390), while a bare IPv6 address
        // or a leading colon keeps the whole text and the fallback port.
        int colon = address.LastIndexOf(':');
        return colon > 0 && address.IndexOf(':') == colon
            ? (address[..colon], ParsePort(address[(colon + 1)..], fallback))
            : (address, fallback);
    }

    /// <summary>
    /// Blank, non-numeric or out-of-range text (outside 1..65535) gives the fallback; surrounding
    /// spaces are allowed.
    /// </summary>
    private static int ParsePort(string? text, int fallback) =>
        int.TryParse(text?.Trim(), out var p) && p is > 0 and <= 65535 ? p : fallback;
}
