using System.IO;
using System.Text.Json;

namespace TerminalManager.Services;

/// <summary>
/// The web browser's trust-on-first-use store for untrusted certificates:
/// host:port → the SHA-256 fingerprint the user decided to trust, stored protected
/// for the current Windows user.
/// </summary>
public static class WebCertPinService
{
    private static string StorePath =>
        RealProfileGuard.Check(ProfilePaths.In("web_known_certs.json"));

    private static readonly object Gate = new();
    private static Dictionary<string, string>? _cache;
    private static string? _cachePath;

    /// <summary>
    /// "Example.com", 443 and "example.com ", 443 both become "example.com:443".
    /// </summary>
    private static string Key(string host, int port) => $"{host.Trim().ToLowerInvariant()}:{port}";

    private static Dictionary<string, string> Load()
    {
        var path = StorePath;
        // The cache is used only while StorePath stays the same; a different path reloads from
        // disk.
        if (_cache != null && string.Equals(_cachePath, path, StringComparison.OrdinalIgnoreCase)) return _cache;
        _cache = null; _cachePath = path;
        try
        {
            if (File.Exists(path))
            {
                var raw = File.ReadAllText(path);
                // Only content that starts with "dpapi:" and unprotects is read. Anything else
                // leaves an empty store, which the next Persist overwrites.
                if (raw.StartsWith("dpapi:", StringComparison.Ordinal)
                    && CryptoService.TryUnprotectLocal(raw, out var json) && !string.IsNullOrEmpty(json))
                    _cache = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            }
        }
        catch { }
        // A file whose JSON is "null" also ends here with an empty store.
        return _cache ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    private static void Persist()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            var json = JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = true });
            // A failed write is swallowed; the change then lives only in memory until the next
            // Persist succeeds.
            File.WriteAllText(StorePath, CryptoService.ProtectForCurrentWindowsUser(json));
        }
        catch { }
    }

    /// <summary>The trusted fingerprint for host:port, or null.</summary>
    public static string? GetFingerprint(string host, int port)
    {
        lock (Gate) return Load().TryGetValue(Key(host, port), out var fp) ? fp : null;
    }

    /// <summary>Records the user's decision: trust this exact fingerprint for this host:port.</summary>
    public static void Trust(string host, int port, string fingerprintSha256)
    {
        // Load and Persist touch the shared cache, so both run only under Gate.
        lock (Gate) { Load()[Key(host, port)] = fingerprintSha256; Persist(); }
    }

    /// <summary>Forgets every trusted certificate.</summary>
    public static void ForgetAll()
    {
        lock (Gate) { _cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); Persist(); }
    }
}
