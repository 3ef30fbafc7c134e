using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using TerminalManager.Models;

namespace TerminalManager.Services
{
    /// <summary>
    /// Persists <see cref="AppSettings"/> as JSON. The settings are split
    /// between the root settings.json, which holds the app config and the
    /// global fields, and the active profile's own settings.json. Both files
    /// are DPAPI-protected.
    ///
    /// All access goes through a single lock. Writes are done atomically via
    /// a temp-file move, so a crash mid-save cannot leave a half-written
    /// settings.json.
    /// </summary>
    public static class SettingsService
    {
        // The root settings.json of a FenneNex installation: app config plus the
        // global settings, the base every profile's settings are layered over.
        private static string ConfigPath => RealProfileGuard.Check(Path.Combine(RootOverride ?? TerminalManager.Services.ProfileFiles.Root, "settings.json"));

        // The active profile's settings.json — its personal settings. Under the
        // no-profile layout this is the root file itself, so nothing moves.
        private static string PersonalPath => ProfilePaths.In("settings.json");
        public static readonly string DefaultDbPath =
            Path.Combine(
                TerminalManager.Services.ProfileFiles.Root,
                "data.db");

        public static readonly string LegacyDefaultDbPath =
            Path.Combine(
                TerminalManager.Services.ProfileFiles.Root,
                "clients.db");

        public const int DefaultMinimumPasswordLength = 8;
        public const int MinPasswordLengthFloor = 8;
        public const int MinPasswordLengthCeiling = 128;

        // A test harness repoints this to a scratch folder.
        internal static string? RootOverride;

        /// <summary>
        /// Encrypts a credential for storage. This fails when Windows cannot
        /// provide current-user DPAPI protection. It must never return the
        /// plaintext to the caller.
        /// </summary>
        /// <exception cref="System.Security.Cryptography.CryptographicException">
        /// Current-user protection is unavailable.
        /// </exception>
        internal static string ProtectRequired(string plaintext, string purpose) =>
            ProtectForStorage(plaintext) ??
            throw new CryptographicException("The " + purpose + " could not be encrypted.");

        private static readonly object CacheGate = new();
        private static AppSettings? _cache;
        // The profile the cache was taken under, and the root it was read from.
        // Each one on its own forces a re-read: a switch between one profile
        // with its own settings.json and another without that file must not
        // keep serving the first one's settings to the one that never stored any.
        private static string? _cacheProfile;
        private static string? _cacheRoot;

        /// <summary>
        /// Profile and root are both compared ignoring case.
        /// </summary>
        private static bool CacheServes(string profile) =>
            _cache is not null &&
            string.Equals(_cacheProfile, profile, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(_cacheRoot, SettingsRoot, StringComparison.OrdinalIgnoreCase);

        // Set by Load() when an existing settings.json could not be read (e.g.
        // it is corrupt). Load then falls back to default settings — an
        // in-memory fallback only, never written to disk — so Save() must
        // refuse to persist rather than overwrite a real but unreadable file.
        // _loadFailed stays set for the rest of the session and is only
        // cleared once both files are deleted, which ClearAll does.
        // _unreadableFile names that file and _unreadableBackup the copy set
        // aside of it, so the notice can point at something real.
        internal static bool LoadFailed { get { lock (CacheGate) return _loadFailed; } }

        // Load() records a failure and serves defaults rather than throwing, so
        // a write path calls this first to learn that its save would be refused.
        internal static void ThrowIfUnreadable()
        {
            lock (CacheGate)
            {
                // A failure is only discovered by reading, so nothing cached and no failure
                // recorded means a read is needed first.
                if (!_loadFailed && _cache is null)
                    Load();
                if (_loadFailed)
                    throw new SettingsUnreadableException(_unreadableFile, _unreadableBackup);
            }
        }
        private static bool _loadFailed;
        private static string? _unreadableFile;
        private static string? _unreadableBackup;

        // Test hooks: one runs between the two file writes of a save, the other
        // before an update re-reads the settings of a switched profile.
        private static void RunWriteSplitBarrier() { }
        private static void RunProfileRereadBarrier() { }

        // Served from the cache while it holds the active profile's settings,
        // so the flag is not re-read and re-parsed on every call.
        public static bool IsBraromexCloudMode
        {
            // When the cache does not serve, the lock is released and Load takes it again. Load
            // returns a copy, so nothing is cached twice.
            get { lock (CacheGate) { if (CacheServes(ProfilePaths.Current)) return _cache!.IsBraromexCloudMode; } return Load().IsBraromexCloudMode; }
        }

        // Served from the cache in the same way as IsBraromexCloudMode.
        public static bool IsPamGatewayMode
        {
            get { lock (CacheGate) { if (CacheServes(ProfilePaths.Current)) return _cache!.IsPamGatewayMode; } return Load().IsPamGatewayMode; }
        }
        /// <summary>true when a <c>settings.json</c> exists (i.e. onboarding has
        /// been completed at least once on this machine).</summary>
        public static bool IsConfigured => File.Exists(ConfigPath);

        // Group order and collapsed groups as older versions kept them in the
        // settings files, for a one-time migration. Null when none are stored
        // or the files cannot be read.
        public static (List<string> OtherOrder,
                       List<string> CredOrder,
                       List<string> OtherCollapsed,
                       List<string> CredCollapsed)? ReadLegacyFolderState()
        {
            try
            {
                var merged = MergeSettings(ReadJson(ConfigPath, out _),
                                           ReadJson(PersonalPath, out _));
                // Non-string array elements are skipped.
                List<string> Arr(string name) =>
                    merged.TryGetPropertyValue(name, out var n) && n is JsonArray a
                        ? a.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
                           .Where(s => s is not null).Select(s => s!).ToList()
                        : new List<string>();
                var otherOrder = Arr("ClientGroupOrder");
                var credOrder = Arr("CredentialGroupOrder");
                var otherCollapsed = Arr("CollapsedGroups");
                var credCollapsed = Arr("CollapsedCredentialGroups");
                if (otherOrder.Count == 0 && credOrder.Count == 0 && otherCollapsed.Count == 0 && credCollapsed.Count == 0)
                    return null;
                return (otherOrder, credOrder, otherCollapsed, credCollapsed);
            }
            catch { return null; }
        }

        // The root directory the settings files live under.
        private static string SettingsRoot => RootOverride ?? TerminalManager.Services.ProfileFiles.Root;

        // The settings together with the profile folder they were read under.
        internal static AppSettings Load(out string profileDir)
        {
            lock (CacheGate)
            {
                var settings = Load();
                // _cacheProfile is set by Load whenever it reads from disk, so this names the
                // profile the answer was read under. That can differ from ProfilePaths.Current
                // read again afterwards.
                profileDir = _cacheProfile ?? ProfilePaths.Current;
                return settings;
            }
        }

        /// <summary>
        /// Returns a copy of the settings: the root settings.json overlaid with
        /// the active profile's own. Served from a cache while the profile and
        /// the root are unchanged; defaults when nothing is stored yet or the
        /// files could not be read.
        /// </summary>
        public static AppSettings Load()
        {
            lock (CacheGate)
            {
                var profile = ProfilePaths.Current;
                // A cache taken under another profile serves nothing now.
                if (_cache is not null && !CacheServes(profile)) _cache = null;
                if (_cache is null)
                {
                    // Set before reading, so the profile and root are recorded even when the read
                    // fails or finds no files.
                    _cacheProfile = profile;
                    _cacheRoot = SettingsRoot;
                    string? goneWrong = null;
                    try
                    {
                        // goneWrong tracks the file being read, so the catch below copies the one
                        // that failed rather than always the root file.
                        goneWrong = ConfigPath;
                        var rootObj = ReadJson(goneWrong, out var rootProtected);
                        goneWrong = PersonalPath;
                        var profileObj = ReadJson(goneWrong, out var profileProtected);
                        // No profile file yet, while the root file still holds
                        // personal fields from the no-profile layout: settle the
                        // root into the profiles and read both files again.
                        if (profileObj is null && rootObj is not null && ProfilePaths.AnyProfile() && HasPersonalFields(rootObj))
                        {
                            ProfilePaths.SettleWholeRoot();
                            goneWrong = ConfigPath;
                            rootObj = ReadJson(goneWrong, out rootProtected);
                            goneWrong = PersonalPath;
                            profileObj = ReadJson(goneWrong, out profileProtected);
                        }
                        // From here on, a failure in merging, deserializing or normalizing is
                        // attributed to the root settings.json.
                        goneWrong = ConfigPath;
                        if (rootObj is not null || profileObj is not null)
                        {
                            // Settings start from the global layer and are overlaid with
                            // this profile's.
                            _cache = ApplyKeepAliveDefault15(Normalize(
                                JsonSerializer.Deserialize<AppSettings>(
                                    MergeSettings(rootObj, profileObj))
                                ?? new AppSettings()));
                            // rootProtected and profileProtected are the plaintext flags from
                            // ReadJson, so true means that file was not DPAPI-protected. The
                            // upgrade runs only when a root file exists and either file was
                            // plaintext.
                            if (rootObj is not null
                                && (rootProtected || (profileObj is not null && profileProtected))
                                && string.Equals(ProfilePaths.Current, profile, StringComparison.OrdinalIgnoreCase))
                            {
                                // A plaintext settings.json is upgraded in place.
                                // Only under the profile this answer was read under:
                                // re-reading under another would write what was just
                                // read back under the profile that is now active.
                                try
                                {
                                    AppLog.Write("settings", "settings.json was stored in cleartext — re-encrypting it");
                                    // Save re-enters CacheGate on this thread, which Monitor
                                    // allows. _loadFailed is still false at this point, so the
                                    // write goes through and replaces _cache with what was
                                    // written. A failed save is only logged, and the settings just
                                    // read are still served.
                                    Save(_cache, profile);
                                }
                                catch (Exception ex)
                                {
                                    AppLog.Write("settings", $"re-encrypting settings.json failed: {ex.Message}");
                                }
                            }
                        }
                        // Nothing on disk yet: the caller's defaults are the answer.
                    }
                    catch (Exception ex) when (ex is not RealProfileAccessException)
                    {
                        // RealProfileAccessException is excluded from this catch and propagates to
                        // the caller. Every other read failure sets _loadFailed, and Save then
                        // refuses to write.
                        _cache = null;
                        _loadFailed = true;
                        AppLog.Write("settings", $"settings.json could not be read: {ex.Message}");
                        // Keep a copy, so the app having to serve defaults
                        // does not also mean the customisations are lost for good.
                        try
                        {
                            // goneWrong is null only when evaluating ConfigPath itself threw.
                            var unreadable = goneWrong ?? ConfigPath;
                            _unreadableFile = unreadable;
                            var backup = unreadable + ".bak";
                            // An existing .bak is never overwritten, so the first copy kept
                            // survives later failures. _unreadableBackup then points at that older
                            // copy.
                            if (!File.Exists(backup))
                                File.Copy(unreadable, backup);
                            _unreadableBackup = backup;
                            AppLog.Write("settings", $"A copy of the unreadable settings file was kept at {backup}");
                        }
                        catch { }
                    }
                    // Nothing cached (no file yet, or a failed read): serve defaults.
                    if (_cache is null)
                        return ApplyKeepAliveDefault15(new AppSettings());
                }
                // A copy, so changes the caller makes never reach the cache.
                return Clone(_cache);
            }
        }

        /// <summary>
        /// Writes <paramref name="settings"/> as JSON for the active profile.
        /// </summary>
        public static void Save(AppSettings settings)
        {
            Save(settings, ProfilePaths.Current);
        }

        // Writes the root settings.json (app config and global settings) and the
        // given profile folder's own settings.json, then caches what was written.
        // Refuses to write when settings.json could not be read this session.
        internal static void Save(AppSettings settings, string profileDir)
        {
            lock (CacheGate)
            {
                // Returns without throwing. A caller that needs to know the save was refused calls
                // ThrowIfUnreadable first.
                if (_loadFailed)
                {
                    AppLog.Write("settings", "Refusing to overwrite an unreadable settings.json with default settings.");
                    return;
                }
            }
            // Normalize changes the caller's object in place before it is split.
            Normalize(settings);
            // Split the one settings object onto two files: the root settings.json
            // carries the app-config/global fields, the rest go to the profile's
            // own file.
            var all = JsonSerializer.SerializeToNode(settings) as JsonObject ?? new JsonObject();
            var (root, prof) = SplitSettings(all);
            var opts = new JsonSerializerOptions { WriteIndented = true };
            // Both payloads are encrypted before either file is touched, so an encryption failure
            // leaves both files as they were.
            var rootData = ProtectRequired(root.ToJsonString(opts), "application settings");
            var profData = ProtectRequired(prof.ToJsonString(opts), "application settings");
            lock (CacheGate)
            {
                var committedRoot = SettingsRoot;
                // The root file is written first. If the profile write then throws, the root file
                // is already the new one and the cache is not updated.
                WriteAtomically(ConfigPath, rootData);
                try
                {
                    RunWriteSplitBarrier();
                }
                finally
                {
                    // The profile's file is written even if the hook throws, and
                    // the cache then holds what was written, under the root it
                    // was written to.
                    WriteAtomically(Path.Combine(profileDir, "settings.json"), profData);
                    // A copy, so later changes to the caller's object do not alter the cache.
                    _cache = Clone(settings);
                    _cacheProfile = profileDir;
                    _cacheRoot = committedRoot;
                }
            }
        }

        // The atomic write of one settings file: temp file, then a move over the
        // previous one.
        private static void WriteAtomically(string path, string payload)
        {
            RealProfileGuard.Check(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, payload);
            // File.Replace needs an existing destination, so a first write uses Move instead. The
            // temp file sits beside the target, so both are on the same volume. A leftover .tmp
            // from an earlier crash is overwritten by WriteAllText.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        // Reads one settings file's JSON object. A file that is absent is null
        // (not an error); a parse/decrypt failure throws so Load serves defaults
        // and refuses to overwrite the unreadable file.
        private static JsonObject? ReadJson(string path, out bool plaintext)
        {
            plaintext = false;
            RealProfileGuard.Check(path);
            if (!File.Exists(path)) return null;
            var raw = File.ReadAllText(path);
            // Upgrade path: values written before DPAPI was introduced may still
            // be plaintext JSON; either form is accepted transparently.
            var wasProtected = CryptoService.IsProtected(raw);
            // When a protected value cannot be decrypted, the raw text goes on to the parser.
            // plaintext stays false because the file was protected.
            var data = wasProtected && CryptoService.TryUnprotectLocal(raw, out var unprotected)
                ? unprotected
                : raw;
            plaintext = !wasProtected;
            // A JSON array, a scalar or a literal null throws here, so Load treats such a file as
            // unreadable rather than empty.
            return JsonNode.Parse(data) as JsonObject
                   ?? throw new System.IO.InvalidDataException("settings are not a JSON object");
        }

        /// <summary>
        /// A profile's own settings layered over the root <c>settings.json</c>,
        /// read straight from the files without touching the cache, or
        /// <c>null</c> when neither file exists or they cannot be read.
        /// </summary>
        public static AppSettings? PeekPersonal(string profileFolder)
        {
            try
            {
                // The root file is read but the profile file comes from profileFolder. There is no
                // cache, no migration and no re-encryption.
                var rootObj = ReadJson(ConfigPath, out _);
                var profileObj = ReadJson(Path.Combine(profileFolder, "settings.json"), out _);
                // Neither file: nothing stored yet.
                if (rootObj is null && profileObj is null) return null;
                return ApplyKeepAliveDefault15(Normalize(
                    JsonSerializer.Deserialize<AppSettings>(MergeSettings(rootObj, profileObj))
                    ?? new AppSettings()));
            }
            catch { return null; }
        }

        // Whether a root settings.json still holds fields that belong in a
        // profile's own file, as under the layout from before profiles.
        private static bool HasPersonalFields(JsonObject obj)
        {
            var rootFields = new HashSet<string>(ProfilePaths.RootSettingsFields, StringComparer.Ordinal);
            // Any key outside RootSettingsFields counts. An empty root object has none.
            return obj.Any(kv => !rootFields.Contains(kv.Key));
        }

        // Layer a profile's settings.json over the global root settings.json:
        // everything in the profile file is the profile's own; the root file owns
        // the root fields. Those are pinned from the root so a stray copy sitting
        // in the profile's file can never shadow the global.
        internal static JsonObject MergeSettings(JsonObject? rootObj, JsonObject? userObj)
        {
            // With no profile file, the root object is returned whole, without a copy, including
            // any personal fields it still holds.
            if (userObj is null) return rootObj ?? new JsonObject();
            // The profile object is copied by re-parsing, so userObj is never modified.
            var merged = (JsonNode.Parse(userObj.ToJsonString()) as JsonObject)!;
            // Example: root {"A":1} and profile {"A":2,"B":3}, where A is a root field, merge to
            // {"A":1,"B":3}. A root field the root file lacks is removed and falls back to the
            // AppSettings default.
            foreach (var field in ProfilePaths.RootSettingsFields)
            {
                if (rootObj is not null && rootObj.TryGetPropertyValue(field, out var v))
                    merged[field] = v?.DeepClone();
                else
                    merged.Remove(field);
            }
            return merged;
        }

        // Split a flat settings object onto the two settings files: the fields
        // the root file owns go to the first group, everything else to the
        // profile group.
        internal static (JsonObject Root, JsonObject Profile) SplitSettings(JsonObject all)
        {
            var root = new JsonObject();
            var prof = new JsonObject();
            var rootFields = new HashSet<string>(ProfilePaths.RootSettingsFields, StringComparer.Ordinal);
            foreach (var kv in all)
                (rootFields.Contains(kv.Key) ? root : prof)[kv.Key] = kv.Value?.DeepClone();
            return (root, prof);
        }

        /// <summary>
        /// Read-modify-write in one step, for callers that are not themselves
        /// reading and writing <see cref="AppSettings"/> for a living — a window
        /// that has handed its model away and must not be stale-written back over
        /// the model's own saves, or a one-off setting (the first run's "don't
        /// ask again").
        ///
        /// Reads the whole object, applies <paramref name="mutate"/> and writes it
        /// back through <see cref="Save(AppSettings)"/>, so encryption, atomic
        /// write and cache all stay in one place.
        /// </summary>
        public static AppSettings Update(Action<AppSettings> mutate)
        {
            lock (CacheGate)
            {
                // mutate can run twice when the profile switched between the read and the write,
                // so it must give the same result when applied to freshly read settings. The first
                // mutated copy is discarded.
                var s = Load(out var ownedBy);
                mutate(s);
                // Load named the profile the settings came from, so the write goes
                // back where they were read. When that is no longer the active
                // profile, the settings are read again and the change is applied
                // once more.
                if (!string.Equals(ownedBy, ProfilePaths.Current, StringComparison.OrdinalIgnoreCase))
                {
                    try { RunProfileRereadBarrier(); }
                    finally { s = Load(out ownedBy); mutate(s); }
                }
                // ownedBy comes from the last Load, so the write goes to the folder the settings
                // were read under, even if that is no longer the active profile.
                Save(s, ownedBy);
                return s;
            }
        }

        // Like Update, but only while the active profile is still profileDir and
        // the settings were read from it; returns false otherwise.
        internal static bool UpdateIn(string profileDir, Action<AppSettings> mutate)
        {
            lock (CacheGate)
            {
                // Checked before reading, and ownedBy is checked again after, because Load may
                // have read under another profile.
                if (!string.Equals(ProfilePaths.Current, profileDir, StringComparison.OrdinalIgnoreCase)) return false;
                var s = Load(out var ownedBy);
                if (!string.Equals(ownedBy, profileDir, StringComparison.OrdinalIgnoreCase)) return false;
                mutate(s);
                Save(s, profileDir);
                return true;
            }
        }

        /// <summary>Deletes the root and the active profile's settings.json and
        /// drops the cached copy. Used by the factory reset; the next
        /// <see cref="Load"/> then serves fresh defaults.</summary>
        public static void ClearAll()
        {
            lock (CacheGate)
            {
                var configFile = ConfigPath;
                var personalFile = PersonalPath;
                // Delete failures are swallowed, so the flag below is cleared only after both
                // files are confirmed gone.
                try { if (File.Exists(configFile)) File.Delete(configFile); } catch { }
                try { if (File.Exists(personalFile)) File.Delete(personalFile); } catch { }
                _cache = null;
                // A reset of the settings is the end of that damage: both files
                // are gone, so the next read is a clean first-run one.
                if (_loadFailed && !File.Exists(configFile) && !File.Exists(personalFile))
                {
                    _loadFailed = false;
                    _unreadableFile = null;
                    _unreadableBackup = null;
                }
                ProfilePaths.Forget();
            }
        }

        /// <summary>
        /// Settings saved before the default changed have an explicit 30
        /// seconds on disk. Those are treated as unmodified defaults once, at
        /// the next normal use; later values — including an intentional 30 —
        /// are preserved.
        /// </summary>
        internal static AppSettings ApplyKeepAliveDefault15(AppSettings settings)
        {
            if (settings.KeepAliveDefault15Applied) return settings;
            // Example: a stored 30 becomes 15 once. After the flag is saved, a 30 the user sets
            // later stays 30. Defaults pass through here too.
            if (settings.SshKeepAliveSeconds == 30)
                settings.SshKeepAliveSeconds = 15;
            settings.KeepAliveDefault15Applied = true;
            return settings;
        }

        private static AppSettings Clone(AppSettings s)
        {
            var json = JsonSerializer.Serialize(s);
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }

        /// <summary>
        /// Examples: 0 and -1 become 8, 4 becomes 8, 200 becomes 128, and 12 stays 12.
        /// </summary>
        public static int NormalizeMinimumPasswordLength(int value) =>
            Math.Clamp(value <= 0 ? DefaultMinimumPasswordLength : value,
                       MinPasswordLengthFloor,
                       MinPasswordLengthCeiling);

        private static AppSettings Normalize(AppSettings settings)
        {
            // Always one instance per settings object, even if the
            // deserialized JSON omitted the list entirely.
            settings.LastOpenConnectionIds ??= new List<int>();
            settings.LastOpenSessions ??= new List<LastOpenSessionEntry>();
            // Rebuilt every time as a new instance with an ordinal comparer.
            settings.SessionWindowPlacements = new Dictionary<string, string>(
                settings.SessionWindowPlacements ?? new Dictionary<string, string>(),
                StringComparer.Ordinal);
            settings.AiPinnedConnectionUids = new HashSet<string>(
                settings.AiPinnedConnectionUids ?? new HashSet<string>(),
                StringComparer.Ordinal);
            settings.AiPanelWidths ??= new Dictionary<string, double>(StringComparer.Ordinal);
            // Blank keys and NaN or infinite widths are dropped, and the rest are clamped, e.g.
            // 100 becomes 280 and 5000 becomes 1200.
            settings.AiPanelWidths = settings.AiPanelWidths
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) &&
                               double.IsFinite(pair.Value))
                .ToDictionary(pair => pair.Key,
                              pair => Math.Clamp(pair.Value, 280, 1200),
                              StringComparer.Ordinal);
            settings.MinimumPasswordLength =
                NormalizeMinimumPasswordLength(settings.MinimumPasswordLength);
            // Keep the VNC options inside what the protocol and the
            // implementations actually accept — a hand-edited or
            // corrupt settings.json must not push 0 or 500 into the
            // dialog. Out of range collapses back to the defaults.
            settings.VncMaxUpdateRate = Math.Clamp(
                settings.VncMaxUpdateRate <= 0 ? 60 : settings.VncMaxUpdateRate, 1, 60);
            settings.VncConnectTimeoutSeconds = Math.Clamp(
                settings.VncConnectTimeoutSeconds <= 0 ? 15 : settings.VncConnectTimeoutSeconds, 1, 120);
            settings.RdpProbeTimeoutSeconds = Math.Clamp(
                settings.RdpProbeTimeoutSeconds <= 0 ? 5 : settings.RdpProbeTimeoutSeconds, 3, 30);
            // Anything other than "crisp", including null or a different case, becomes "smooth".
            if (settings.VncScalingQuality != "crisp")
                settings.VncScalingQuality = "smooth";
            settings.VncPreferredEncoding = AppSettings.NormalizeVncEncoding(settings.VncPreferredEncoding);
            settings.VncEncryption = AppSettings.NormalizeVncEncryption(settings.VncEncryption);
            settings.ArdScreenMode = AppSettings.NormalizeArdScreenMode(settings.ArdScreenMode);
            settings.ArdVideoCodec = AppSettings.NormalizeArdVideoCodec(settings.ArdVideoCodec);
            // The same rule as the VNC options above: a hand-edited settings.json
            // must not push 0 or 10000 into the ARD session's frame-rate and
            // bandwidth caps.
            settings.ArdRefreshRate = ArdOptions.NormalizeRefreshRate(settings.ArdRefreshRate);
            settings.ArdMaxBitrateMbps = ArdOptions.NormalizeMaxBitrateMbps(settings.ArdMaxBitrateMbps);
            // Colour depth 8–32, security level 0–3.
            settings.RdpDefaults.ColorDepth = Math.Clamp(
                settings.RdpDefaults.ColorDepth <= 0 ? 32 : settings.RdpDefaults.ColorDepth, 8, 32);
            settings.RdpDefaults.AuthLevel = Math.Clamp(
                settings.RdpDefaults.AuthLevel < 0 ? 2 : settings.RdpDefaults.AuthLevel, 0, 3);
            settings.LanguageCode = NormalizeLanguage(settings.LanguageCode);
            // Any mode other than PostgreSQL, cloud or gateway falls back to the
            // local database.
            if (!settings.IsPostgreSqlMode && !settings.IsBraromexCloudMode && !settings.IsPamGatewayMode)
                settings.DatabaseMode = "Local";
            // PAM gateway fields: never null — values persist as empty or real.
            settings.PamGatewayUrl ??= "";
            settings.PamGatewayLogin ??= "";
            settings.PamGatewayToken ??= "";
            settings.PamGatewayDevice ??= "";
            settings.PamGatewayDeviceGateway ??= "";

            // Always ensure a database path is set so the app never
            // crashes with a null path on first run. A cloud-mode database
            // lives on the server, and a gateway-mode one has no local
            // file either.
            if (!settings.IsCloudMode && !settings.IsPamGatewayMode)
            {
                // The legacy default path is also moved to the new default, after its database has
                // been copied over.
                if (string.IsNullOrWhiteSpace(settings.DatabasePath) ||
                    SamePath(settings.DatabasePath, LegacyDefaultDbPath))
                {
                    CopyLegacyDefaultDatabaseIfNeeded();
                    settings.DatabasePath = DefaultDbPath;
                }
            }

            return settings;
        }

        private static string NormalizeLanguage(string? languageCode)
        {
            return TerminalManager.Localization.UiLanguages.Normalize(languageCode);
        }

        private static bool SamePath(string left, string right)
        {
            try
            {
                // Trailing separators are trimmed so "C:\x\" matches "C:\x". GetFullPath can throw
                // on an invalid path, which falls back to a plain comparison.
                return string.Equals(
                    Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static void CopyLegacyDefaultDatabaseIfNeeded()
        {
            try
            {
                // An existing data.db is never overwritten. A failed copy is only logged, and the
                // path still switches to DefaultDbPath.
                if (!File.Exists(LegacyDefaultDbPath) || File.Exists(DefaultDbPath))
                    return;
                // The destination folder may not exist yet on a first run;
                // File.Copy would otherwise fail.
                Directory.CreateDirectory(Path.GetDirectoryName(DefaultDbPath)!);
                File.Copy(LegacyDefaultDbPath, DefaultDbPath);
            }
            catch (Exception ex)
            {
                AppLog.Write("db", $"Copying the legacy default database failed: {ex.Message}");
            }
        }

        /// <summary>
        /// A null result means protection was unavailable, and ProtectRequired turns that into an
        /// exception.
        /// </summary>
        internal static Func<string, string?> ProtectForStorage { get; set; } =
            CryptoService.ProtectForCurrentWindowsUser;
    }

    // Thrown on a write once settings.json proved unreadable this session; it
    // names the file and the backup copy kept of it.
    internal sealed class SettingsUnreadableException : System.IO.IOException
    {
        public string? File { get; }
        public string? Backup { get; }
        public SettingsUnreadableException(string? file, string? backup)
            : base($"settings.json could not be read in this session, so settings are not saved{(file is null ? "" : $": {file}")}") { File = file; Backup = backup; }
    }

    /// <summary>
    /// Tells the user that settings.json could not be read this session, so
    /// changes to settings are not saved.
    /// </summary>
    internal static class SettingsUnreadable
    {
        internal static string Text(string? file, string? backup)
        {
            // Without a file name, the notice says "settings.json".
            file ??= "settings.json";
            return backup is null
                ? TerminalManager.Localization.LocalizationService.T("The settings file {0} could not be read, so changes to settings are not saved in this session. To start over, delete or rename the file and restart the app.", file)
                : TerminalManager.Localization.LocalizationService.T("The settings file {0} could not be read, so changes to settings are not saved in this session. A copy is kept as {1}. To start over, delete or rename the file and restart the app.", file, backup);
        }

        internal static string Text(SettingsUnreadableException ex) =>
            Text(ex.File, ex.Backup);

        // Once per session is enough.
        private static int _told;
        internal static void WarnOnce()
        {
            try
            {
                if (!SettingsService.LoadFailed) return;
                // The flag is set before the notice is shown, so a failed notice is not retried
                // and concurrent callers show it once.
                if (Interlocked.Exchange(ref _told, 1) != 0) return;
                string? file, backup;
                // This fetches the file names under the lock. If the failure has been cleared in
                // the meantime, nothing is shown.
                try { SettingsService.ThrowIfUnreadable(); return; }
                catch (SettingsUnreadableException ex) { (file, backup) = (ex.File, ex.Backup); }
                SettingsWrite.Notice(Text(file, backup), TerminalManager.Localization.LocalizationService.T("Settings"));
            }
            catch (Exception ex) { AppLog.Write("settings", $"the unreadable-settings notice could not be shown: {ex.GetType().Name}"); }
        }

        /// <summary>A reset starts fresh - the file is gone - so the next failure is the first.</summary>
        internal static void ForgetTold() => _told = 0;
    }

    /// <summary>
    /// Writes single settings as they change and, when a write fails, puts
    /// the UI back and tells the user.
    /// </summary>
    internal static class SettingsWrite
    {
        internal static Action<string, string> Notice { get; set; } = (message, title) =>
            Views.AppDialog.Show(message, title,
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

        /// <summary>
        /// Saves one setting through <see cref="SettingsService.Update"/>. When
        /// settings.json is unreadable this session or the write fails,
        /// <paramref name="putBack"/> restores the UI and the user is told.
        /// Returns whether the setting was saved.
        /// </summary>
        internal static bool TryUpdate(Action<AppSettings> mutate, string title = "Settings", Action? putBack = null)
        {
            try
            {
                // Save returns silently on an unreadable file, so without this check the method
                // would report true for a setting that was never written.
                SettingsService.ThrowIfUnreadable();
                SettingsService.Update(mutate);
                return true;
            }
            catch (SettingsUnreadableException ex)
            {
                AppLog.Write("settings", "a setting was not saved: settings.json could not be read this session");
                putBack?.Invoke();
                try { Notice(SettingsUnreadable.Text(ex), TerminalManager.Localization.LocalizationService.T(title)); }
                catch (Exception noticeEx) { AppLog.Write("settings", $"the notice could not be shown: {noticeEx.GetType().Name}"); }
                return false;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
                AppLog.Write("settings", $"saving a setting failed: {ex.GetType().Name}: {ex.Message}");
                putBack?.Invoke();
                try { Notice(TerminalManager.Localization.LocalizationService.T("Could not save: {0}", ex.Message), TerminalManager.Localization.LocalizationService.T(title)); }
                catch (Exception noticeEx) { AppLog.Write("settings", $"the notice could not be shown: {noticeEx.GetType().Name}"); }
                return false;
            }
        }

        /// <summary>
        /// Wires a toggle that is saved the moment it changes:
        /// <paramref name="show"/> applies the value, <paramref name="store"/>
        /// writes it, and a failed write shows the old value again and flips
        /// the button back.
        /// </summary>
        internal static void BindToggle(System.Windows.Controls.Primitives.ToggleButton button,
            Action<bool> show, Action<AppSettings, bool> store, string title = "Settings")
        {
            var reverting = false;
            void Handle(bool on)
            {
                // Setting IsChecked in the put-back raises Checked or Unchecked again. Without
                // this guard, that would try to save the old value and could show a second notice.
                if (reverting) return;
                // The new value is shown before the save, so the put-back has something to undo.
                show(on);
                TryUpdate(s => store(s, on), title, () =>
                {
                    reverting = true;
                    try { show(!on); button.IsChecked = !on; }
                    finally { reverting = false; }
                });
            }
            button.Checked += (_, _) => Handle(true);
            button.Unchecked += (_, _) => Handle(false);
        }
    }
}
