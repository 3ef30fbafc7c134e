using System.IO;
using System.Text.Json;

namespace TerminalManager.Services;

/// <summary>The saved answers to a site's capability questions: "may
/// example.com use the microphone?" keeps being asked until it is decided.
///
/// One global store, keyed by profile + origin + capability, sealed with
/// per-Windows-user DPAPI. Forget All is the escape hatch.</summary>
public static class WebPermissionStore
{
    private static readonly object Gate = new();
    private static Dictionary<string, bool>? _cache;
    private static string? _cachePath;

    private static string StorePath => RealProfileGuard.Check(ProfilePaths.In("web_permissions.json"));

    /// <summary>The storage key of a URL: scheme, host and port, lower-cased.
    /// Null for anything that is not a real web address (about:, data:…).</summary>
    public static string? OriginOf(string? uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return null;
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return null;
        return $"{u.Scheme}://{u.Host.ToLowerInvariant()}:{u.Port}";
    }

    private static string Key(string profile, string origin, string kind)
        => profile + "|" + origin + "|" + kind;

    private static Dictionary<string, bool> Load()
    {
        string path = StorePath;
        // The path depends on the active profile, so the cache is reused only while that path is
        // unchanged.
        if (_cache != null && string.Equals(_cachePath, path, StringComparison.OrdinalIgnoreCase))
            return _cache;
        // Cleared before loading so a failed read falls through to a fresh empty store rather than
        // the previous profile's answers.
        _cache = null;
        _cachePath = path;
        try
        {
            if (File.Exists(path))
            {
                string stored = File.ReadAllText(path);
                // No plaintext fallback: an unsealable store is simply empty.
                if (stored.StartsWith("dpapi:", StringComparison.Ordinal)
                    && CryptoService.TryUnprotectLocal(stored, out string json) && !string.IsNullOrEmpty(json))
                {
                    // A store whose JSON is "null" yields null here and ends up empty as well.
                    _cache = JsonSerializer.Deserialize<Dictionary<string, bool>>(json);
                }
            }
        }
        catch { /* start empty rather than crash on a corrupt store */ }
        // Keys compare without case, so a profile name differing only in case shares its answers.
        return _cache ??= new(StringComparer.OrdinalIgnoreCase);
    }

    private static void Persist()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            string json = JsonSerializer.Serialize(_cache);
            // Written in full on every change, always sealed; the load side reads only a "dpapi:"
            // payload.
            File.WriteAllText(StorePath, CryptoService.ProtectForCurrentWindowsUser(json));
        }
        catch { /* a store we cannot write is simply not persisted */ }
    }

    /// <summary>True/false once a site has been answered, null while it never has.</summary>
    public static bool? Get(string profile, string origin, string kind)
    {
        lock (Gate) return Load().TryGetValue(Key(profile, origin, kind), out bool v) ? v : null;
    }

    public static void Set(string profile, string origin, string kind, bool allowed)
    {
        lock (Gate)
        {
            Load()[Key(profile, origin, kind)] = allowed;
            // Saved inside the lock so two callers cannot interleave their writes of the whole
            // file.
            Persist();
        }
    }

    /// <summary>How many answers are stored.</summary>
    public static int Count
    {
        get { lock (Gate) return Load().Count; }
    }

    /// <summary>Forgets every saved answer and every refusal the tabs were
    /// holding, so every site is asked from scratch.</summary>
    public static void ForgetAll()
    {
        lock (Gate)
        {
            // A new empty map rather than Clear, so Persist writes an empty store even if nothing
            // was loaded yet.
            _cache = new(StringComparer.OrdinalIgnoreCase);
            Persist();
        }
        // Outside the lock: the tabs' refusals live in their own collection and are not guarded by
        // this gate.
        WebTabRules.PermissionRefusals.Clear();
    }
}
