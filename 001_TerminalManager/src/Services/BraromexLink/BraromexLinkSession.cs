using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using TerminalManager.Models;

namespace TerminalManager.Services.BraromexLink;

/// <summary>
/// Shared state for BraromexLink in one process: the native client, the node
/// registration, and the table of open tunnels.
/// </summary>
/// <remarks>
/// Opening a tunnel registers the node first, then lets the native client dial; the
/// pass is fetched when the native client asks for it. The registration step is
/// serialised on a semaphore; the dial itself happens outside it.
/// </remarks>
public sealed class BraromexLinkSession : IDisposable
{
	/// <summary>How long the native client waits for the agent to admit the dial.</summary>
	public const int DialTimeoutMs = 20000;

	private readonly IBraromexLinkNative _native;
	private readonly Func<BraromexLinkAccount?> _account;
	private readonly IBraromexLinkSecretStore _secrets;
	private readonly string _label;
	private readonly SemaphoreSlim _gate = new(1, 1);
	private readonly object _tunnelsGate = new();
	private readonly Dictionary<BraromexLinkTunnel, string> _tunnels = new();
	// The client in use, with the account, node key and relay list it was made for.
	// The slot is mutated under _clientGate only; a client being replaced is freed by
	// the last holder, never while something still uses it.
	private readonly object _clientGate = new();
	private ClientSlot? _current;
	private string? _accountKey;
	private (string Account, string Node)? _registered;
	private volatile IReadOnlyList<string>? _latestRelays;
	// Names of the signed-in account's agents, filled from the brief.
	private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _agentNames = new(StringComparer.OrdinalIgnoreCase);
	// Brief fetches in flight, one per account and database: a second caller waits for
	// the fetch already on the wire rather than starting its own.
	private readonly Dictionary<(string Account, long Db), BriefFetch> _briefFetches = new();
	private readonly object _briefGate = new();

	private bool _disposed;

	/// <summary>One fetch the tunnel request waits on rather than repeats; see _briefFetches.</summary>
	private sealed class BriefFetch
	{
		/// <summary>How many callers are waiting on it right now.</summary>
		public int Waiters;
		/// <summary>The last of them has stopped: the fetch may be cancelled when it is done.</summary>
		public bool Abandoned;
		public readonly CancellationTokenSource Cancel = new();
		public readonly TaskCompletionSource<BraromexLinkAgentsBrief> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
	}

	/// <summary>One native client and what it was made for.</summary>
	private sealed class ClientSlot
	{
		public nint Handle;
		public int Users;
		public bool Retiring;
		public string NodeId = "";
		public string[] Relays = Array.Empty<string>();
		public string AccountKey = "";
		public string SecretFingerprint = "";
	}

	public BraromexLinkSession(IBraromexLinkNative native, Func<BraromexLinkAccount?> account,
		IBraromexLinkSecretStore secrets, string nodeLabel)
	{
		_native = native;
		_account = account;
		_secrets = secrets;
		_label = nodeLabel;
	}

	/// <summary>The reason the native library cannot be used, or null when it is loadable.</summary>
	public string? UnavailableReason => _native.UnavailableReason;

	public string? AccountKey => _account()?.Key;

	/// <summary>
	/// Opens a tunnel to the agent serving one connection of a database, through the
	/// agent's home relay taken from the brief. The tunnel stays open; the caller
	/// connects to 127.0.0.1:Port.
	/// </summary>
	public Task<BraromexLinkTunnel> OpenTunnelAsync(long dbId, int connectionId, string agentId, CancellationToken ct)
		=> OpenViaBriefAsync(dbId, connectionId, agentId, BraromexLinkTunnelMode.Fixed, ct);

	/// <summary>Like OpenTunnelAsync, but the local end is a SOCKS5 proxy.</summary>
	public Task<BraromexLinkTunnel> OpenSocksTunnelAsync(long dbId, int connectionId, string agentId, CancellationToken ct)
		=> OpenViaBriefAsync(dbId, connectionId, agentId, BraromexLinkTunnelMode.Socks, ct);

	/// <summary>Like OpenTunnelAsync, but the tunnel carries UDP.</summary>
	public Task<BraromexLinkTunnel> OpenUdpTunnelAsync(long dbId, int connectionId, string agentId, CancellationToken ct)
		=> OpenViaBriefAsync(dbId, connectionId, agentId, BraromexLinkTunnelMode.Udp, ct);

	private async Task<BraromexLinkTunnel> OpenViaBriefAsync(long dbId, int connectionId,
		string agentId, BraromexLinkTunnelMode mode, CancellationToken ct)
	{
		ThrowIfUnavailable();
		var account = CurrentAccount();
		var brief = await FetchBriefAsync(account, dbId, ct).ConfigureAwait(false);
		// A brief without an agent list is treated as an empty list, which ends in AgentUnknown.
		var agent = (brief.Agents ?? new()).FirstOrDefault(
			a => string.Equals(a.Id, agentId, StringComparison.OrdinalIgnoreCase));
		if (agent is null)
		{
			AppLog.Write("bursulink", $"agent {Short(agentId)} is not in the brief list of database {dbId}");
			throw new BraromexLinkException(BraromexLinkFailure.AgentUnknown, agentId);
		}
		AppLog.Write("bursulink", $"agent {Short(agentId)} \"{BraromexLinkText.Clean(agent.Name)}\" {BraromexLinkText.Clean(agent.Status)}, last seen {SeenText(agent.LastSeenAt)}, home relay {RelayText(agent.HomeRelay)}");
		return await OpenCoreAsync(account, dbId, connectionId, agentId, agent.HomeRelay,
			brief.RelayUrls, ct, agent, mode).ConfigureAwait(false);
	}

	/// <summary>
	/// Fetches the brief of one database: the agents serving it and the relay list.
	/// </summary>
	public Task<BraromexLinkAgentsBrief> GetAgentsBriefAsync(long dbId, CancellationToken ct = default)
		=> FetchBriefAsync(CurrentAccount(), dbId, ct);

	/// <summary>The name an agent has in the signed-in account's panel, or null.</summary>
	/// <remarks>
	/// Answered only while the signed-in account is the one the session last noted, so
	/// the name of another account's agent is never handed out.
	/// </remarks>
	public string? AgentNameOf(string agentId)
		=> string.Equals(SignedInKey(), Volatile.Read(ref _accountKey), StringComparison.Ordinal)
			&& _agentNames.TryGetValue(agentId.Trim(), out var name) ? name : null;

	/// <summary>
	/// One in-flight fetch per account and database. A second caller asking while the
	/// fetch is still on the wire waits for it instead of starting its own.
	/// </summary>
	/// <remarks>
	/// Each caller's wait is cancelled by its own token; the fetch itself is cancelled
	/// only when the last waiter stops before it is done.
	/// </remarks>
	private async Task<BraromexLinkAgentsBrief> FetchBriefAsync(BraromexLinkAccount account, long dbId, CancellationToken ct)
	{
		// This check comes before the count is raised, so a caller that is already cancelled never
		// joins or starts a fetch.
		ct.ThrowIfCancellationRequested();
		var key = (account.Key, dbId);
		bool start = false;
		BriefFetch fetch;
		lock (_briefGate)
		{
			// Checked under the lock, so no fetch entry is added once Dispose has taken the
			// existing ones.
			ObjectDisposedException.ThrowIf(_disposed, this);
			if (!_briefFetches.TryGetValue(key, out fetch!))
			{
				fetch = new BriefFetch();
				_briefFetches[key] = fetch;
				start = true;
			}
			// The count is raised under the same lock that found or made the entry, so the finally
			// block below can never see a count the entry did not have.
			fetch.Waiters++;
		}
		if (start)
			_ = RunBriefFetchAsync(account, dbId, key, fetch);
		try
		{
			// WaitAsync stops only this caller's wait. The shared fetch keeps running for any
			// other waiter.
			return await fetch.Done.Task.WaitAsync(ct).ConfigureAwait(false);
		}
		finally
		{
			bool cancel;
			lock (_briefGate)
			{
				// Only the last waiter to leave, and only while the fetch is still on the wire,
				// cancels it. With two waiters, the first one's cancellation just lowers the count
				// to 1 and the fetch goes on for the other.
				cancel = --fetch.Waiters == 0 && !fetch.Done.Task.IsCompleted;
				if (cancel)
				{
					fetch.Abandoned = true;
					// The entry is removed now rather than when the fetch ends, so a request
					// arriving after this starts a fresh fetch instead of joining one that is
					// about to be cancelled.
					ForgetBriefFetchLocked(key, fetch);
				}
			}
			if (cancel)
				CancelBriefFetch(fetch);
		}
	}

	/// <summary>
	/// Runs one fetch to its end and hands the answer to everyone who is waiting,
	/// then forgets it: the next request fetches again.
	/// </summary>
	private async Task RunBriefFetchAsync(BraromexLinkAccount account, long dbId, (string Account, long Db) key, BriefFetch fetch)
	{
		BraromexLinkAgentsBrief? brief = null;
		Exception? failure = null;
		try
		{
			brief = await LoadBriefAsync(account, dbId, fetch.Cancel.Token).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			failure = ex;
		}
		bool nobodyWaits;
		lock (_briefGate)
		{
			// The entry is removed before Done is completed, so a caller that arrives after the
			// answer starts its own fetch rather than reading a finished one.
			ForgetBriefFetchLocked(key, fetch);
			// Abandoned covers a fetch dropped by the last waiter or by an account change.
			// Cancellation requested covers a fetch cancelled through its token. Either way the
			// waiters get a cancellation rather than a result.
			nobodyWaits = fetch.Abandoned || fetch.Cancel.IsCancellationRequested;
		}
		if (nobodyWaits)
			fetch.Done.TrySetCanceled(fetch.Cancel.Token);
		else if (failure is null)
			fetch.Done.TrySetResult(brief!);
		else
			fetch.Done.TrySetException(failure);
	}

	/// <summary>Takes the entry out of the map, but only if it is still this fetch's own.</summary>
	private void ForgetBriefFetchLocked((string Account, long Db) key, BriefFetch fetch)
	{
		// The key may already hold a newer fetch started after this one was abandoned. Removing by
		// key alone would drop that newer entry.
		if (_briefFetches.TryGetValue(key, out var current) && ReferenceEquals(current, fetch))
			_briefFetches.Remove(key);
	}

	/// <summary>Removes and returns every fetch whose account is not this one, for the caller to cancel.</summary>
	private BriefFetch[] TakeBriefFetchesNotOf(string? accountKey)
	{
		lock (_briefGate)
		{
			// Dispose passes null here, which takes every fetch that has an account key.
			var foreign = _briefFetches.Where(f => !string.Equals(f.Key.Account, accountKey, StringComparison.Ordinal)).ToArray();
			foreach (var f in foreign)
			{
				// Marking the fetch abandoned makes RunBriefFetchAsync cancel Done even if the
				// load had already finished.
				f.Value.Abandoned = true;
				_briefFetches.Remove(f.Key);
			}
			return foreign.Select(f => f.Value).ToArray();
		}
	}

	private static void CancelBriefFetch(BriefFetch fetch)
	{
		try { fetch.Cancel.Cancel(); }
		catch (AggregateException ex) { AppLog.Write("bursulink", "cancelling a brief fetch: " + ex.InnerException?.GetType().Name); }
	}

	private async Task<BraromexLinkAgentsBrief> LoadBriefAsync(BraromexLinkAccount account, long dbId, CancellationToken ct)
	{
		try
		{
			var brief = await account.Api.GetAgentsBriefAsync(dbId, ct).ConfigureAwait(false);
			// A result that arrives after cancellation is dropped, so the names of an abandoned
			// fetch are not stored.
			ct.ThrowIfCancellationRequested();
			foreach (var a in brief.Agents ?? new())
				if (!string.IsNullOrWhiteSpace(a.Id))
				{
					var name = BraromexLinkText.Clean(a.Name);
					// An agent whose cleaned name is empty keeps any name stored earlier.
					if (!string.IsNullOrEmpty(name))
					{
						_agentNames[a.Id.Trim()] = name;
						Client.LinkAgentNames[a.Id.Trim()] = BraromexLinkText.Clean(a.Name);
					}
				}
			foreach (var a in brief.Agents ?? new()) if (!string.IsNullOrWhiteSpace(a.Id) && !string.IsNullOrWhiteSpace(a.Mode)) Client.LinkAgentModes[a.Id.Trim()] = a.Mode;
			AppLog.Write("bursulink", $"brief: {(brief.Agents ?? new()).Count} agent(s), {(brief.RelayUrls ?? new()).Count} relay(s) [{BraromexLinkText.Clean(string.Join(", ", brief.RelayUrls ?? new()))}] (database {dbId})");
			return brief;
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			AppLog.Write("bursulink", $"brief of database {dbId}: cancelled, nobody waits for it any more");
			throw;
		}
		catch (Exception ex)
		{
			AppLog.Write("bursulink", $"brief of database {dbId} failed: {Describe(ex)}");
			throw;
		}
	}

	private static string Describe(Exception ex)
		=> ex is BraromexCloudApiException s ? $"{s.StatusCode} {BraromexLinkText.Clean(s.ErrorCode)}" : ex.GetType().Name;

	private static string SeenText(string? seen)
	{
		var s = BraromexLinkText.Clean(seen);
		return string.IsNullOrEmpty(s) ? "never" : s;
	}

	private static string RelayText(string? relay)
		=> string.IsNullOrWhiteSpace(relay) ? "null" : BraromexLinkText.Clean(relay);

	/// <summary>
	/// Opens a tunnel for one agent through the given home relay. The relay list is the
	/// last one known, fetched from the site when there is neither a list nor a client.
	/// </summary>
	public async Task<BraromexLinkTunnel> OpenTunnelAsync(long dbId, int connectionId, string agentId,
		string? homeRelay, CancellationToken ct)
	{
		ThrowIfUnavailable();
		var account = CurrentAccount();
		bool noClient;
		lock (_clientGate)
			noClient = _current is null;
		// The site is asked for relays only when there is neither a client nor a known list.
		// Otherwise the last known list is used, even if it is null while a client exists.
		IReadOnlyList<string>? relays = noClient && _latestRelays is null
			? (await FetchBriefAsync(account, dbId, ct).ConfigureAwait(false)).RelayUrls
			: _latestRelays;
		return await OpenCoreAsync(account, dbId, connectionId, agentId, homeRelay, relays, ct).ConfigureAwait(false);
	}

	private void ThrowIfUnavailable()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_native.UnavailableReason is { } reason)
			throw new BraromexLinkException(BraromexLinkFailure.Unavailable, reason);
	}

	/// <summary>The signed-in account's key, or null; reading it must never throw.</summary>
	private string? SignedInKey()
	{
		// This runs on the dial and pass paths. An exception from the account source is treated as
		// no account, which stops the open instead of failing it in another way.
		try { return _account()?.Key; }
		catch { return null; }
	}

	/// <summary>
	/// Stops an open that is going on after the account changed: one opened for the
	/// account that just left must not serve the one that replaced it.
	/// </summary>
	private void ThrowIfAccountLeft(string key)
	{
		if (string.Equals(SignedInKey(), key, StringComparison.Ordinal))
			return;
		AppLog.Write("bursulink", "the account changed while a tunnel was being opened: the open is dropped");
		throw new BraromexLinkException(BraromexLinkFailure.NotSignedIn, "the account changed");
	}

	private BraromexLinkAccount CurrentAccount()
	{
		// Every public entry that resolves the account also notices an account change, so cleanup
		// happens on the next use without needing a separate event.
		var account = _account() ?? throw new BraromexLinkException(BraromexLinkFailure.NotSignedIn);
		NoteAccount(account.Key);
		return account;
	}

	/// <summary>
	/// Notices that the signed-in account is not the one this session was serving, and
	/// lets go of everything that belonged to the old one: the client, the relay list,
	/// the agent names, the brief fetches and every tunnel.
	/// </summary>
	private void NoteAccount(string key)
	{
		nint dropped = 0;
		BraromexLinkTunnel[] tunnelsOfOldAccount;
		lock (_clientGate)
		{
			// The same account again changes nothing.
			if (string.Equals(_accountKey, key, StringComparison.Ordinal))
				return;
			var old = _accountKey;
			_accountKey = key;
			// The first account seen is only recorded: there is nothing of a previous account to
			// drop.
			if (old is null)
				return;
			AppLog.Write("bursulink", "the signed-in account changed: the previous account's client, tunnels, relay list and agent names are let go");
			// The relay list and agent names belonged to the old account and would otherwise leak
			// into the new one's opens and lookups.
			_latestRelays = null;
			_agentNames.Clear();
			if (_current is { } slot)
				dropped = DetachLocked(slot);
		}
		if (dropped is not 0)
			FreeClientLater(dropped);
		// Nobody waits any more for a fetch of the old account.
		foreach (var f in TakeBriefFetchesNotOf(key))
			CancelBriefFetch(f);
		// Every tunnel opened under a key other than the new one is closed, not only the tunnels
		// of the key just replaced.
		lock (_tunnelsGate)
			tunnelsOfOldAccount = _tunnels.Where(t => !string.Equals(t.Value, key, StringComparison.Ordinal)).Select(t => t.Key).ToArray();
		foreach (var tunnel in tunnelsOfOldAccount)
		{
			// Closing a tunnel may block: the sign-in is not held for that.
			_ = Task.Run(() =>
			{
				try { tunnel.Dispose(); }
				catch (Exception ex) { AppLog.Write("bursulink", "closing a tunnel of the previous account failed: " + ex.GetType().Name); }
			});
		}
	}

	private async Task<BraromexLinkTunnel> OpenCoreAsync(BraromexLinkAccount account, long dbId, int connectionId,
		string agentId, string? homeRelay, IReadOnlyList<string>? relayUrls, CancellationToken ct, BraromexLinkAgentBrief? agent = null, BraromexLinkTunnelMode mode = BraromexLinkTunnelMode.Fixed)
	{
		// Client acquisition and node registration run one open at a time. The dial below is
		// outside the gate, so slow dials do not queue behind each other.
		await _gate.WaitAsync(ct).ConfigureAwait(false);
		ClientSlot slot;
		string nodeId;
		nint client;
		try
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			ThrowIfAccountLeft(account.Key);
			// The secret is loaded once, so the client is made with the same secret whose
			// fingerprint the slot records.
			var secret = NodeSecret();
			// Acquiring under the gate keeps two opens from each creating a client for the same
			// relay list.
			slot = AcquireClient(relayUrls, account.Key, secret);
			nodeId = slot.NodeId;
			client = slot.Handle;
			try
			{
				// The node must be known to the server before the native client tries to dial.
				if (_registered != (account.Key, nodeId))
				{
					try
					{
						await account.Api.RegisterLinkNodeAsync(nodeId, _label).ConfigureAwait(false);
						AppLog.Write("bursulink", $"node registered ({Short(nodeId)}, \"{BraromexLinkText.Clean(_label)}\")");
					}
					catch (Exception ex)
					{
						AppLog.Write("bursulink", "node registration failed: " + Describe(ex));
						throw;
					}
					// This is set only after registration succeeds, so a failed registration is
					// tried again on the next open.
					_registered = (account.Key, nodeId);
				}
			}
			catch
			{
				// A failed registration gives back the use AcquireClient counted, otherwise the
				// slot could never reach zero users and be freed.
				ReleaseClient(slot);
				throw;
			}
		}
		finally
		{
			_gate.Release();
		}

		// The callback delegate must outlive the dial: it is held in the tunnel record.
		var tunnel = new BraromexLinkTunnel(_native, agentId.ToLowerInvariant(),
			t => Forget(t, slot));
		var openedFor = account.Key;
		tunnel.Callback = (ctx, passOut, cap) => OnPass(tunnel, dbId, connectionId, nodeId, openedFor, passOut, cap);

		AppLog.Write("bursulink", $"bl_tunnel_open start: agent {Short(agentId)}, home relay {RelayText(homeRelay)}, connection {connectionId}, timeout {DialTimeoutMs} ms{(mode == BraromexLinkTunnelMode.Fixed ? "" : ", " + mode.ToString().ToLowerInvariant())}");
		var watch = System.Diagnostics.Stopwatch.StartNew();
		nint handle;
		ushort port;
		string? error;
		try
		{
			(handle, port, error) = await Task.Run(() =>
			{
				ushort p; string? e;
				var h = mode switch
				{
					BraromexLinkTunnelMode.Socks => _native.TunnelOpenSocks(client, tunnel.AgentId, homeRelay, tunnel.Callback, nint.Zero, DialTimeoutMs, out p, out e),
					BraromexLinkTunnelMode.Udp => _native.TunnelOpenUdp(client, tunnel.AgentId, homeRelay, tunnel.Callback, nint.Zero, DialTimeoutMs, out p, out e),
					_ => _native.TunnelOpen(client, tunnel.AgentId, homeRelay, tunnel.Callback, nint.Zero, DialTimeoutMs, out p, out e),
				};
				return (h, p, e);
			}, CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			ReleaseClient(slot);
			AppLog.Write("bursulink", $"bl_tunnel_open threw after {watch.ElapsedMilliseconds} ms: {ex.GetType().Name}");
			throw;
		}
		if (handle == nint.Zero)
		{
			ReleaseClient(slot);
			AppLog.Write("bursulink", $"bl_tunnel_open failed after {watch.ElapsedMilliseconds} ms: {error}");
			if (error?.StartsWith("agent_too_old:", StringComparison.Ordinal) == true)
				throw new BraromexLinkException(BraromexLinkFailure.AgentTooOld, error)
				{
					AgentName = agent is null ? null : BraromexLinkText.Clean(agent.Name),
				};
			if (mode == BraromexLinkTunnelMode.Udp && error?.StartsWith("hp_", StringComparison.Ordinal) == true)
				throw new BraromexLinkException(BraromexLinkFailure.HighPerformanceRefused, error)
				{
					AgentName = agent is null ? null : BraromexLinkText.Clean(agent.Name),
				};
			throw new BraromexLinkException(BraromexLinkFailure.AgentUnreachable, error)
			{
				AgentName = agent is null ? null : BraromexLinkText.Clean(agent.Name),
				AgentOnline = agent?.IsOnline ?? true,
				AgentLastSeenUtc = agent?.LastSeenUtc,
			};
		}
		tunnel.Opened(handle, port);
		// The tunnel is recorded before the account check below, so a NoteAccount running at the
		// same moment finds it and closes it.
		lock (_tunnelsGate)
			_tunnels[tunnel] = openedFor;
		// The dial runs outside the gate: the account may have changed meanwhile, and a
		// tunnel that serves the account that left is shut down rather than handed back.
		if (!string.Equals(SignedInKey(), openedFor, StringComparison.Ordinal))
		{
			AppLog.Write("bursulink", "the account changed while the tunnel to agent " + Short(agentId) + " opened: closed");
			// Disposing runs Forget, which removes the record and releases the slot's use count.
			tunnel.Dispose();
			throw new BraromexLinkException(BraromexLinkFailure.NotSignedIn, "the account changed");
		}
		AppLog.Write("bursulink", $"bl_tunnel_open ok after {watch.ElapsedMilliseconds} ms: agent {Short(agentId)} on 127.0.0.1:{port} (connection {connectionId})");
		// A tunnel that opened after the caller cancelled or the session was disposed is closed,
		// not handed back, so it cannot stay open with nobody holding it.
		if (ct.IsCancellationRequested || _disposed)
		{
			tunnel.Dispose();
			ct.ThrowIfCancellationRequested();
			throw new ObjectDisposedException(nameof(BraromexLinkSession));
		}
		return tunnel;
	}

	/// <summary>
	/// Returns the client to use for the next open and counts it as used: the current
	/// slot while the account, the node key's fingerprint and the relay list are the
	/// ones it was made for, or a fresh one.
	/// </summary>
	/// <remarks>
	/// A slot made for another account or another node key is detached and freed once
	/// nothing uses it. When the relay list changes, a slot nobody uses is replaced at
	/// once; one still in use keeps serving and is retired, to be freed by the last
	/// release.
	/// </remarks>
	private ClientSlot AcquireClient(IReadOnlyList<string>? relayUrls, string accountKey, string secret)
	{
		// The hash is worked out before taking the lock, keeping the lock short.
		var fingerprint = Fingerprint(secret);
		nint dropped = 0;
		IReadOnlyList<string>? previousRelays = null;
		try
		{
			lock (_clientGate)
			{
				var old = _current;
				if (old is not null && (!string.Equals(old.AccountKey, accountKey, StringComparison.Ordinal) || !string.Equals(old.SecretFingerprint, fingerprint, StringComparison.Ordinal)))
				{
					var sameAccount = string.Equals(old.AccountKey, accountKey, StringComparison.Ordinal);
					AppLog.Write("bursulink", (sameAccount ? "the node key changed (another profile, or a reset)" : "another account")
						+ $": a new client; the old one takes no new open and is freed once nothing uses it ({old.Users} use(s) now)");
					// When only the node key changed, the old relay list is kept as a fallback so
					// the new client still has relays.
					if (sameAccount) previousRelays = old.Relays;
					dropped = DetachLocked(old);
				}
				var current = _current;
				if (current is not null && relayUrls is not null)
				{
					// The comparison is a set comparison, so order and repeats do not count: [a,
					// b] equals [b, a, a]. If a retiring client's list comes back to match, it is
					// taken out of retirement.
					if (new HashSet<string>(relayUrls, StringComparer.Ordinal).SetEquals(current.Relays))
						current.Retiring = false;
					else if (current.Users is 0)
					{
						AppLog.Write("bursulink", $"relay list changed [{BraromexLinkText.Clean(string.Join(", ", current.Relays))}] -> [{BraromexLinkText.Clean(string.Join(", ", relayUrls))}]: a new client");
						dropped = current.Handle;
						current.Handle = 0;
						_current = null;
					}
					else if (!current.Retiring)
					{
						current.Retiring = true;
						AppLog.Write("bursulink", $"relay list changed [{BraromexLinkText.Clean(string.Join(", ", current.Relays))}] -> [{BraromexLinkText.Clean(string.Join(", ", relayUrls))}]: " +
							$"the client is kept while {current.Users} open(s)/tunnel(s) use it, and made again after");
					}
				}
				// Relay list fallback order: the list passed in, then the last one a pass
				// returned, then the old slot's, then none.
				var slot = _current ??= NewClient(relayUrls ?? _latestRelays ?? previousRelays ?? Array.Empty<string>(),
					secret, accountKey, fingerprint);
				// One use is counted per open. It is released either by a failure before the
				// tunnel opens or by the tunnel's Forget.
				slot.Users++;
				return slot;
			}
		}
		finally
		{
			if (dropped is not 0)
				FreeClientLater(dropped);
		}
	}

	private void ReleaseClient(ClientSlot slot)
	{
		nint dispose = 0;
		lock (_clientGate)
		{
			slot.Users--;
			// A handle is freed only once: by the last release of a retiring slot that still owns
			// it. The zero check stops a second free after DetachLocked or a replacement has taken
			// the handle.
			if (slot.Users is 0 && slot.Retiring && slot.Handle != 0)
			{
				dispose = slot.Handle;
				slot.Handle = 0;
				if (ReferenceEquals(_current, slot))
					_current = null;
				AppLog.Write("bursulink", "the retired client has no open and no tunnel left: freed, the next open makes a new one");
			}
		}
		if (dispose is not 0)
			FreeClientLater(dispose);
	}

	private void FreeClientLater(nint client)
	{
		// Freeing runs on the pool, so a lock holder or a sign-in path never waits on native
		// teardown.
		_ = Task.Run(() =>
		{
			try { _native.ClientFree(client); }
			catch (Exception ex) { AppLog.Write("bursulink", "freeing the old client failed: " + ex.GetType().Name); }
		});
	}

	private string NodeSecret()
	{
		var existing = _secrets.Load();
		// A stored key is reused only if it is exactly 64 hex digits. Anything else, including
		// nothing stored, gets a new key, which is saved and so gives a new node id.
		if (IsHex64(existing))
			return existing!;
		var generated = _native.GenerateSecret();
		_secrets.Save(generated);
		AppLog.Write("bursulink", "a new node key was generated for this profile");
		return generated;
	}

	/// <summary>
	/// SHA-256 of the node secret, which tells whether the current client was made with it.
	/// </summary>
	private static string Fingerprint(string secret)
		=> Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

	private ClientSlot NewClient(IReadOnlyList<string> relayUrls, string secret, string accountKey, string fingerprint)
	{
		var client = _native.ClientNew(secret,
			JsonSerializer.Serialize(relayUrls), out var error);
		if (client == nint.Zero)
			throw new BraromexLinkException(BraromexLinkFailure.Native, error);
		// A client without a node id cannot register, so it is freed before throwing.
		var nodeId = _native.ClientNodeId(client);
		if (nodeId is null)
		{
			_native.ClientFree(client);
			throw new BraromexLinkException(BraromexLinkFailure.Native, "no node id");
		}
		AppLog.Write("bursulink", $"client created, node {Short(nodeId)}, relays [{BraromexLinkText.Clean(string.Join(", ", relayUrls))}]");
		return new ClientSlot
		{
			Handle = client,
			NodeId = nodeId,
			Relays = relayUrls.ToArray(),
			AccountKey = accountKey,
			SecretFingerprint = fingerprint,
		};
	}

	/// <summary>
	/// Client thread: fetches the pass for one agent and copies it into the buffer the
	/// native code gave us. Returns the pass length, or a negative error.
	/// </summary>
	private int OnPass(BraromexLinkTunnel tunnel, long dbId, int connectionId, string nodeId, string openedFor,
		nint passOut, int cap)
	{
		BraromexLinkAccount account;
		try
		{
			account = _account() ?? throw new BraromexLinkException(BraromexLinkFailure.NotSignedIn);
			// The pass is fetched again for each callback, so an account change after opening is
			// caught here even while the tunnel stays up.
			if (!string.Equals(account.Key, openedFor, StringComparison.Ordinal))
			{
				// No pass goes out under another account than the one the tunnel was opened for.
				AppLog.Write("bursulink", $"pass refused: {RefusedPassCode}, the account changed since the tunnel opened (agent {Short(tunnel.AgentId)}, connection {connectionId})");
				return RefusedPassCode;
			}
			// The native thread has to block for the pass. Task.Run keeps the async call off any
			// synchronization context this thread might carry.
			var pass = Task.Run(() => account.Api.GetLinkPassAsync(dbId, tunnel.AgentId, connectionId, nodeId)).GetAwaiter().GetResult();
			var buffer = Encoding.UTF8.GetBytes(pass.Pass ?? "");
			// The buffer needs one extra byte for the terminating zero: a 10-byte pass needs cap
			// of at least 11. An empty pass counts as a failure.
			if (buffer.Length is 0 || passOut == nint.Zero || buffer.Length + 1 > cap)
				return AgentUnreachablePassCode;
			Marshal.Copy(buffer, 0, passOut, buffer.Length);
			Marshal.WriteByte(passOut, buffer.Length, 0);
			// The relay list is updated only from a pass that was delivered, and only when it is
			// not empty.
			if (pass.RelayUrls is { Count: > 0 } urls)
				_latestRelays = urls;
			AppLog.Write("bursulink", $"pass ok (agent {Short(tunnel.AgentId)}, connection {connectionId})");
			return buffer.Length;
		}
		catch (Exception ex)
		{
			// The inner try exists because even logging or mapping the failure must not let an
			// exception reach native code.
			try
			{
				if (ex is BraromexCloudApiException refusal)
					tunnel.LastPassRefusal = refusal;
				var code = PassErrorCode(ex);
				AppLog.Write("bursulink", $"pass refused: {code} (agent {Short(tunnel.AgentId)}, connection {connectionId}, {Describe(ex)})");
				return code;
			}
			catch
			{
				// A callback must not throw into native code.
				return AgentUnreachablePassCode;
			}
		}
	}

	/// <summary>
	/// Maps a pass failure to the negative return the native callback hands back. The
	/// site's answers are read from the error and status codes, not from message text.
	/// </summary>
	internal static int PassErrorCode(Exception ex)
		=> ex switch
		{
			BraromexCloudApiException { ErrorCode: "two_factor_required" } => TwoFactorRequiredPassCode,
			BraromexCloudApiException { StatusCode: >= 500 } => TransientPassCode,
			BraromexCloudApiException { StatusCode: 403 } => RefusedPassCode,
			BraromexCloudApiException { StatusCode: 429 } => RateLimitedPassCode,
			BraromexCloudApiException => AgentUnreachablePassCode,
			// No response at all: the site could not be reached or did not answer.
			HttpRequestException or TaskCanceledException or TimeoutException or IOException or SocketException => TransientPassCode,
			_ => AgentUnreachablePassCode,
		};

	/// <summary>
	/// These negative values are what the callback returns to the native client; changing them
	/// changes what the native side is told.
	/// </summary>
	private const int AgentUnreachablePassCode = -1;
	private const int RefusedPassCode = -2;
	private const int TwoFactorRequiredPassCode = -3;
	private const int TransientPassCode = -4;
	private const int RateLimitedPassCode = -5;

	private static bool IsHex64(string? value)
		=> value is { Length: 64 } && value.All(Uri.IsHexDigit);

	/// <summary>
	/// Ids are cut to their first 12 characters in log lines.
	/// </summary>
	private static string Short(string agentId)
		=> agentId.Length <= 12 ? agentId : agentId[..12];

	private void Forget(BraromexLinkTunnel tunnel, ClientSlot slot)
	{
		lock (_tunnelsGate)
			_tunnels.Remove(tunnel);
		ReleaseClient(slot);
	}

	public void Dispose()
	{
		if (_disposed)
			return;
		// Set first, so opens and brief fetches that start from now on throw.
		_disposed = true;
		// Nobody is served by the fetches still running any more.
		foreach (var f in TakeBriefFetchesNotOf(null))
			CancelBriefFetch(f);
		BraromexLinkTunnel[] all;
		lock (_tunnelsGate)
			all = _tunnels.Keys.ToArray();
		foreach (var tunnel in all)
			tunnel.Dispose();
		// After every tunnel is disposed the client's handle is freed directly here, not on the
		// pool.
		nint client = 0;
		lock (_clientGate)
		{
			if (_current is { } slot)
				client = DetachLocked(slot);
		}
		// No tunnel is using it any more: free it here.
		if (client is not 0)
			_native.ClientFree(client);
	}

	/// <summary>
	/// Retires a client: nothing new is served by it, and it is freed as soon as nothing
	/// is using it (possibly now). Caller holds _clientGate. Returns the handle to free,
	/// or zero when it is still in use and the last release frees it.
	/// </summary>
	private nint DetachLocked(ClientSlot slot)
	{
		// Retiring is set even when the handle is returned at once, so a later ReleaseClient of
		// this slot never frees it again.
		slot.Retiring = true;
		if (ReferenceEquals(_current, slot))
			_current = null;
		// A slot still in use keeps its handle. The release that brings Users to zero frees it,
		// because Retiring is set above.
		if (slot.Users is not 0 || slot.Handle == 0)
			return 0;
		nint handle = slot.Handle;
		slot.Handle = 0;
		return handle;
	}
}
