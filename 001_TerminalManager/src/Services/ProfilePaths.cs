using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TerminalManager.Services;

/// <summary>
/// Where each account's data lives: one folder per account under
/// %LocalAppData%\BURSUcm\Users\&lt;name&gt;-&lt;fp&gt;. The marker last-user.json in the root
/// names the account folder to open next launch.
/// </summary>
public static class ProfilePaths
{
	public const string UsersDirName = "Users";

	/// <summary>
	/// The profile used before any account has signed in. Its contents move into the
	/// folder of the first account that signs in while no marker exists.
	/// </summary>
	public const string DefaultProfileName = "_default";

	public const string MarkerFileName = "last-user.json";
	public const string PendingLegacyFileName = "pending-legacy.json";

	/// <summary>Settings that stay in the root settings.json; every other field is personal.</summary>
	public static readonly string[] RootSettingsFields =
	[
		"DatabaseMode", "DatabasePath", "PostgreSqlConnectionString", "BraromexCloudPortalUrl", "PamGatewayUrl",
		"LanguageCode", "MasterPasswordEnabled", "MasterSalt", "MasterVerifier", "MasterKdf",
		"MinimumPasswordLength", "PasswordRequireLowercase", "PasswordRequireUppercase",
		"PasswordRequireDigit", "PasswordRequireSpecial", "LastUpdateCheckUtc", "SkippedUpdateVersion",
		"AiAutoRunReadOnly", "RememberMasterAfterSetup", "RememberMasterAfterSetupFor",
		"RememberMasterAfterSetupDb",
	];

	private static readonly object Gate = new();
	private static string _root = ProfileFiles.Root;
	private static string? _current;

	private static readonly HashSet<string> IdentityKeys = new(StringComparer.Ordinal)
	{
		"host", "server", "port", "database", "db", "username", "user id", "userid", "user",
	};

	private static readonly string[] CloudOnlyFields =
	[
		"BraromexCloudApiToken", "BraromexCloudAccountEmail", "BraromexCloudAuthProvider",
		"BraromexCloudDatabaseId", "BraromexCloudDatabaseLabel", "BraromexCloudDatabaseHandle",
	];

	private static readonly string[] LocalOnlyFields = ["SavedPassword"];

	private static readonly Regex ReservedName = new(
		"^(con|prn|aux|nul|com[0-9]|lpt[0-9])(\\.|$)",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	public static string Root
	{
		get
		{
			lock (Gate)
			{
				return _root;
			}
		}
	}

	public static void Configure(string root)
	{
		lock (Gate)
		{
			_root = root;
			_current = null;
		}
	}

	/// <summary>
	/// Raised, outside the lock, when the live account folder changes, so holders of files
	/// in the old folder can release them.
	/// </summary>
	public static event Action? Switched;

	/// <summary>
	/// Folder of the account currently signed in (or last signed in): the last marked
	/// account's folder when it exists, otherwise the default profile.
	/// </summary>
	public static string Current
	{
		get
		{
			lock (Gate)
			{
				// Resolved lazily and cached until Configure, SwitchTo or Forget resets it; a
				// marker whose folder has since been deleted falls back to the default profile.
				if (_current is null)
				{
					var marker = ReadMarker();
					var marked = marker is null ? null : Path.Combine(_root, UsersDirName, marker.Folder);
					_current = marked is not null && Directory.Exists(marked)
						? marked
						: Path.Combine(_root, UsersDirName, DefaultProfileName);
				}
				return _current;
			}
		}
	}

	/// <summary>
	/// Name of the live folder ("ada-4f2e9a11"), for log lines.
	/// </summary>
	public static string CurrentFolderName => Path.GetFileName(Current);

	/// <summary>
	/// The file or folder <paramref name="name"/> in the active account's folder,
	/// creating that folder if it is not there yet.
	/// </summary>
	public static string In(string name)
	{
		var folder = Current;
		// Failures are swallowed; the path is returned anyway and the caller's own file access
		// will report the problem.
		try { Directory.CreateDirectory(folder); } catch { }
		return Path.Combine(folder, name);
	}

	/// <summary>
	/// Stable identity for the configured store and account: which server, plus the
	/// trimmed, lower-cased login.
	/// </summary>
	public static string IdentityFor(AppSettings s, string username)
	{
		// The server part is hashed to 16 hex characters, so connection strings and paths are
		// never stored in the identity itself; the login is compared case-insensitively after
		// trimming.
		var server = s.DatabaseMode == "BURSUcloud"
			? "bursucloud:" + s.BraromexCloudDatabaseId.ToString(System.Globalization.CultureInfo.InvariantCulture)
			: s.IsPamGatewayMode
				? "pam:" + Fingerprint((s.PamGatewayUrl ?? "").Trim().ToLowerInvariant(), 16)
				: s.DatabaseMode == "PostgreSQL"
					? "pg:" + Fingerprint(ConnectionIdentity(s.GetPostgreSqlConnectionString() ?? ""), 16)
					: "local:" + Fingerprint(NormalizePath(s.DatabasePath), 16);
		return server + "|" + (username ?? "").Trim().ToLowerInvariant();
	}

	/// <summary>
	/// Which server and login a PostgreSQL connection string points at: only the keys
	/// in <see cref="IdentityKeys"/>, lower-cased keys, trimmed values, sorted.
	/// </summary>
	internal static string ConnectionIdentity(string connectionString)
	{
		var pairs = new List<KeyValuePair<string, string>>();
		try
		{
			var b = new System.Data.Common.DbConnectionStringBuilder
			{
				ConnectionString = connectionString,
			};
			foreach (string k in b.Keys)
				pairs.Add(new(k, b[k]?.ToString() ?? ""));
		}
		catch (ArgumentException)
		{
			// Fallback for strings the builder rejects: split on ';' and '=', skipping items with
			// no key; a value containing ';' is cut short here.
			foreach (var item in connectionString.Split(';'))
			{
				var eq = item.IndexOf('=');
				if (eq > 0)
					pairs.Add(new(item[..eq], item[(eq + 1)..]));
			}
		}
		var parts = new List<string>();
		foreach (var kv in pairs)
		{
			var key = kv.Key.Trim().ToLowerInvariant();
			if (IdentityKeys.Contains(key))
				parts.Add(key + "=" + kv.Value.Trim());
		}
		// Ordinal sort makes key order in the connection string irrelevant, so "Host=a;Port=5" and
		// "port=5;host=a" give the same identity.
		parts.Sort(StringComparer.Ordinal);
		return string.Join(";", parts);
	}

	public static string FolderNameFor(string identity, string username) =>
		SafeName(username) + "-" + Fingerprint(identity, 8);

	public static string FolderFor(string identity, string username) =>
		Path.Combine(Root, UsersDirName, FolderNameFor(identity, username));

	/// <summary>
	/// Point this process at the account just signed in: its folder is created, data
	/// left at the pre-0.15 top level is moved into the first folder made under it, and
	/// the marker is rewritten so the next launch opens straight into this folder.
	/// Returns whether this changed the live folder, so the window can be relit.
	/// </summary>
	public static bool SwitchTo(string identity, string username, IEnumerable<string> legacyEntries)
	{
		var changed = false;
		lock (Gate)
		{
			var target = FolderFor(identity, username);
			var prior = ReadMarker();
			var existed = Directory.Exists(target);
			// Decided before CreateDirectory below, which would otherwise make this folder count
			// as an existing profile; only the very first account on a machine with no marker and
			// no account folder takes the top-level legacy data.
			var firstEver = prior is null && !existed && !AnyProfile();
			Directory.CreateDirectory(target);
			// Only a newly created folder is narrowed to owner-only access; an existing folder
			// keeps whatever mode it already had.
			if (!existed && !OperatingSystem.IsWindows())
				try { File.SetUnixFileMode(target, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead); } catch { }
			var entries = legacyEntries.ToList();

			// Entries the last marker still listed as pending are kept in that folder's
			// own pending list.
			var unmet = prior?.PendingLegacy;
			// Entries the last marker still listed are merged into the previous folder's
			// pending-legacy.json, so they are retried the next time that folder is switched to.
			if (unmet is { Count: > 0 })
			{
				var previous = Path.Combine(_root, UsersDirName, prior!.Folder);
				if (Directory.Exists(previous))
					WritePendingLegacy(previous, ReadPendingLegacy(previous).Union(unmet, StringComparer.Ordinal).ToList());
			}

			if (firstEver)
			{
				WritePendingLegacy(target, MoveLegacyEntries(_root, target, entries));
				// The first account also takes the personal part of the old root settings.json.
				SplitLegacyRootSettings(Path.Combine(target, "settings.json"));
			}
			else
			{
				// With no target given, the personal part goes to its owner's folder only when
				// that can be found; otherwise only a file that already exists is split.
				SplitLegacyRootSettings(null);
				// Retry the entries an earlier switch could not move into this folder.
				var held = new HashSet<string>(entries, StringComparer.Ordinal);
				var heldSkipped = ReadPendingLegacy(target).Where(held.Contains).ToList();
				if (heldSkipped.Count > 0)
					WritePendingLegacy(target, MoveLegacyEntries(_root, target, heldSkipped));
			}
			// The default profile is merged only while no marker exists, meaning nobody has signed
			// in yet; after that it is left alone.
			if (prior is null)
				MoveDefaultProfileInto(target);

			WriteMarker(new() { Identity = identity, Username = username, Folder = Path.GetFileName(target) });
			// Compared case-insensitively to match Windows paths; a switch to the same folder
			// reports false and raises no Switched.
			changed = !string.Equals(_current, target, StringComparison.OrdinalIgnoreCase);
			_current = target;
		}
		if (changed)
			// Outside the lock.
			Switched?.Invoke();
		return changed;
	}

	/// <summary>
	/// The last signed-in account, as written to the marker file.
	/// </summary>
	public sealed class Marker
	{
		public string Identity { get; set; } = "";
		public string Username { get; set; } = "";
		/// <summary>Folder name under <c>Users\</c>.</summary>
		public string Folder { get; set; } = "";

		/// <summary>
		/// Legacy entries a migration wanted to move but could not.
		/// </summary>
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public List<string>? PendingLegacy { get; set; }
	}

	/// <summary>Whole-file write: to a sibling temp, then replace.</summary>
	private static void WriteAtomically(string path, string text)
	{
		var temp = path + ".tmp";
		// Writing to a sibling first means a crash leaves either the old file or the new one,
		// never a half-written file.
		File.WriteAllText(temp, text);
		if (!OperatingSystem.IsWindows())
			try { File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite); } catch { }
		if (File.Exists(path))
			File.Replace(temp, path, null);
		else
			File.Move(temp, path);
	}

	/// <summary>
	/// The marker in the root, or null when it is missing, unreadable or does not name a
	/// plain folder.
	/// </summary>
	public static Marker? ReadMarker()
	{
		try
		{
			var path = Path.Combine(_root, MarkerFileName);
			if (!File.Exists(path))
				return null;
			var text = File.ReadAllText(path);
			string? raw;
			if (CryptoService.IsProtected(text))
				raw = CryptoService.TryUnprotectLocal(text, out var unprotected) ? unprotected : null;
			else
				raw = text;
			if (raw is null)
				return null;
			var marker = JsonSerializer.Deserialize<Marker>(raw);
			if (marker is null || string.IsNullOrEmpty(marker.Folder))
				return null;
			// A marker is one folder name under Users\; anything else would point outside it.
			if (marker.Folder != Path.GetFileName(marker.Folder) || marker.Folder is "." or "..")
				return null;
			return marker;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>Legacy entries still waiting to be moved into <paramref name="folder"/>.</summary>
	public static List<string> ReadPendingLegacy(string folder)
	{
		try
		{
			var path = Path.Combine(folder, PendingLegacyFileName);
			return File.Exists(path)
				? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) ?? []
				: [];
		}
		catch
		{
			return [];
		}
	}

	/// <summary>An empty list removes the file.</summary>
	private static void WritePendingLegacy(string folder, List<string> pending)
	{
		var path = Path.Combine(folder, PendingLegacyFileName);
		try
		{
			// Deleting a missing file does not throw, so an empty list on a folder with no pending
			// file is a no-op.
			if (pending.Count == 0)
				File.Delete(path);
			else
				File.WriteAllText(path, JsonSerializer.Serialize(pending));
		}
		catch
		{
		}
	}

	/// <summary>
	/// The profile folders for one username: <c>Users\&lt;name&gt;-&lt;fp&gt;</c>.
	/// </summary>
	public static IEnumerable<string> FoldersFor(string username)
	{
		var users = Path.Combine(Root, UsersDirName);
		if (!Directory.Exists(users)) return [];
		var prefix = SafeName(username) + "-";
		// Prefix match on "name-" can also match a longer name that begins with the same text and
		// a dash; callers recheck each folder with FolderNameFor.
		return Directory.EnumerateDirectories(users)
			.Where(d => Path.GetFileName(d).StartsWith(prefix, StringComparison.Ordinal))
			.ToList();
	}

	/// <summary>
	/// The identity this install knows the account by without asking the server, or null
	/// when nothing here can say. Candidates whose settings <paramref name="usable"/>
	/// accepts win; otherwise the first candidate; otherwise, on a machine with no marker
	/// and no profile, the configured cloud account when the username is its e-mail.
	/// </summary>
	public static string? FindOfflineIdentity(AppSettings current, string username,
		Func<string, AppSettings?> peek, Func<string, AppSettings, bool>? usable = null)
	{
		var direct = IdentityFor(current, username);
		string? fallback = null;
		foreach (var (identity, folder) in OfflineCandidates(direct, username, peek))
		{
			if (usable is null)
				return identity;
			// The first existing candidate is remembered so that, if none passes usable, it is
			// still returned rather than null.
			fallback ??= identity;
			var peeked = peek(folder);
			if (peeked is not null && usable(folder, peeked))
				return identity;
		}
		if (fallback is not null)
			return fallback;
		// Last resort for a fresh install signed into the cloud: with no marker and no profile,
		// the configured identity is trusted when the e-mail matches the username ignoring case.
		if (ReadMarker() is null && !AnyProfile()
			&& current.DatabaseMode == "BURSUcloud"
			&& current.BraromexCloudDatabaseId > 0
			&& string.Equals(current.BraromexCloudAccountEmail.Trim(), (username ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
			return direct;
		return null;
	}

	// The folder for the configured identity first, then every other folder of this
	// username whose own settings rebuild its folder name.
	private static IEnumerable<(string Identity, string Folder)> OfflineCandidates(string direct,
		string username, Func<string, AppSettings?> peek)
	{
		var directFolder = FolderFor(direct, username);
		if (Directory.Exists(directFolder))
			yield return (direct, directFolder);
		foreach (var folder in FoldersFor(username))
		{
			if (string.Equals(Path.GetFileName(folder), Path.GetFileName(directFolder), StringComparison.Ordinal))
				continue;
			var peeked = peek(folder);
			if (peeked is null)
				continue;
			var id = IdentityFor(peeked, username);
			// A folder counts only if its own settings hash back to its own name; folders copied
			// in or renamed are skipped.
			if (string.Equals(FolderNameFor(id, username), Path.GetFileName(folder), StringComparison.Ordinal))
				yield return (id, folder);
		}
	}

	/// <summary>
	/// Whether any account folder (other than the default profile) exists at all.
	/// </summary>
	public static bool AnyProfile()
	{
		var users = Path.Combine(Root, UsersDirName);
		return Directory.Exists(users) &&
			Directory.EnumerateDirectories(users).Any(d => Path.GetFileName(d) != DefaultProfileName);
	}

	private static void WriteMarker(Marker m)
	{
		Directory.CreateDirectory(_root);
		var plain = JsonSerializer.Serialize(m);
		// Falls back to plain JSON when protection is unavailable; ReadMarker accepts both forms.
		var stored = CryptoService.ProtectForCurrentWindowsUser(plain) ?? plain;
		File.WriteAllText(Path.Combine(_root, MarkerFileName), stored);
	}

	/// <summary>
	/// Sign out as far as this machine goes: the marker is removed and the next read of
	/// <see cref="Current"/> starts over.
	/// </summary>
	public static void Forget()
	{
		bool changed;
		lock (Gate)
		{
			try { File.Delete(Path.Combine(_root, MarkerFileName)); } catch { }
			changed = _current is not null;
			_current = null;
		}
		if (changed)
			Switched?.Invoke();
	}

	/// <summary>
	/// Whether this username already has a folder here for this identity.
	/// </summary>
	public static bool ProfileExists(string identity, string username) =>
		Directory.Exists(FolderFor(identity, username));

	/// <summary>
	/// Remove the account's folder from
	/// <c>%LocalAppData%\BURSUcm\Users\&lt;name&gt;-&lt;fp&gt;</c> and whatever it holds.
	/// </summary>
	/// <returns>False (and touches nothing) when the account has no folder here.</returns>
	/// <exception cref="InvalidOperationException">
	/// The folder is the one this process has open.
	/// </exception>
	public static bool DeleteProfile(string identity, string username)
	{
		var folder = FolderFor(identity, username);
		lock (Gate)
		{
			// Checked under the lock, but the delete itself runs outside it.
			if (string.Equals(folder, _current, StringComparison.OrdinalIgnoreCase))
				throw new InvalidOperationException(
					"The signed-in account's local data cannot be removed while it is in use.");
		}
		if (!Directory.Exists(folder))
			return false;
		Directory.Delete(folder, recursive: true);
		return true;
	}

	/// <summary>
	/// Moves each entry from <paramref name="root"/> into <paramref name="target"/>. An entry
	/// is a path, a path ending in <c>*</c> for every file with that prefix, and may end in
	/// <c>=&gt;subfolder</c>. Returns the entries that could not be moved (wholly).
	/// </summary>
	private static List<string> MoveLegacyEntries(string root, string target, IEnumerable<string> entries)
	{
		var failed = new List<string>();
		foreach (var entry in entries)
		{
			var arrow = entry.IndexOf("=>", StringComparison.Ordinal);
			var source = arrow < 0 ? entry : entry[..arrow];
			var destination = arrow < 0 ? target : Path.Combine(target, entry[(arrow + 2)..]);
			try
			{
				if (source.EndsWith("*", StringComparison.Ordinal))
				{
					// "logs/app*" enumerates files starting with "app" in root\logs; a missing
					// directory counts as nothing to move, not as a failure.
					var pattern = source[..^1];
					var dir = Path.Combine(root, Path.GetDirectoryName(pattern) ?? "");
					var prefix = Path.GetFileName(pattern);
					if (!Directory.Exists(dir))
						continue;
					var anyFailed = false;
					foreach (var file in Directory.EnumerateFiles(dir, prefix + "*"))
					{
						try { MoveOne(file, Path.Combine(destination, Path.GetFileName(file))); }
						catch { anyFailed = true; }
					}
					// One failed file keeps the whole wildcard entry pending; files already moved
					// are not found again on retry.
					if (anyFailed)
						failed.Add(entry);
					continue;
				}
				MoveOne(Path.Combine(root, source), Path.Combine(destination, Path.GetFileName(source)));
			}
			catch
			{
				failed.Add(entry);
			}
		}
		return failed;
	}

	/// <summary>
	/// Moves the default profile's contents (settings backups excepted) into
	/// <paramref name="target"/>; what the target already has wins.
	/// </summary>
	private static void MoveDefaultProfileInto(string target)
	{
		var source = Path.Combine(_root, UsersDirName, DefaultProfileName);
		if (!Directory.Exists(source) || string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
			return;
		// A linked default profile is never followed, so nothing outside the data root is moved.
		if (IsLink(source))
			return;
		foreach (var entry in Directory.EnumerateFileSystemEntries(source))
		{
			// Settings backups stay in the default profile and are not carried into the account
			// folder.
			if (Path.GetFileName(entry).StartsWith("settings.json.bak-", StringComparison.OrdinalIgnoreCase))
				continue;
			try { MoveOne(entry, Path.Combine(target, Path.GetFileName(entry)), staleSourceLoses: true); } catch { }
		}
	}

	/// <summary>
	/// Splits the root settings.json into the app-wide fields, which stay, and the personal
	/// ones, which go to <paramref name="personalPath"/> (or to the owner's folder when it can
	/// be found). An existing personal file is never overwritten.
	/// </summary>
	private static void SplitLegacyRootSettings(string? personalPath)
	{
		try
		{
			var rootPath = Path.Combine(_root, "settings.json");
			if (!File.Exists(rootPath))
				return;
			// An account's existing settings.json is never overwritten; the personal part is then
			// sent to its owner's folder or dropped.
			if (personalPath is not null && File.Exists(personalPath))
				personalPath = null;
			var text = File.ReadAllText(rootPath);
			var isProtected = CryptoService.IsProtected(text);
			string? raw = isProtected
				? CryptoService.TryUnprotectLocal(text, out var unprotected) ? unprotected : null
				: text;
			if (raw is null || JsonNode.Parse(raw) is not JsonObject whole)
				return;
			var rootFields = new HashSet<string>(RootSettingsFields, StringComparer.Ordinal);
			var shared = new JsonObject();
			var personal = new JsonObject();
			foreach (var p in whole)
				(rootFields.Contains(p.Key) ? shared : personal)[p.Key] = p.Value?.DeepClone();
			// When nothing personal remains the root file has already been split and is left
			// untouched.
			if (personal.Count == 0)
				return;
			personalPath ??= OwnersPersonalPath(whole, personal);
			var options = new JsonSerializerOptions { WriteIndented = true };
			var personalText = personal.ToJsonString(options);
			var sharedText = shared.ToJsonString(options);
			if (isProtected)
			{
				var protectedPersonal = CryptoService.ProtectForCurrentWindowsUser(personalText);
				var protectedShared = CryptoService.ProtectForCurrentWindowsUser(sharedText);
				// If either half cannot be re-protected nothing is written, so encrypted settings
				// are never saved as plain text.
				if (protectedPersonal is null || protectedShared is null)
					return;
				personalText = protectedPersonal;
				sharedText = protectedShared;
			}
			if (personalPath is not null)
				WriteAtomically(personalPath, personalText);
			// Personal settings are written before the root is rewritten, so a failure in between
			// leaves the root file whole.
			WriteAtomically(rootPath, sharedText);
		}
		catch
		{
		}
	}

	/// <summary>
	/// The settings.json path in the folder of the account the root settings belong to, or
	/// null when that account or a free folder for it cannot be found. Drops the fields of
	/// the other storage mode from <paramref name="personal"/>.
	/// </summary>
	private static string? OwnersPersonalPath(JsonObject whole, JsonObject personal)
	{
		try
		{
			var settings = JsonSerializer.Deserialize<AppSettings>(whole);
			if (settings is null)
				return null;
			var cloud = settings.DatabaseMode == "BURSUcloud";
			var owner = cloud ? settings.BraromexCloudAccountEmail : settings.SavedUsername;
			if (string.IsNullOrWhiteSpace(owner))
				return null;
			// Only the fields of the mode in use are carried over; for example a cloud owner never
			// receives SavedPassword.
			foreach (var field in cloud ? LocalOnlyFields : CloudOnlyFields)
				personal.Remove(field);
			var folder = FolderFor(IdentityFor(settings, owner), owner);
			if (!Directory.Exists(folder))
			{
				var free = FoldersFor(owner)
					.Where(d => Path.GetFileName(d).Length == FolderNameFor("", owner).Length)
					.Where(Free).ToList();
				// Without an exact folder, only a single free folder for this owner qualifies;
				// with zero or several there is none, and the personal part is dropped.
				if (free.Count != 1)
					return null;
				folder = free[0];
			}
			return Free(folder) ? Path.Combine(folder, "settings.json") : null;
		}
		catch
		{
			return null;
		}

		static bool Free(string folder) => !File.Exists(Path.Combine(folder, "settings.json"));
	}

	/// <summary>Splits the root settings.json without a known owner folder.</summary>
	public static void SettleWholeRoot()
	{
		lock (Gate)
		{
			SplitLegacyRootSettings(null);
		}
	}

	/// <summary>
	/// Moves a file, folder or link; folders are merged. What is already at
	/// <paramref name="to"/> wins, and with <paramref name="staleSourceLoses"/> the source
	/// is then removed (a link source always).
	/// </summary>
	private static void MoveOne(string from, string to, bool staleSourceLoses = false)
	{
		if (IsLink(from))
		{
			if (staleSourceLoses)
			{
				// With staleSourceLoses set, a link source is removed rather than moved, so the
				// target never gains a link.
				DeleteLink(from);
				return;
			}
			if (File.Exists(to) || Directory.Exists(to))
				return;
			Directory.CreateDirectory(Path.GetDirectoryName(to)!);
			if (Directory.Exists(from))
				Directory.Move(from, to);
			else
				File.Move(from, to);
			return;
		}
		if (Directory.Exists(from))
		{
			if (Directory.Exists(to))
			{
				foreach (var entry in Directory.EnumerateFileSystemEntries(from))
				{
					try { MoveOne(entry, Path.Combine(to, Path.GetFileName(entry)), staleSourceLoses); } catch { }
				}
				try
				{
					// A merged source folder is removed only once it is empty; entries that lost
					// to the target keep it alive.
					if (!Directory.EnumerateFileSystemEntries(from).Any())
						Directory.Delete(from);
				}
				catch { }
				return;
			}
			Directory.CreateDirectory(Path.GetDirectoryName(to)!);
			Directory.Move(from, to);
			return;
		}
		if (File.Exists(from))
		{
			if (File.Exists(to))
			{
				if (staleSourceLoses)
					File.Delete(from);
				return;
			}
			Directory.CreateDirectory(Path.GetDirectoryName(to)!);
			File.Move(from, to);
		}
	}

	private static bool IsLink(string path)
	{
		try
		{
			var linkTarget = Directory.Exists(path)
				? new DirectoryInfo(path).LinkTarget
				: new FileInfo(path).LinkTarget;
			return linkTarget is not null;
		}
		catch
		{
			return false;
		}
	}

	private static void DeleteLink(string path)
	{
		if (OperatingSystem.IsWindows() && Directory.Exists(path))
		{
			// On Windows a directory link must be removed with Directory.Delete; a non-recursive
			// delete removes the link, not the folder it points to.
			Directory.Delete(path);
			return;
		}
		File.Delete(path);
	}

	/// <summary>
	/// The username as a folder-name part: lower-case ASCII letters, digits, '.', '-' and
	/// '_' ('@' becomes '_'), at most 32 characters.
	/// </summary>
	private static string SafeName(string username)
	{
		var sb = new StringBuilder();
		foreach (var c in (username ?? "").Trim().ToLowerInvariant())
		{
			if (sb.Length >= 32)
				break;
			if (char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_')
				sb.Append(c);
			else if (c == '@')
				sb.Append('_');
		}
		// Example: "@ada." becomes "_ada." and then "ada"; a name with nothing left becomes
		// "user", and "con" becomes "u-con".
		var name = sb.ToString().Trim('.', '-', '_');
		if (name.Length == 0)
			return "user";
		return ReservedName.IsMatch(name) ? "u-" + name : name;
	}

	private static string NormalizePath(string path)
	{
		try
		{
			// Full-path, trimmed and lower-cased, so "C:\Data\" and "c:\data" give the same local
			// identity.
			return Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();
		}
		catch
		{
			return path.Trim().ToLowerInvariant();
		}
	}

	private static string Fingerprint(string text, int hexChars) =>
		Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, hexChars / 2).ToLowerInvariant();
}
