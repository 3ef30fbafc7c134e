using System.IO;
using System.Text;
using TerminalManager.Models;

namespace TerminalManager.Services.KeePass;

/// <summary>
/// Reads KeePass files (KDBX 3/4, KeePass 1.x, KeePass 2 XML export, the two CSV exports) and
/// maps their entries onto connections and credentials: every entry with a login becomes a
/// credential, and an entry whose URL names a protocol (or a bare host, by the chosen rule)
/// also becomes a connection that uses it.
/// </summary>
internal static class KeePassImport
{
    /// <summary>Largest file read: a password database is far smaller.</summary>
    private const long MaxFileBytes = 256L << 20;

    private static readonly byte[] KdbxSignature = [0x03, 0xD9, 0xA2, 0x9A, 0x67, 0xFB, 0x4B, 0xB5];
    private static readonly byte[] Kdb1Signature = [0x03, 0xD9, 0xA2, 0x9A, 0x65, 0xFB, 0x4B, 0xB5];

    /// <summary>The format of the file, from its first bytes or its header row.</summary>
    public static KeePassFormat Detect(string path)
    {
        ImportService.RequireSaneImportFile(path);
        var head = new byte[8];
        int read;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        if (read == 8 && head.AsSpan().SequenceEqual(KdbxSignature)) return KeePassFormat.Kdbx;
        if (read == 8 && head.AsSpan().SequenceEqual(Kdb1Signature)) return KeePassFormat.Kdb1;
        var text = ReadText(path, NotUtf8);
        if (text.TrimStart().StartsWith('<')) return KeePassFormat.Xml;
        return KeePassCsv.Detect(text)
               ?? throw new KeePassFormatException("Not a KeePass database, XML export or CSV export.");
    }

    /// <summary>Whether the format is encrypted and needs a password or key file.</summary>
    public static bool NeedsSecret(KeePassFormat format) => format is KeePassFormat.Kdbx or KeePassFormat.Kdb1;

    /// <summary>
    /// The file as UTF-8 text (a byte-order mark is dropped); for other encodings the exception
    /// <paramref name="notUtf8"/> makes of the reason is thrown.
    /// </summary>
    public static string ReadText(string path, Func<string, Exception> notUtf8)
    {
        var bytes = ReadBytes(path);
        try
        {
            var text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
            return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
        }
        catch (DecoderFallbackException)
        {
            throw notUtf8("the file is not UTF-8 text.");
        }
    }

    /// <summary>Reads a file of any KeePass format into entries.</summary>
    public static List<KeePassEntry> Read(string path, string? password, string? keyFile, CancellationToken cancellation)
    {
        var format = Detect(path);
        byte[]? keyFileKey = string.IsNullOrEmpty(keyFile) ? null : KeyFileKey(keyFile);
        switch (format)
        {
            case KeePassFormat.Kdbx:
                if (string.IsNullOrEmpty(password) && keyFileKey == null) throw new KeePassWrongKeyException();
                return Kdbx.Read(ReadBytes(path), password ?? "", keyFileKey, cancellation);
            case KeePassFormat.Kdb1:
                return Kdb1.Read(ReadBytes(path), password, keyFileKey, cancellation);
            case KeePassFormat.Xml:
                using (var stream = new MemoryStream(ReadBytes(path), writable: false))
                    return KeePassXml.ReadXml2(KeePassXml.Load(stream), b => b);
            case KeePassFormat.Csv1:
                return KeePassCsv.ReadKeePass1(ReadText(path, NotUtf8));
            default:
                return KeePassCsv.ReadKeePassXc(ReadText(path, NotUtf8));
        }
    }

    /// <summary>
    /// Entries to connections and credentials. History versions, the recycle bin and KeePass's
    /// own meta records are left out. <paramref name="tag"/> marks every connection made.
    /// </summary>
    public static ImportService.ImportResult Map(List<KeePassEntry> entries, KeePassBareHostRule rule,
        string tag, string sourceName, CancellationToken cancellation = default)
    {
        var result = new ImportService.ImportResult();
        foreach (var e in entries)
        {
            cancellation.ThrowIfCancellationRequested();
            if (e.IsHistory || e.IsMetaInfo) continue;
            if (e.InRecycleBin || e.Unsupported || e.UnreadableSecret)
            {
                result.SkippedRows++;
                continue;
            }
            var group = ImportService.NormalizeFolder(e.GroupPath);
            var name = e.Title.Trim().Length > 0 ? e.Title.Trim() : HostOf(e.Url) ?? e.UserName;
            if (string.IsNullOrWhiteSpace(name) && e.Password.Length == 0 && e.PrivateKey.Length == 0)
            {
                result.SkippedRows++;
                continue;
            }

            string? credentialKey = null;
            if (e.UserName.Length > 0 || e.Password.Length > 0 || e.PrivateKey.Length > 0 || e.Otp.Length > 0)
            {
                credentialKey = Guid.NewGuid().ToString("N");
                result.Credentials.Add(new ImportService.ImportedCredential(credentialKey, new Credential
                {
                    Name = name,
                    Username = e.UserName,
                    Password = e.Password.Length > 0 ? e.Password : null,
                    Group = group,
                    TotpSecret = e.Otp.Length > 0 ? e.Otp : null,
                    Kind = e.PrivateKey.Length > 0 ? CredentialKind.SshKey : CredentialKind.Password,
                    PrivateKey = e.PrivateKey.Length > 0 ? e.PrivateKey : null,
                    KeyPassphrase = e.KeyPassphrase.Length > 0 ? e.KeyPassphrase : null,
                    PublicKey = e.PublicKey.Length > 0 ? e.PublicKey : null,
                    Comment = e.Notes.Length > 0 ? e.Notes : null,
                }));
                if (group != null) ImportService.AddFolderWithAncestors(result.CredentialFolders, group);
            }

            if (ConnectionOf(e.Url, rule) is not { } target) continue;
            result.Clients.Add(new ImportService.ImportedClient(new Client
            {
                Name = name,
                Type = target.Type,
                Host = target.Host,
                Port = target.Port,
                Username = e.UserName,
                Group = group,
                Notes = e.Notes.Length > 0 ? e.Notes : null,
                Tags = tag,
                SshAuthMethod = e.PrivateKey.Length > 0 ? "key" : "password",
            }, credentialKey, null, null));
            if (group != null) ImportService.AddFolderWithAncestors(result.ClientFolders, group);
        }
        if (result.ClientCount + result.CredentialCount == 0 && result.SkippedRows == 0 && entries.Count > 0)
            AppLog.Write("import", $"{sourceName}: nothing importable in {entries.Count} entries");
        return result;
    }

    /// <summary>
    /// The connection an entry's URL names: a known scheme gives its type; a bare host follows
    /// <paramref name="rule"/>; anything else (no URL, another scheme) gives none.
    /// </summary>
    internal static (string Type, string Host, int Port)? ConnectionOf(string url, KeePassBareHostRule rule)
    {
        url = url.Trim();
        if (url.Length == 0) return null;
        int schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd < 0)
        {
            if (rule == KeePassBareHostRule.CredentialOnly || url.Any(char.IsWhiteSpace) || url.Contains('/')) return null;
            var type = rule == KeePassBareHostRule.Rdp ? "rdp" : "ssh";
            if (!Uri.TryCreate(type + "://" + url, UriKind.Absolute, out var bare) || bare.Host.Length == 0) return null;
            return (type, bare.Host, bare.IsDefaultPort || bare.Port <= 0 ? Client.DefaultPort(type) : bare.Port);
        }
        var scheme = url[..schemeEnd].ToLowerInvariant();
        var mapped = scheme switch
        {
            "ssh" or "sftp" => "ssh",
            "rdp" => "rdp",
            "vnc" => "vnc",
            "telnet" => "telnet",
            "ftp" or "ftps" => "ftp",
            "http" or "https" => "web",
            _ => null,
        };
        if (mapped == null || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Host.Length == 0) return null;
        if (mapped == "web") return ("web", url, Client.DefaultPort("web"));
        return (mapped, uri.Host, uri.IsDefaultPort || uri.Port <= 0 ? Client.DefaultPort(mapped) : uri.Port);
    }

    private static string? HostOf(string url) =>
        Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u) && u.Host.Length > 0 ? u.Host : null;

    /// <summary>
    /// A key file's key: a KeePass XML key file (version 1 Base64, version 2 hex), 32 raw bytes,
    /// 64 hex characters, or the SHA-256 of any other file.
    /// </summary>
    private static byte[] KeyFileKey(string path)
    {
        var bytes = ReadBytes(path);
        if (bytes.Length == 32) return bytes;
        var text = Encoding.UTF8.GetString(bytes).Trim();
        if (text.Length == 64 && text.All(Uri.IsHexDigit)) return Convert.FromHexString(text);
        if (text.StartsWith('<'))
        {
            try
            {
                var doc = System.Xml.Linq.XDocument.Parse(text);
                var data = doc.Root?.Element("Key")?.Element("Data");
                if (data != null)
                {
                    var version = doc.Root?.Element("Meta")?.Element("Version")?.Value.Trim() ?? "1.0";
                    var value = string.Concat(data.Value.Where(c => !char.IsWhiteSpace(c)));
                    return version.StartsWith('2') ? Convert.FromHexString(value) : Convert.FromBase64String(value);
                }
            }
            catch (Exception ex) when (ex is System.Xml.XmlException or FormatException)
            {
                // Not a key file of this shape: hashed whole below.
            }
        }
        return System.Security.Cryptography.SHA256.HashData(bytes);
    }

    private static byte[] ReadBytes(string path)
    {
        ImportService.RequireSaneImportFile(path);
        var info = new FileInfo(path);
        if (info.Length > MaxFileBytes)
            throw new KeePassFormatException("The file is larger than the import limit.");
        return File.ReadAllBytes(path);
    }

    private static Exception NotUtf8(string message) => new KeePassFormatException("Not a KeePass export: " + message);
}
