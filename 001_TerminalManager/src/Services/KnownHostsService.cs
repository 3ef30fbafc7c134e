namespace TerminalManager.Services;

/// <summary>
/// Known-hosts store: every host key and certificate the client has pinned, keyed by
/// <c>host:port</c> (SSH) or a protocol-prefixed key, with its SHA256 fingerprint as the value.
///
/// TOFU: a host key seen on the first connect is recorded. From then on a different key - the classic
/// signature of an impersonation/MITM attack - does not auto-trust; the caller asks for explicit
/// confirmation before reconnecting.
///
/// This is a trust decision, so the matching rules are exact and conservative: a pinned key either matches (trust
/// quietly) or it does not (ask). There is no fuzzy/partial match that could silently wave a wrong key through.
///
/// The file is written through <see cref="CryptoService.ProtectForCurrentWindowsUser"/> - a DPAPI wrap -
/// so a backup or a copied profile cannot be edited into trusting an attacker's key outside the
/// owning Windows user.
/// </summary>
public static class KnownHostsService
{
    /// <summary>
    /// One lock guards the cache, its path and the file. Every public method that reads or writes
    /// the store takes it.
    /// </summary>
    private static readonly object Gate = new();
    private static Dictionary<string, string>? _cache;

    /// <summary>The file actually loaded (resolved through <see cref="ProfilePaths.In"/>), so a test profile loads its own copy.</summary>
    private static string? _cachePath;

    private const string RdpPrefix = "rdp://";
    private const string VncPrefix = "vnc://";
    private const string WinRmPrefix = "winrm://";
    private const string WinRmPlainPrefix = "winrm-http://";
    private const string WinRmNoCertPrefix = "winrm-nocert://";
    private const string FtpsPrefix = "ftps://";
    private const string ArdPrefix = "ard://";
    private const string RdpGatewayPrefix = "rdpgw://";

    /// <summary>
    /// Each access resolves the path again, so switching the profile moves the store with it.
    /// </summary>
    private static string StorePath => RealProfileGuard.Check(ProfilePaths.In("known_hosts.json"));

    /// <summary>
    /// The host is trimmed and lower-cased, so " Server " and "server" on port 22 share the key
    /// "server:22".
    /// </summary>
    private static string Key(string host, int port)
        => $"{host.Trim().ToLowerInvariant()}:{port}";

    private static Dictionary<string, string>? Load()
    {
        var path = StorePath;
        // Reuse the cache only while it was loaded from *this* path. A test switches the profile path;
        // without the path check the first load would bleed into every later assertion.
        if (_cache is not null && string.Equals(_cachePath, path, StringComparison.OrdinalIgnoreCase))
            return _cache;
        // The old cache is cleared before reading, so a failed read can never hand back pins that
        // came from another path.
        _cache = null;
        _cachePath = null;
        string? protectedJson = null;
        // Up to three tries, 100 ms apart, get past a short lock on the file. After the third IO
        // or access error the store counts as unusable.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // A missing file leaves protectedJson null, which later gives an empty store: a first
            // run just starts pinning.
            try { if (File.Exists(path)) protectedJson = File.ReadAllText(path); break; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt >= 2) return null; // unusable - never fall back to empty (tampering vector)
                Thread.Sleep(100);
            }
        }
        // The path is recorded even when the content turns out to be empty, so the
        // empty store below is cached for this path.
        _cachePath = path;
        try
        {
            // An existing file without the "dpapi:" prefix, or content that will not unprotect,
            // makes the store unusable.
            if (protectedJson?.StartsWith("dpapi:", StringComparison.Ordinal) == true
                && CryptoService.TryUnprotectLocal(protectedJson, out var json) && !string.IsNullOrEmpty(json))
            {
                _cache = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            }
            else if (protectedJson is not null) return null;
        }
        catch
        {
            // Content that will not deserialize makes the store unusable - never fall back to empty.
            return null;
        }

        // A JSON literal "null" also ends here as an empty store. A new store compares keys
        // ignoring case. A deserialized store compares them exactly, because Deserialize is given
        // no comparer.
        return _cache ?? (_cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
    }

    private static void Persist()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            var json = System.Text.Json.JsonSerializer.Serialize(_cache, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            // The file is written to a temp file first and then swapped in. A crash mid-write
            // leaves the old file whole instead of a half-written one.
            var tmp = StorePath + ".tmp";
            File.WriteAllText(tmp, CryptoService.ProtectForCurrentWindowsUser(json));
            // File.Replace needs an existing target, so the first write moves the temp file into
            // place instead.
            if (File.Exists(StorePath)) File.Replace(tmp, StorePath, null);
            else File.Move(tmp, StorePath);
        }
        catch
        {
            // A pin that cannot be written just means the next connect re-pins (TOFU). Never break the connection.
        }
    }

    /// <summary>The pinned fingerprint, or null on a first contact for this host.</summary>
    public static string? GetFingerprint(string host, int port)
    {
        lock (Gate)
        {
            var store = Load();
            return store is not null && store.TryGetValue(Key(host, port), out var fp) ? fp : null;
        }
    }

    /// <summary>
    /// The pinned fingerprint for <paramref name="host"/>. Without a pin of its own, a
    /// <paramref name="presented"/> fingerprint that exactly matches the pin of the host behind the
    /// link identity is pinned for <paramref name="host"/> too and returned; otherwise null.
    /// </summary>
    public static string? GetFingerprint(string host, int port, string? presented)
    {
        lock (Gate)
        {
            // This calls the two-argument overload. Taking the same lock again is fine, because
            // Monitor is re-entrant on one thread.
            var pinned = GetFingerprint(host, port);
            if (pinned is not null) return pinned;
            if (presented is null) return null;
            // The fallback applies only when the host resolves to an identity host. Otherwise a
            // host with no pin of its own stays unpinned.
            var identityHost = BraromexLink.LinkEndpointResolver.HostOfIdentity(host);
            // The check is ordinal and exact. A fingerprint that differs only in case or format
            // does not carry the pin over.
            if (identityHost is null
                || !string.Equals(GetFingerprint(identityHost, port), presented, StringComparison.Ordinal))
                return null;
            // The carried pin is written for this host, so later lookups find it directly without
            // the identity route.
            Trust(host, port, presented);
            return presented;
        }
    }

    /// <summary>False when the store file exists but cannot be read.</summary>
    public static bool StoreReadable()
    {
        lock (Gate)
        {
            return Load() is not null;
        }
    }

    /// <summary>
    /// Pins <paramref name="host"/> → <paramref name="fingerprintSha256"/>, replacing any earlier pin.
    /// Does nothing when the store cannot be read.
    /// </summary>
    public static void Trust(string host, int port, string fingerprintSha256)
    {
        lock (Gate)
        {
            var store = Load();
            // An unreadable store is never replaced by one holding just this pin, since the write
            // would overwrite the pins that could not be read.
            if (store is null) return; // store unusable: nothing usable to confirm against
            store[Key(host, port)] = fingerprintSha256;
            Persist();
        }
    }

    /// <summary>Removes a pin so the next connect re-pins on first contact (use after the operator confirms a rotated key).</summary>
    public static void Forget(string host, int port)
    {
        lock (Gate)
        {
            var store = Load();
            // Writes only when a pin was actually removed, so forgetting an unknown host leaves
            // the file alone.
            if (store is not null && store.Remove(Key(host, port))) Persist();
        }
    }

    /// <summary>Drops every pin of every protocol.</summary>
    public static void ForgetAll()
    {
        lock (Gate)
        {
            // The cache is replaced without loading, so this also clears a store that could not be
            // read. Because _cachePath is kept, the new empty store is used only while it matches
            // the current path.
            _cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Persist();
        }
    }

    /// <summary>
    /// Drops every SSH host-key pin (the keys without a protocol prefix) and the routing pins.
    /// </summary>
    public static void ForgetAllSsh()
    {
        // Every key without a known prefix counts as SSH. A key with a new prefix would be dropped
        // here unless it is added to IsSshKey.
        ForgetMatching(IsSshKey);
        // The routing pins ride the same host connections.
        ConnectionRoutingPins.ForgetAllStartupCommandPins();
    }

    /// <summary>True for a key that belongs to no special transport: plain <c>host:port</c>.</summary>
    public static bool IsSshKey(string k) =>
        !k.StartsWith(RdpPrefix, StringComparison.Ordinal)
        && !k.StartsWith(VncPrefix, StringComparison.Ordinal)
        && !k.StartsWith(FtpsPrefix, StringComparison.Ordinal)
        && !k.StartsWith(WinRmPrefix, StringComparison.Ordinal)
        && !k.StartsWith(WinRmPlainPrefix, StringComparison.Ordinal)
        && !k.StartsWith(WinRmNoCertPrefix, StringComparison.Ordinal)
        && !k.StartsWith(ArdPrefix, StringComparison.Ordinal)
        && !k.StartsWith(RdpGatewayPrefix, StringComparison.Ordinal);

    /// <summary>True when the pin key belongs to the given protocol's bucket.</summary>
    public static bool IsKind(PinKind kind, string key) => kind switch
    {
        PinKind.Ssh => IsSshKey(key),
        PinKind.Rdp => IsRdpKey(key),
        PinKind.Ftps => key.StartsWith(FtpsPrefix, StringComparison.Ordinal),
        PinKind.Vnc => key.StartsWith(VncPrefix, StringComparison.Ordinal),
        PinKind.Ard => key.StartsWith(ArdPrefix, StringComparison.Ordinal),
        PinKind.WinRm => key.StartsWith(WinRmPrefix, StringComparison.Ordinal)
            || key.StartsWith(WinRmPlainPrefix, StringComparison.Ordinal)
            || key.StartsWith(WinRmNoCertPrefix, StringComparison.Ordinal),
        _ => false,
    };

    /// <summary>How many pins of a bucket the store holds. An unreadable store counts as none.</summary>
    public static int Count(PinKind kind)
    {
        lock (Gate)
        {
            var store = Load();
            return store is null ? 0 : CountIn(store.Keys, kind);
        }
    }

    /// <summary>How many of <paramref name="keys"/> belong to a bucket - pure, testable without the store.</summary>
    public static int CountIn(IEnumerable<string> keys, PinKind kind) =>
        keys.Count(k => IsKind(kind, k));

    /// <summary>Drops every FTPS pin - the FTPS transport's own bulk verb, so it lives in the FTPS transport's bucket.</summary>
    public static void ForgetAllFtps() =>
        ForgetMatching(k => IsKind(PinKind.Ftps, k));

    /// <summary>Drops every RDP host-certificate pin, so the next connect TOFU-pins the live certificate.</summary>
    public static void ForgetAllRdp()
    {
        ForgetMatching(IsRdpKey);
    }

    /// <summary>True for an RDP pin - the host certificate and the gateway variant.</summary>
    public static bool IsRdpKey(string k) =>
        k.StartsWith(RdpPrefix, StringComparison.Ordinal) || k.StartsWith(RdpGatewayPrefix, StringComparison.Ordinal);

    /// <summary>Drops every VNC screen-certificate pin - the VNC transport's own bulk verb, like FTPS's.</summary>
    public static void ForgetAllVnc() =>
        ForgetMatching(k => IsKind(PinKind.Vnc, k));

    /// <summary>Drops every ARD pin - the ARD transport's own bulk verb, like VNC's.</summary>
    public static void ForgetAllArd() =>
        ForgetMatching(k => IsKind(PinKind.Ard, k));

    /// <summary>Drops every WinRM certificate pin - all three WinRM keys (<c>winrm://</c>, <c>winrm-http://</c>, <c>winrm-nocert://</c>).</summary>
    public static void ForgetAllWinRm() =>
        ForgetMatching(k => IsKind(PinKind.WinRm, k));


    /// <summary>The protocol buckets the known_hosts store is split by.</summary>
    public enum PinKind
    {
        /// <summary>
        /// The order and the set of buckets decide what IsKind can match. An added kind falls to
        /// the default and matches no key until IsKind handles it.
        /// </summary>
        Ssh,
        Ftps,
        Rdp,
        Vnc,
        WinRm,
        Ard,
    }

    /// <summary>Removes the pins matching <paramref name="predicate"/> and persists - the shared body of the bulk forgets above.</summary>
    private static void ForgetMatching(Func<string, bool> predicate)
    {
        lock (Gate)
        {
            var store = Load();
            if (store is null) return;
            // Keys are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws.
            var drop = new List<string>();
            foreach (var k in store.Keys)
                if (predicate(k)) drop.Add(k);
            // When nothing matches, the file is not written again.
            if (drop.Count == 0) return;
            foreach (var k in drop) store.Remove(k);
            Persist();
        }
    }
}
