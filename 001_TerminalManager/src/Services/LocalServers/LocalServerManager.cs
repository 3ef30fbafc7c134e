using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace TerminalManager.Services.LocalServers {
	/// <summary>
	/// Owns the four local file servers: settings, live state, the 500-entry event ring, and the
	/// <see cref="ILocalServerHost"/> instances.
	/// </summary>
	public sealed class LocalServerManager : IAsyncDisposable {
		/// <summary>The event ring's capacity.</summary>
		public const int LogCapacity = 500;
		/// <summary>The category written to <c>Diagnostics</c>.</summary>
		private const string LogCategory = "LocalServers";
		/// <summary>How many entries one sweep looks at before giving up.</summary>
		private const int SweepEntryCap = 10000;
		/// <summary>Upload parts older than this are removed when a server starts.</summary>
		private static readonly TimeSpan StalePartAge = TimeSpan.FromHours(24);

		/// <summary>The process-wide instance, created on first use with the production settings.</summary>
		public static LocalServerManager Instance => Shared.Value;
		/// <summary>
		/// PublicationOnly allows racing threads to each construct an instance, and only one is
		/// ever published. Construction only reads the settings file.
		/// </summary>
		private static readonly Lazy<LocalServerManager> Shared = new(() => new LocalServerManager(
				Path.Combine(ProfilePaths.Root, "local-servers.json"),
				Path.Combine(ProfilePaths.Root, "local-servers", "sftp-hostkey"),
				TimeProvider.System),
			LazyThreadSafetyMode.PublicationOnly);

		private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

		/// <summary> One per <see cref="LocalServerKind"/>. </summary>
		private sealed class Slot(LocalServerOptions options) {
			/// <summary>One at a time per server: start, stop and settings changes queue behind it.</summary>
			public readonly SemaphoreSlim Gate = new(1, 1);
			public LocalServerOptions Options = options;
			public ILocalServerHost? Host;
			public LocalServerState State;
			public string? Error;
			public string? Password;
			public string? Custom;
			public string? Fingerprint;
			/// <summary>The port a failed start tried.</summary>
			public int? TriedPort;
		}
		private readonly object _lock = new();
		private readonly Dictionary<LocalServerKind, Slot> _slots = [];
		/// <summary>The ring, oldest at <see cref="_ringStart"/>.</summary>
		private readonly LocalServerEvent[] _ring = new LocalServerEvent[LogCapacity];
		private int _ringStart, _ringCount;
		/// <summary>
		/// The rename/copy pairs shared by every FTP instance; see <see cref="JailedFtpFileSystem"/>.
		/// </summary>
		private readonly JailedFtpFileSystem.CutUploads _ftpCuts = new();
		private bool _disposed;

		/// <summary>
		/// A stop reason for <see cref="StopAllAsync(string)"/>.
		/// </summary>
		public const string SignedOutReason = "signedOut";
		private readonly string _settingsFile;
		private readonly string _hostKeyFile;
		private readonly TimeProvider _clock;

		/// <summary>Fired after every status change, from the calling thread.</summary>
		public event Action<LocalServerStatus>? Changed;

		/// <summary>Every recorded event, from the calling thread, after it entered the ring.</summary>
		public event Action<LocalServerEvent>? Logged;

		/// <summary>How many servers are running.</summary>
		public int RunningCount {
			get { lock (_lock) return _slots.Values.Count(s => s.State == LocalServerState.Running); }
		}

		public LocalServerManager(string settingsFile, string hostKeyFile, TimeProvider clock) {
			ArgumentException.ThrowIfNullOrEmpty(settingsFile);
			ArgumentException.ThrowIfNullOrEmpty(hostKeyFile);
			ArgumentNullException.ThrowIfNull(clock);

			_settingsFile = settingsFile;
			_hostKeyFile = hostKeyFile;
			_clock = clock;
			// Kinds missing from the file, or rejected by Validate, get
			// LocalServerOptions.Default.
			var stored = LoadSettings();
			foreach (var kind in Enum.GetValues<LocalServerKind>())
				_slots[kind] = new Slot(stored.TryGetValue(kind, out var o) ? o : LocalServerOptions.Default(kind));
		}

		/// <summary>The four servers in kind order, with their status.</summary>
		public IReadOnlyList<LocalServerStatus> List() {
			lock (_lock)
				return Enum.GetValues<LocalServerKind>().Select(SnapshotLocked).ToList();
		}

		/// <summary>The event ring, oldest first. Never exposed; this is a snapshot.</summary>
		public IReadOnlyList<LocalServerEvent> RecentLog() {
			lock (_lock) {
				var list = new List<LocalServerEvent>(_ringCount);
				for (var i = 0; i < _ringCount; i++)
					list.Add(_ring[(_ringStart + i) % LogCapacity]);
				return list;
			}
		}

		/// <summary> Starts the server on its configured port. </summary>
		public Task<LocalServerStatus> StartAsync(LocalServerKind kind) => StartAsync(kind, null);

		/// <summary>
		/// Starts the server on <paramref name="port"/> when one is given. Only a start that
		/// succeeds remembers the port; a port is never stored as a guess: a
		/// failed start owns nothing afterwards.
		/// </summary>
		public async Task<LocalServerStatus> StartAsync(LocalServerKind kind, int? port) {
			var slot = SlotOf(kind);
			// The gate is taken before _lock and is held across awaits. _lock is only ever held
			// for short synchronous sections inside it.
			await slot.Gate.WaitAsync().ConfigureAwait(false);
			try {
				// Validate before creating the folder, so a bad port creates nothing.
				LocalServerOptions options;
				string? custom;
				lock (_lock) {
					// The disposal check sits under the gate, so it also covers a start that was
					// queued before disposal.
					ObjectDisposedException.ThrowIf(_disposed, this);
					if (slot.State == LocalServerState.Running)
						return SnapshotLocked(kind);
					// An explicit port is validated together with the current options. An invalid
					// port throws here, before any folder or socket exists. Without a port, the
					// stored options are used unchanged.
					options = port is { } p ? Validate(slot.Options with { Port = p }) : slot.Options;
					custom = slot.Custom;
				}

				ILocalServerHost? host = null;
				try {
					Directory.CreateDirectory(options.Folder);
					// Fire-and-forget.
					_ = SweepStaleParts(options.Folder, _clock.GetUtcNow().UtcDateTime - StalePartAge);
					var jail = new RootJail(options.Folder);
					// Each start without a chosen password gets a newly generated one. That
					// password lives only in slot.Password while the server runs.
					var password = LocalServerDefaults.HasLogin(kind) ? (custom ?? LocalServerSecrets.NewPassword()) : null;
					var pem = kind == LocalServerKind.Sftp ? SftpHostKey.LoadOrCreatePem(_hostKeyFile) : null;
					string? fingerprint = pem is null ? null : SftpHostKey.Fingerprint(pem);
					host = kind switch {
						LocalServerKind.Tftp => new TftpServerHost(options, jail, OnHostEvent),
						LocalServerKind.Ftp => new FtpServerHost(options, password, jail, new LoginThrottle(_clock), OnHostEvent, _ftpCuts),
						LocalServerKind.Sftp => new SftpServerHost(options, password,
							pem!,
							jail, new LoginThrottle(_clock), OnHostEvent),
						_ => new HttpServerHost(options, jail, OnHostEvent),
					};
					await host.StartAsync(CancellationToken.None).ConfigureAwait(false);

					lock (_lock) {
						slot.Host = host;
						slot.State = LocalServerState.Running;
						slot.Error = null;
						slot.TriedPort = null;
						// The options are persisted only when an explicit port succeeded. A start
						// on the configured port has nothing new to save.
						if (port is not null) { slot.Options = options; SaveSettingsLocked(); }
						slot.Password = password;
						slot.Fingerprint = fingerprint;
					}
				} catch (Exception e) {
					// A host that was created but failed to start is disposed here so it releases
					// whatever it managed to open. A failure inside that disposal is ignored so
					// the original error gets classified.
					if (host is not null) try { await host.DisposeAsync().ConfigureAwait(false); } catch { }
					var state = Classify(e);
					lock (_lock) {
						slot.Host = null;
						slot.State = state;
						// Error holds a message only for Failed. For PortBusy and NeedsPrivilege
						// the state itself is the explanation.
						slot.Error = state == LocalServerState.Failed ? e.Message : null;
						// Only these two name a port; the field is never saved.
						slot.TriedPort = port is not null && state is LocalServerState.PortBusy or LocalServerState.NeedsPrivilege
							? options.Port : null;
						slot.Password = null;
						slot.Fingerprint = null;
					}
					// The exception may carry a path or an address; only its type is diagnostic.
					AppLog.Write(LogCategory, StartFailureLine(kind, e));
					OnHostEvent(new LocalServerEvent(_clock.GetUtcNow(), kind, LocalServerEventCode.Error, null, null, 0, state.ToString()));
				}
			} finally {
				slot.Gate.Release();
			}
			// Publish runs after the gate is released and outside the lock, so Changed handlers
			// may call StartAsync or StopAsync without waiting on themselves.
			return Publish(kind);
		}

		/// <summary>Releases the endpoint; a lifetime failure is logged, not thrown.</summary>
		public async Task<LocalServerStatus> StopAsync(LocalServerKind kind) {
			var slot = SlotOf(kind);
			await slot.Gate.WaitAsync().ConfigureAwait(false);
			try {
				ILocalServerHost? host;
				lock (_lock) host = slot.Host;
				if (host is not null) {
					// A failing StopAsync still leads to DisposeAsync and a Stopped state, so the
					// slot never stays Running after a stop.
					try { await host.StopAsync().ConfigureAwait(false); } catch (Exception e) {
						AppLog.Write(LogCategory, $"{kind} stop failed: {e.GetType().Name}");
					}
					try { await host.DisposeAsync().ConfigureAwait(false); } catch { }
				}
				lock (_lock) {
					slot.Host = null;
					slot.State = LocalServerState.Stopped;
					// A PortBusy label would outlive the server that gave it.
					slot.Error = null;
					slot.TriedPort = null;
					// A freshly generated password dies with its server, like every connection; an
					// operator-chosen one is the user's to show.
					slot.Password = null;
					slot.Fingerprint = null;
				}
			} finally { slot.Gate.Release(); }
			return Publish(kind);
		}

		public Task StopAllAsync() => Task.WhenAll(Enum.GetValues<LocalServerKind>().Select(StopAsync));

		/// <summary>
		/// Drops every operator-chosen server password, stops every running server and waits for
		/// each to return, then empties the ring and records one stop event per server that was
		/// running: across a user switch the new one sees neither the old
		/// user's traffic nor her server logins.
		/// </summary>
		/// <returns>How many servers were running, so Settings can say how many stopped.</returns>
		public async Task<int> StopAllAsync(string reason) {
			ArgumentException.ThrowIfNullOrEmpty(reason);
			List<LocalServerKind> running;
			lock (_lock) {
				running = _slots.Where(p => p.Value.State == LocalServerState.Running)
					.Select(p => p.Key).OrderBy(k => k).ToList();
				// Chosen passwords are dropped before the stops begin, so a start queued behind a
				// gate cannot reuse the old user's password.
				foreach (var s in _slots.Values) s.Custom = null;
			}
			await StopAllAsync().ConfigureAwait(false);
			// Every server was stopped and waited for above, so the emptied ring starts clean.
			lock (_lock) {
				// The ring is cleared only after every stop has completed, so events that hosts
				// raise while shutting down cannot survive into the emptied log.
				Array.Clear(_ring);
				_ringStart = _ringCount = 0;
			}
			// The stop events are recorded after the clear, so they are the only entries the new
			// user sees.
			foreach (var kind in running) {
				AppLog.Write(LogCategory, $"{kind} stopped: {reason}");
				Record(new LocalServerEvent(_clock.GetUtcNow(), kind, LocalServerEventCode.Stopped, null, null, 0, reason));
			}
			return running.Count;
		}

		/// <summary>Saves a new configuration; a running server keeps the old one until restart.</summary>
		public LocalServerStatus Configure(LocalServerOptions options) {
			ArgumentNullException.ThrowIfNull(options);
			// Validation runs before the gate is taken, so bad options throw without touching the
			// slot.
			var v = Validate(options);
			var slot = SlotOf(options.Kind);
			// Never invalidate a start in flight: its result is built from the options it read, so
			// this save would record one server while another runs.
			if (!slot.Gate.Wait(0))
				throw new InvalidOperationException($"The {options.Kind} server is starting or stopping: try again when it has.");
			try {
				lock (_lock) {
					ObjectDisposedException.ThrowIf(_disposed, this);
					if (slot.State == LocalServerState.Running)
						throw new InvalidOperationException($"The {options.Kind} server is running: stop it before changing its settings.");
					slot.Options = v;
					// Saving settings resets a PortBusy or Failed slot to Stopped, since its error
					// described the old options.
					slot.State = LocalServerState.Stopped;
					slot.Error = null;
					slot.TriedPort = null;
					SaveSettingsLocked();
				}
			} finally { slot.Gate.Release(); }
			return Publish(options.Kind);
		}

		/// <summary>Replaces a login server's password.</summary>
		public LocalServerStatus SetPassword(LocalServerKind kind, string password) {
			if (!LocalServerDefaults.HasLogin(kind))
				throw new ArgumentException($"The {kind} server has no login.", nameof(kind));
			ArgumentException.ThrowIfNullOrEmpty(password);
			// The length is counted in UTF-16 code units.
			if (password.Length < LocalServerDefaults.MinPasswordLength)
				throw new ArgumentException("The password must be at least 8 characters long.", nameof(password));
			var slot = SlotOf(kind);
			// A password set while the server runs takes effect only on the next start.
			lock (_lock) { ObjectDisposedException.ThrowIf(_disposed, this); slot.Custom = password; }
			return Publish(kind);
		}

		/// <summary>Returns a chosen password to the server-generated default.</summary>
		public LocalServerStatus ClearPassword(LocalServerKind kind) {
			if (!LocalServerDefaults.HasLogin(kind))
				throw new ArgumentException($"The {kind} server has no login.", nameof(kind));
			var slot = SlotOf(kind);
			lock (_lock) { ObjectDisposedException.ThrowIf(_disposed, this); slot.Custom = null; }
			return Publish(kind);
		}

		public async ValueTask DisposeAsync() {
			// The flag is set before stopping, so a StartAsync or Configure that reaches its lock
			// afterwards throws ObjectDisposedException. A second DisposeAsync call returns
			// immediately.
			lock (_lock) { if (_disposed) return; _disposed = true; }
			await StopAllAsync().ConfigureAwait(false);
		}

		private Slot SlotOf(LocalServerKind kind) =>
			_slots.TryGetValue(kind, out var s) ? s : throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
		private LocalServerStatus SnapshotLocked(LocalServerKind kind) {
			var s = _slots[kind];
			// A running server's password is the one it will accept: a custom one saved meanwhile
			// takes effect on the next start.
			var password = s.State == LocalServerState.Running ? s.Password : s.Custom;
			return new(kind, s.State, s.Options, password, s.Fingerprint, s.Error, s.TriedPort);
		}

		private LocalServerStatus Publish(LocalServerKind kind) {
			LocalServerStatus status;
			lock (_lock) status = SnapshotLocked(kind);
			try { Changed?.Invoke(status); } catch (Exception e) { AppLog.Write(LogCategory, "A Changed subscriber threw " + e.GetType().Name); }
			return status;
		}

		/// <summary>Walks the exception chain: the socket error is usually an inner one.</summary>
		internal static LocalServerState Classify(Exception e) {
			// This walks the whole InnerException chain and takes the first SocketException. Any
			// other socket error, or no socket error at all, ends as Failed.
			for (var x = e; x is not null; x = x.InnerException)
				if (x is SocketException se) switch (se.SocketErrorCode) {
					// Windows: probably an excluded port range, not a rival.
					case SocketError.AccessDenied:
						// Classify maps AccessDenied to PortBusy on Windows and to NeedsPrivilege
						// elsewhere, because on other systems it usually means a port below 1024
						// without privilege.
						return !OperatingSystem.IsWindows() ? LocalServerState.NeedsPrivilege : LocalServerState.PortBusy;
					case SocketError.AddressAlreadyInUse:
						return LocalServerState.PortBusy;
				}
			return LocalServerState.Failed;
		}

		/// <summary>
		/// The log line for a start that failed instead of serving: its type and socket error,
		/// never its message, which can name a path or an address.
		/// </summary>
		internal static string StartFailureLine(LocalServerKind kind, Exception e) {
			var line = $"{kind} start failed: {e.GetType().Name}";
			for (var x = e; x is not null; x = x.InnerException)
				if (x is SocketException se) return line + $", SocketErrorCode={se.SocketErrorCode}";
			return line;
		}

		/// <summary>
		/// Removes upload parts under <paramref name="root"/> last written before
		/// <paramref name="olderThanUtc"/>. Best effort, bounded (<see cref="SweepEntryCap"/> entries)
		/// and off-thread; reparse points are not followed. Only names <see cref="UploadPart"/> writes
		/// are touched, and an unreadable entry is skipped: the work is hygiene and never holds a
		/// server back.
		/// </summary>
		internal static Task SweepStaleParts(string root, DateTime olderThanUtc) => Task.Run(() => {
			try {
				var options = new EnumerationOptions {
					RecurseSubdirectories = true,
					AttributesToSkip = FileAttributes.ReparsePoint,
					IgnoreInaccessible = true,
				};
				var seen = 0;
				foreach (var f in Directory.EnumerateFiles(root, "*", options)) {
					// The cap counts every file enumerated, not only upload parts. A large folder
					// is therefore swept only up to its first 10000 files.
					if (++seen > SweepEntryCap) break;
					try {
						if (!UploadPart.IsPart(Path.GetFileName(f))) continue;
						// Each file has its own try block, so a locked or vanished file skips only
						// itself. The outer catch covers a root that cannot be enumerated at all.
						if (File.GetLastWriteTimeUtc(f) < olderThanUtc) File.Delete(f);
					} catch { }
				}
			} catch { }
		});

		private void OnHostEvent(LocalServerEvent e) => Record(e);

		/// <summary>
		/// Stores one event and raises <see cref="Logged"/>. A ring that filled below
		/// <see cref="LogCapacity"/> appends at its tail; a full one overwrites its oldest entry
		/// and advances its head.
		/// </summary>
		internal void Record(LocalServerEvent e) {
			lock (_lock) {
				// Until the ring is full, new entries go at start + count. With start 3 and count
				// 10, slot 13 is written. Once the ring is full, the entry at _ringStart is
				// overwritten and the head advances, so start 499 wraps to 0.
				if (_ringCount < LogCapacity) _ring[(_ringStart + _ringCount++) % LogCapacity] = e;
				else { _ring[_ringStart] = e; _ringStart = (_ringStart + 1) % LogCapacity; }
			}
			// AppLog and the Logged subscribers run after the lock is released, so a subscriber
			// may call back into the manager without deadlocking.
			AppLog.Write(LogCategory, e.Client is { Length: > 0 } c ? $"{e.Kind} {e.Code} client={c}" : $"{e.Kind} {e.Code}");
			try { Logged?.Invoke(e); } catch (Exception x) { AppLog.Write(LogCategory, "A Logged subscriber threw " + x.GetType().Name); }
		}

		/// <summary>
		/// Normalizes and validates an options record. Throws before any directory or socket exists,
		/// and returns the normalized record without touching <paramref name="o"/>.
		/// </summary>
		private static LocalServerOptions Validate(LocalServerOptions o) {
			if (!Enum.IsDefined(o.Kind)) throw new ArgumentException("Unknown server kind.", nameof(o));
			if (string.IsNullOrWhiteSpace(o.Folder) || !Path.IsPathFullyQualified(o.Folder))
				throw new ArgumentException("The folder must be an absolute path.", nameof(o));
			if (o.Port is < 1 or > 65535) throw new ArgumentException("The port must be 1-65535.", nameof(o));
			var address = BindAddressOf(o.BindAddress)
				?? throw new ArgumentException("The bind address must be an IPv4 address in dotted-quad form or an IPv6 address.", nameof(o));
			// A login server needs a user name.
			var user = o.User ?? "";
			if (LocalServerDefaults.HasLogin(o.Kind) && string.IsNullOrWhiteSpace(user)) throw new ArgumentException("The user name must not be empty.", nameof(o));
			// Anonymous access exists only for FTP.
			return o with {
				Folder = o.Folder,
				BindAddress = address.ToString(),
				User = user,
				AllowAnonymous = o.Kind == LocalServerKind.Ftp && o.AllowAnonymous,
			};
		}

		/// <summary>
		/// Parses the one surface everything binds to: dotted-quad IPv4 or IPv6, or <c>null</c>.
		/// Every other form is rejected: <see cref="IPAddress.Parse(string)"/> would accept hostnames
		/// and partial addresses.
		/// </summary>
		private static IPAddress? BindAddressOf(string text) {
			if (string.IsNullOrEmpty(text)) return null;
			if (text.Contains(':')) {
				// IPv6 needs no exactness rule: hostnames, ports and brackets never parse as one.
				return IPAddress.TryParse(text, out var ip6) && ip6.AddressFamily == AddressFamily.InterNetworkV6
					? ip6 : null;
			}
			var parts = text.Split('.');
			if (parts.Length != 4) return null;
			var bytes = new byte[4];
			for (var i = 0; i < 4; i++) {
				var part = parts[i];
				// Only one to three plain digits form a part.
				if (part.Length is < 1 or > 3 || !part.All(char.IsAsciiDigit)) return null;
				var v = int.Parse(part, CultureInfo.InvariantCulture);
				if (v > 255) return null;
				bytes[i] = (byte)v;
			}
			return new IPAddress(bytes);
		}

		private Dictionary<LocalServerKind, LocalServerOptions> LoadSettings() {
			var result = new Dictionary<LocalServerKind, LocalServerOptions>();
			try {
				if (!File.Exists(_settingsFile)) return result;
				var raw = JsonSerializer.Deserialize<Dictionary<string, StoredOptions>>(File.ReadAllText(_settingsFile))
					?? throw new JsonException("not an object");
				foreach (var (key, v) in raw) {
					// The key must match an enum name exactly, since the parse is case-sensitive.
					// IsDefined also drops numeric keys that name no kind, and a null entry is
					// skipped.
					if (!Enum.TryParse<LocalServerKind>(key, false, out var kind) || !Enum.IsDefined(kind) || v is null) continue;
					var defaults = LocalServerOptions.Default(kind);
					try {
						result[kind] = Validate(new LocalServerOptions(kind,
							v.Folder ?? defaults.Folder, v.Port ?? defaults.Port, v.BindAddress ?? defaults.BindAddress,
							v.AllowWrite ?? defaults.AllowWrite, v.User ?? defaults.User, v.AllowAnonymous ?? false));
					} catch (ArgumentException) {
						AppLog.Write(LogCategory, $"Settings for {kind} are invalid; using the defaults.");
					}
				}
			} catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException) {
				AppLog.Write(LogCategory, $"The settings file could not be read ({e.GetType().Name}); using the defaults.");
				// If the file as a whole cannot be read, any entries already parsed are discarded,
				// so every kind starts from its defaults.
				result.Clear();
			}
			return result;
		}

		private void SaveSettingsLocked() {
			try {
				var file = new Dictionary<string, StoredOptions>();
				foreach (var (kind, slot) in _slots) {
					var o = slot.Options;
					file[kind.ToString()] = new StoredOptions {
						Folder = o.Folder, Port = o.Port, BindAddress = o.BindAddress,
						AllowWrite = o.AllowWrite, User = o.User, AllowAnonymous = o.AllowAnonymous,
					};
				}
				var dir = Path.GetDirectoryName(Path.GetFullPath(_settingsFile));
				if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
				var tmp = _settingsFile + ".tmp-" + Guid.NewGuid().ToString("N");
				try {
					// The JSON is written to a unique temporary file and then moved over the
					// settings file. A crash mid-write leaves the previous file intact.
					File.WriteAllText(tmp, JsonSerializer.Serialize(file, Json));
					File.Move(tmp, _settingsFile, true);
				} finally { if (File.Exists(tmp)) File.Delete(tmp); }
			} catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
				AppLog.Write(LogCategory, $"The settings could not be saved ({e.GetType().Name}).");
			}
		}

		/// <summary>On-disk form: the enum as a string, everything else as the record.</summary>
		private sealed class StoredOptions {
			public string? Folder { get; set; }
			public int? Port { get; set; }
			public string? BindAddress { get; set; }
			public bool? AllowWrite { get; set; }
			public string? User { get; set; }
			public bool? AllowAnonymous { get; set; }
		}
	}
}
