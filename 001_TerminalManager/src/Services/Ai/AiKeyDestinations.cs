using System.Threading;
using TerminalManager.Models;

namespace TerminalManager.Services.Ai;

/// <summary>
/// Where a key's account identity was last seen.
///
/// This is a small local memory, kept outside the encrypted API-key profile and outside the account-wide sync. The key store
/// belongs to one user on one computer; putting this memory there would make another computer treat an unknown destination as
/// already trusted. Temporary machines still get the safe rule: supplying a key is not enough until this computer has seen that
/// key's account identity at the stored destination.
/// </summary>
public static class AiKeyDestinations
{
    private static readonly object Sync = new();

    /// <summary>Each remembered destination is <c>{"provider", "baseUrl"}</c>.</summary>
    private static Dictionary<string, string[]>? _records;
    private static string? _recordsPath;
    private static DateTime _recordsStamp;

    /// <summary>
    /// Lets a caller pin the store to its own directory. It rides an <see cref="AsyncLocal{T}"/> so that flows running in
    /// parallel don't overwrite one another's choice.
    /// </summary>
    private static readonly AsyncLocal<string?> StoreDirectoryOverride = new();

    internal static string StoreDirectory
    {
        get => StoreDirectoryOverride.Value ?? ProfilePaths.In("aikeys");
        // Clearing the cache makes the next read load from the new directory instead of serving
        // records from the previous one.
        set { lock (Sync) { StoreDirectoryOverride.Value = value; _records = null; } }
    }

    /// <summary>
    /// Optional hook that checks or replaces the path of the record's file.
    /// </summary>
    internal static Func<string, string>? PathCheck;
    internal static string StoreFileIn(string directory)
    {
        var path = Path.Combine(directory, "destinations.json");
        return PathCheck?.Invoke(path) ?? path;
    }
    private static string StoreFile => StoreFileIn(StoreDirectory);

    /// <summary>Withhold the key until this computer has seen its identity at its destination.</summary>
    public static void Gate(AiKey key)
    {
        // An unknown provider has no default destination to fall back on, so its key is always
        // withheld with no previous destination to show.
        if (!AiProviders.IsKnown(key.Provider))
        {
            Withhold(key, previous: null);
            return;
        }

        var provider = AiProviders.Normalize(key.Provider);
        // The result is empty when the URL normalizes to the provider's own default.
        var current = Destination(provider, key.BaseUrl);
        lock (Sync)
        {
            if (Records().TryGetValue(Id(key), out var remembered))
            {
                // Both the provider and the destination must match. The same URL remembered under
                // another provider still gates the key.
                if (remembered[0] == provider && SameDestination(provider, remembered[1], current))
                    return;

                // The remembered destination is described so the user can see where the key was
                // last confirmed.
                Withhold(key, Describe(remembered[0], remembered[1]));
                return;
            }

            // No record, but nothing to displace: a default destination is where this provider's key would go anyway.
            if (current.Length == 0)
            {
                // Recorded rather than inferred. Inferring would hand the native destination back the instant its address is edited,
                // and close the gate with no review and no message about it.
                Save(Id(key), new[] { provider, current });
                return;
            }
        }

        // A custom destination that was never recorded is withheld. Nothing has been seen there
        // yet to compare against.
        Withhold(key, previous: null);
    }

    /// <summary>
    /// A passed proof records the destination that gave it, including a native destination (record it, so a later edit of its
    /// address gates instead of slipping by as never recorded).
    /// </summary>
    public static void Remember(AiKey key)
    {
        lock (Sync)
        {
            var provider = AiProviders.Normalize(key.Provider);
            Save(Id(key), new[] { provider, Destination(provider, key.BaseUrl) });
        }
    }

    /// <summary>Do two base URLs normalize to the same address?</summary>
    public static bool SameBaseUrl(string? a, string? b) => NormalizeUrl(a) == NormalizeUrl(b);

    public static string Describe(string? provider, string? baseUrl)
    {
        // Unknown providers are shown by their raw name.
        var name = AiProviders.IsKnown(provider) ? AiProviders.DisplayName(provider!) : provider;
        var host = AsciiHost(NormalizeUrl(baseUrl));
        var text = host.Length == 0 ? name! : $"{name} ({host})";
        text = AiCommandGuard.WithoutHiddenCharacters(text);
        // Caps the text at 300 characters plus an ellipsis, after hidden characters are stripped.
        return text.Length > 300 ? text[..300] + "…" : text;
    }

    private static void Withhold(AiKey key, string? previous)
    {
        key.Key = null;
        key.DestinationUnconfirmed = true;
        key.DestinationPrevious = previous;
    }

    /// <summary>The destination a key sends its API key to, normalized; empty for a provider's own default.</summary>
    private static string Destination(string? provider, string? url)
    {
        var info = AiProviders.Info(provider);
        var normalized = NormalizeUrl(url);
        return normalized == NormalizeUrl(info.BaseUrl) ? "" : normalized;
    }

    private static bool SameDestination(string? provider, string? remembered, string? current)
        => Destination(provider, remembered) == current;

    /// <summary>The URL with its host name in its ASCII (Punycode) form.</summary>
    private static string AsciiHost(string url)
    {
        // Unparsable URLs and plain ASCII hosts are returned unchanged.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.IdnHost == uri.Host)
            return url;

        var i = url.IndexOf(uri.Host, StringComparison.OrdinalIgnoreCase);
        // Only the first occurrence of the host is replaced, which is the authority because it
        // comes before the path.
        return i < 0 ? url : url.Substring(0, i) + uri.IdnHost + url.Substring(i + uri.Host.Length);
    }

    /// <summary>A key's permanent identity at its last saving; its position would follow the key it replaced.</summary>
    private static string Id(AiKey key)
        => string.IsNullOrEmpty(key.Uid) ? "id:" + key.Id : key.Uid;

    private static string NormalizeUrl(string? url)
    {
        var normalized = (url ?? "").Trim().TrimEnd('/');
        return Uri.TryCreate(normalized, UriKind.Absolute, out var uri) && uri.IsAbsoluteUri
            ? uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant() + uri.PathAndQuery.TrimEnd('/')
            : normalized;
    }

    private static Dictionary<string, string[]> Records()
    {
        var path = StoreFile;
        var stamp = Stamp(path);
        // Reuses the cache only while it still refers to the same file with the same write time. A
        // write from another process changes the stamp and forces a reload.
        if (_records != null && _recordsPath == path && _recordsStamp == stamp)
            return _records;

        _recordsPath = path;
        _recordsStamp = stamp;
        return _records = Load(path);
    }

    /// <summary>When the file last changed; <see cref="DateTime.MinValue"/> when that cannot be read.</summary>
    private static DateTime Stamp(string path)
    {
        try { return File.GetLastWriteTimeUtc(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return DateTime.MinValue; }
    }

    private static Dictionary<string, string[]> Load(string path)
    {
        // Ids are compared ordinally, so ids that differ only in letter case are separate records.
        var map = new Dictionary<string, string[]>(StringComparer.Ordinal);
        try
        {
            if (File.Exists(path))
            {
                var loaded = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(path));
                // Both halves of the pair are required, because the gate reads both of them unconditionally.
                if (loaded != null)
                    foreach (var (id, value) in loaded)
                        if (value is { Length: 2 } && value[0] != null && value[1] != null)
                            map[id] = value;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // A record that cannot be read is treated like an account that has never been seen on this computer.
        }
        return map;
    }

    /// <summary>Safe local memory: a failure only gates a saved key ahead of first use on this computer.</summary>
    private static void Save(string id, string[] value)
    {
        var path = StoreFile;
        (_records ??= new Dictionary<string, string[]>(StringComparer.Ordinal))[id] = value;

        string? staged = null;
        try
        {
            // Merge this process's memory with what another window or process committed before it. The destination ledger must
            // never be overwritten with only the former, or one window can erase another window's account identity.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The lock file is opened with no sharing, so a second writer waits until the first
            // has finished its read, merge and write.
            using var changes = OpenGate(path + ".lock");
            var current = Load(path);
            current[id] = value;

            // A unique temporary name keeps concurrent writers from sharing a staging file. The
            // file is then moved over the target, so a reader sees either the old file or the new
            // one whole.
            staged = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(staged, System.Text.Json.JsonSerializer.Serialize(current));
            File.Move(staged, path, overwrite: true);
            // Cleared so that the finally block does not delete the file that now sits at the
            // target path.
            staged = null;
            // The merged map becomes the cache, so records written by other windows are visible at
            // once.
            _records = current;
            _recordsPath = path;
            _recordsStamp = Stamp(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Memory should not stop saving a key; a failed write only loses this record on disk.
        }
        finally
        {
            if (staged != null)
                try { File.Delete(staged); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static FileStream? OpenGate(string path)
    {
        // Another window is committing; keep the serialized section bounded rather than speculatively allowing two writers.
        for (var attempt = 0; attempt < 40; attempt++)
        {
            // Retries 40 times at 25 ms each, for roughly one second in total, before giving up
            // and returning null.
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { Thread.Sleep(25); }
        }
        return null;
    }
}
