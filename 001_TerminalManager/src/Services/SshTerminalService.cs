using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;

namespace TerminalManager.Services
{
    /// <summary>SSH session service — same interface as <see cref="TelnetTerminalService"/>.</summary>
    public class SshTerminalService : IDisposable
    {
        /// <summary>
        /// Guards _shell and _askedSize together, so a resize that lands while the shell is being
        /// created is either applied by Resize or replayed by ConnectCore, never lost.
        /// </summary>
        private readonly object _sizeGate = new();

        /// <summary>
        /// One stateful decoder for the whole session: a UTF-8 sequence split across two reads is
        /// held back and finished by the next read instead of turning into replacement characters.
        /// </summary>
        private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();

        // Cancelled by Dispose, so a pending login gives up.
        private readonly CancellationTokenSource _login = new();

        /// <summary>
        /// Replaced and nulled by Cleanup, which can run on another thread; readers copy the field
        /// to a local before using it.
        /// </summary>
        private Renci.SshNet.SshClient? _client;
        private Renci.SshNet.ShellStream? _shell;

        // Last size the owner asked for, kept even when no shell exists yet.
        private (uint cols, uint rows)? _askedSize;

        // Jump-host tunnel the connection runs through. Null when not used.
        private SshJumpTunnel? _jumpTunnel;

        // Receives the shell, or a private pair (tests).
        private ISshShellChannel? _channel;

        /// <summary>
        /// Volatile because Dispose sets it on the caller's thread while the connect worker and the
        /// read loop poll it.
        /// </summary>
        private volatile bool _disposed;

        // Nonce of this session: goes with every line connssh types and with the
        // end marker, so nothing else in the stream can counterfeit them.
        public string TmuxNonce { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));

        // The attach line (see ArmTmux).
        private string? _tmuxLine;

        // The line to run once the login has finished (see ArmStartupLine).
        private string? _startupLine;

        /// <summary>
        /// Set when the startup line was refused; the read loop prints the notice once, ahead of
        /// the first decoded text, then clears it.
        /// </summary>
        private bool _startupRefused;

        /// <summary>The attach line has been typed.</summary>
        public bool TmuxTyped { get; private set; }

        /// <summary>connssh is typing (or about to type) its own tmux line.</summary>
        public bool UsesTmux => _tmuxLine != null || TmuxTyped;

        /// <summary>
        /// Raised just before the attach line is written, so listeners see it before the shell's
        /// echo of that line.
        /// </summary>
        public event Action? TmuxLineTyped;

        /// <summary>Fires with the startup line, once, as it is typed.</summary>
        public event Action<string>? StartupLineTyped;
        // True once the channel has handed over the command's exit status. After that,
        // a transport exception is teardown.
        private volatile bool _exitStatusSeen;

        /// <summary>
        /// Raised on the read-loop thread or a timer thread, never on the UI thread.
        /// </summary>
        public event Action<string>? DataReceived;
        /// <summary>
        /// Raised at most once per session, guarded by _endReported; a failed Connect never raises
        /// it.
        /// </summary>
        public event Action<bool>? Disconnected;   // bool = isClean

        /// <summary>Why the connection died, independent of the "[Connection closed]" line
        /// shown to the user. Read by the terminal to decide whether a
        /// recovery pane would be useful; null until the session has ended.</summary>
        public string? LostReason { get; private set; }

        /// <summary>
        /// False before Connect, after Cleanup, and once the client has dropped.
        /// </summary>
        public bool IsConnected => _client?.IsConnected ?? false;

        /// <param name="cols">Terminal width. If zero, <see cref="Resize"/> applies later.</param>
        /// <param name="rows">Terminal height. If zero, <see cref="Resize"/> applies later.</param>
        public void Connect(SshConnectOptions opt, uint cols = 80, uint rows = 24)
        {
            // The blocking connect runs on its own long-running thread so the caller's wait can be
            // cut short by Dispose through _login.
            var attempt = Task.Factory.StartNew(
                () =>
                {
                    // A failure here marks the end as already reported, so no late transport event
                    // can raise Disconnected for a session the caller saw fail.
                    try
                    {
                        ConnectCore(opt, cols, rows);
                    }
                    catch
                    {
                        // A failed attempt never reports an end; tear down what it built.
                        Interlocked.Exchange(ref _endReported, 1);
                        Cleanup();
                        throw;
                    }
                },
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
            // Observes the exception so it is not reported as unobserved when the caller has
            // already left through cancellation.
            _ = attempt.ContinueWith(
                t => t.Exception,
                TaskContinuationOptions.OnlyOnFaulted);
            try
            {
                // Throws OperationCanceledException when Dispose cancels, or AggregateException
                // when the attempt faults.
                attempt.Wait(_login!.Token);
            }
            catch (OperationCanceledException) when (_login!.IsCancellationRequested)
            {
                // Cancellation only comes from Dispose, so the caller sees the object as disposed,
                // not a cancelled operation.
                throw new ObjectDisposedException(nameof(SshTerminalService));
            }
            // Rethrow the original: not even an AggregateException wrapping it.
            catch (AggregateException aggregate) when (aggregate.InnerExceptions.Count == 1)
            {
                // Rethrows the single inner exception with its original stack trace; an aggregate
                // of several still propagates as is.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo
                    .Capture(aggregate.InnerExceptions[0]).Throw();
            }
        }

        /// <summary>
        /// Runs on the connect worker thread; Dispose can run at any point, hence the _disposed
        /// checks after each blocking step.
        /// </summary>
        private void ConnectCore(SshConnectOptions opt, uint cols, uint rows)
        {
            // Zero means the size is not known yet: the shell opens at 80×24 and a later Resize
            // corrects it.
            if (cols == 0) cols = 80;
            if (rows == 0) rows = 24;

            ThrowIfDisposed();

            // Returns null when no jump host is configured.
            _jumpTunnel = SshJumpTunnel.Open(opt, _login!.Token);

            // Dispose may not see the tunnel yet
            if (_disposed)
            {
                // Cleanup here closes the tunnel just opened, which Dispose's own Cleanup may have
                // run too early to see.
                Cleanup();
                throw new ObjectDisposedException(nameof(SshTerminalService));
            }
            // Through the tunnel the connection is made to it, and the host key it reads
            // is checked against the real host.
            SshConnectOptions m;
            if (_jumpTunnel != null)
            {
                // A copy, so the caller's options keep the real host, port and jump host.
                m = opt with
                {
                    Host = _jumpTunnel.LocalHost,
                    Port = (int)_jumpTunnel.LocalPort,
                    HostKeyHost = opt.Host,
                    HostKeyPort = opt.Port,
                    // Cleared so the connection factory does not try to tunnel a second time through
                    // the jump host.
                    JumpHost = null,
                };
            }
            else
            {
                m = opt;
            }
            SshConnectOptions a = m;
            ConnectionInfo connectionInfo = SshConnectionFactory.BuildConnectionInfo(a);

            _client = new SshClient(connectionInfo);
            // Zero or a negative value turns keep-alives off.
            _client.KeepAliveInterval = opt.KeepAliveSeconds > 0 ? TimeSpan.FromSeconds(opt.KeepAliveSeconds) : Timeout.InfiniteTimeSpan;
            SshConnectionFactory.ConnectAsync(_client, a, _login!.Token).GetAwaiter().GetResult();

            if (_disposed)
            {
                Cleanup();
                throw new ObjectDisposedException(nameof(SshTerminalService));
            }

            // The tunnel belongs to the transport, not the shell or the forwards: losing
            // it is losing the connection.
            if (_jumpTunnel != null)
                _jumpTunnel.Failed += OnTransportFailed;

            // Forwards start before the shell so their notice reaches DataReceived ahead of any
            // shell output.
            StartForwards(opt);

            string termType = string.IsNullOrWhiteSpace(opt.TerminalType) ? "xterm-256color" : opt.TerminalType;
            ShellStream? shell = _client.CreateShellStream(
                termType,
                columns: cols,
                rows: rows,
                width: 0,
                height: 0,
                bufferSize: 65536
            );
            // Publishes the shell under the lock, then replays a size asked for while it was being
            // created; an equal size needs no request.
            lock (_sizeGate)
            {
                _shell = shell;
                if (_askedSize is { } asked && asked != (cols, rows))
                    try { shell.ChangeWindowSize(asked.cols, asked.rows, 0, 0); } catch { }
            }

            if (_disposed)
            {
                Cleanup();
                throw new ObjectDisposedException(nameof(SshTerminalService));
            }

            // Both lines are armed before the read loop starts, since the loop types them after
            // its first read.
            ArmTmux(opt);
            ArmStartupLine(opt);
            StartReading(new ShellStreamChannel(_client, _shell!));
        }

        /// <summary>Arms the line that runs the command after login. A rejected line
        /// is said out loud instead.</summary>
        internal void ArmStartupLine(SshConnectOptions opt)
        {
            // May be null, in which case no startup line is typed.
            _startupLine = SshStartupCommand.LineToType(opt);
            _startupRefused = SshStartupCommand.IsRefusedFor(opt);
        }

        /// <summary>
        /// Yellow text, reset after it, ending with CRLF so the next shell output starts on a fresh
        /// line.
        /// </summary>
        internal static string StartupRefusedNotice()
            => $"\x1b[33m[{Localization.LocalizationService.T("The command after login was not run: it is not a single line of text.")}]\x1b[0m\r\n";

        /// <summary>
        /// Types <paramref name="line"/> (ending with the terminator that submits it)
        /// and says nothing: the line never reaches <see cref="DataReceived"/>, and the
        /// shell's echo and output come after it.
        /// </summary>
        private void TypeOwnLine(ISshShellChannel channel, string line)
        {
            // Write failures are swallowed; a dead channel ends the read loop, which reports the
            // end itself.
            if (_disposed || !channel.IsConnected) return;
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(line);
                channel.Write(bytes, 0, bytes.Length);
            }
            catch
            {
                // A dead channel is reported through the read loop's own exit.
            }
        }

        /// <summary>
        /// Arms the tmux attach: its line, typed once, after the first read from the shell.
        /// </summary>
        internal void ArmTmux(SshConnectOptions opt)
            => _tmuxLine = opt.Tmux && !opt.CommandControl
                ? TmuxSession.InjectionLine(opt.TmuxSession, TmuxNonce)
                : null;

        /// <summary>Starts reading a channel and surfacing its data. The shell comes from
        /// here rather than from <see cref="Connect"/>, which is how the tests drive the
        /// read loop without a server.</summary>
        internal void StartReading(ISshShellChannel channel)
        {
            // Subscriptions happen before _reading is set, so a failure arriving from now on
            // reaches OnTransportFailed.
            _channel = channel;
            channel.TransportFailed += OnTransportFailed;
            channel.ExitStatusReceived += () => _exitStatusSeen = true;
            _exitStatusObservable = channel.ExitStatusObservable;

            // From here on ReportEnd is allowed to report; before this a session that never read
            // stays silent.
            _reading = true;
            // A transport failure reported before the loop started is handled here.
            if (_transportFailed)
            {
                // The failure came before the loop existed, so the channel is closed here and the
                // end reported after the same two-second delay OnTransportFailed uses.
                ThreadPool.QueueUserWorkItem(_ => { try { channel.Dispose(); } catch { } });
                Task.Delay(2000).ContinueWith(_ => ReportEnd(clean: false), TaskScheduler.Default);
            }
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        // Losing the server is also losing the channel, and the channel's read side
        // never notices on its own.
        internal void OnTransportFailed(Exception ex)
        {
            // After Dispose, no end is reported.
            if (_disposed) return;

            // A transport failure after the command exit is teardown, not a lost
            // connection.
            bool afterExit = _exitStatusSeen;
            // Only a failure before the exit status counts as a loss; the first reason kept wins.
            if (!afterExit)
            {
                _transportFailed = true;
                LostReason ??= ex.Message;
            }
            // Only the first failure schedules disposal and the end report; later ones may still
            // record the flag above.
            if (Interlocked.Exchange(ref _transportFailureHandled, 1) != 0) return;

            // Off the dying thread, and the end reported two seconds later.
            var ch = _channel;
            // Captures the channel now, since Cleanup may null the field before the work item
            // runs.
            ThreadPool.QueueUserWorkItem(_ => { try { ch?.Dispose(); } catch { } });
            // The delay leaves time for output still on its way to come out of the read loop
            // before the closing line.
            Task.Delay(2000).ContinueWith(_ => ReportEnd(clean: afterExit), TaskScheduler.Default);
        }

        // One place the session can end, whichever way it ends first.
        private void ReportEnd(bool clean)
        {
            // A session that never started reading, or that has been disposed, reports nothing.
            if (!_reading || _disposed) return;                         // never read
            // Exactly one caller gets past this: the read loop, a transport failure, or the
            // failed-connect path.
            if (Interlocked.Exchange(ref _endReported, 1) != 0) return;

            // An abnormal loss tears the client down on its own thread, so the
            // reader can offer the recovery pane without waiting for the disconnect.
            if (!clean) new Thread(Cleanup) { IsBackground = true, Name = "ssh-lost-cleanup" }.Start();

            // The closing line goes out before Disconnected, so it is the last text the terminal
            // shows.
            DataReceived?.Invoke(clean
                ? "\r\n\x1b[33m[Connection closed]\x1b[0m\r\n"
                : "\r\n\x1b[31m[Connection lost]\x1b[0m\r\n");
            Disconnected?.Invoke(clean);
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(SshTerminalService));
        }

        /// <summary>
        /// May run more than once and from several threads; each step tolerates a null or disposed
        /// object.
        /// </summary>
        private void Cleanup()
        {
            // Stop the forwards before the client: with the session gone and the same
            // ports wanted again, nothing can restart a leaked listener.
            StopForwardedPorts(_client);
            try { _channel?.Dispose(); } catch { }
            try { _shell?.Dispose(); } catch { }
            // Disconnect before Dispose, and the tunnel last, because the client's connection runs
            // through it.
            try { _client?.Disconnect(); } catch { }
            try { _client?.Dispose(); } catch { }
            try { _jumpTunnel?.Dispose(); } catch { }
            _channel = null;
            _shell = null;
            _client = null;
            _jumpTunnel = null;
        }

        /// <summary>Keeps the size even when the shell is not up yet: the grid is
        /// measured after construction, and options may ask for something else.</summary>
        public void Resize(uint cols, uint rows)
        {
            // A zero dimension is ignored, so the last valid size is kept.
            if (cols == 0 || rows == 0) return;
            lock (_sizeGate)
            {
                _askedSize = (cols, rows);
                var shell = _shell;
                // When there is no shell yet, only the size is kept; ConnectCore applies it once
                // the shell exists.
                if (shell == null || !IsConnected) return;
                try { shell.ChangeWindowSize(cols, rows, 0, 0); } catch { }
            }
        }

        public void SendInput(string text)
        {
            // Input sent before the shell exists, or after it closes, is dropped.
            if (_shell == null || !IsConnected) return;
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                _shell.Write(bytes, 0, bytes.Length);
                // Flushed on every call so each keystroke is sent at once.
                _shell.Flush();
            }
            catch
            {
                // A command's error and the SDK's can reach here too.
            }
        }

        /// <summary>One round trip: whether the server's login shell ($SHELL) is bash.</summary>
        public bool UsesBashLoginShell()
        {
            // Any failure, including the three-second timeout, reads as not bash.
            try
            {
                var client = _client;
                if (client?.IsConnected != true) return false;
                // The $SHELL output is split on both slash kinds: "/usr/bin/bash" gives "bash".
                using var command = client.CreateCommand("printf '%s' \"$SHELL\"");
                command.CommandTimeout = TimeSpan.FromSeconds(3);
                string shellName = SshCommandFaults.ExecuteObserved(command)
                    .Trim().Replace('\\', '/').Split('/').LastOrDefault() ?? "";
                return shellName.Equals("bash", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }


        public async Task<ServerOsProbe.Detection> ProbeServerOsAsync(CancellationToken ct = default)
        {
            var client = _client;
            // Returns the default detection when disconnected or disposed; Judge receives the
            // state again after the await.
            if (_disposed || client?.IsConnected != true) return default;
            var found = await ServerOsProbe.ProbeAsync(client, ct).ConfigureAwait(false);
            return ServerOsProbe.Judge(found, _disposed, client.IsConnected);
        }

        /// <summary>
        /// Drops C0 controls, DEL and C1 controls; printable characters, including non-ASCII, stay.
        /// </summary>
        public static string PlainText(string? text)
        {
            if (string.IsNullOrEmpty(text)) return "";

            var sb = new StringBuilder(text.Length);
            foreach (char ch in text)
            {
                if (ch < ' ' || ch == '\x7f') continue;
                if (ch is >= '\x80' and <= '\x9f') continue;
                sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// One read loop, so it pulls the lines still waiting off the reader and
        /// prints them ahead of what comes in next.
        /// </summary>
        private readonly LateTerminalLines _lateLines = new LateTerminalLines();

        /// <summary>
        /// Safe to call from other threads; the read loop prints the line at its next read.
        /// </summary>
        internal void OfferLateLine(string line) => _lateLines.Offer(line);

        private void StartForwards(SshConnectOptions opt)
        {
            string notice = SshForwardStarter.Start(
                _client!, opt.Forwards, PlainText, () => _disposed, _lateLines.Offer);
            // An empty notice means there is nothing to report.
            if (notice.Length > 0) DataReceived?.Invoke(notice);
        }

        private void ReadLoop()
        {
            // Same size as the shell stream's buffer.
            var buffer = new byte[65536];
            bool lost = false;
            // Captured: Cleanup nulls the field from another thread, so the loop
            // ends on the channel's exception instead of dereferencing null.
            var channel = _channel;
            // Ends on a zero-byte read, on disposal, or on any exception from the channel.
            while (!_disposed && channel != null)
            {
                try
                {
                    int count = channel.Read(buffer, 0, buffer.Length);
                    if (count == 0) break;

                    // Chars are counted on this decoder's state, so a character finished from the
                    // previous read is included.
                    char[] chars = new char[_decoder.GetCharCount(buffer, 0, count)];
                    int decoded = _decoder.GetChars(buffer, 0, count, chars, 0);
                    if (decoded > 0)
                    {
                        string text = new(chars, 0, decoded);
                        if (_startupRefused)
                        {
                            _startupRefused = false;
                            DataReceived?.Invoke(StartupRefusedNotice());
                        }
                        // Late lines go in at the cut Through returns: the text before the cut,
                        // then the late lines, then the rest.
                        var printed = _lateLines.Through(text);
                        if (printed is { } split && split.Out != null)
                        {
                            if (split.Hold > 0) DataReceived?.Invoke(text[..split.Hold]);
                            DataReceived?.Invoke(split.Out);
                            if (split.Hold < text.Length) DataReceived?.Invoke(text[split.Hold..]);
                        }
                        else
                        {
                            DataReceived?.Invoke(text);
                        }
                    }

                    // The attach line is typed once, after the first read.
                    if (_tmuxLine is { } tmuxLine)
                    {
                        // Cleared before typing, so a second read never types the line again.
                        _tmuxLine = null;
                        TmuxTyped = true;
                        TmuxLineTyped?.Invoke();
                        TypeOwnLine(channel, tmuxLine);
                    }

                    // The startup line follows, also once.
                    if (_startupLine is { } startupLine)
                    {
                        _startupLine = null;
                        StartupLineTyped?.Invoke(startupLine);
                        TypeOwnLine(channel, startupLine);
                    }
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    lost = true;
                    LostReason ??= ex.Message;
                    break;
                }
            }

            // The end is clean when the user ended the session; a loss counts only as a failure
            // before the exit status was seen.
            ReportEnd(ConnectionLoss.SshEndedByUser(
                _exitStatusSeen, _exitStatusObservable, _transportFailed || lost && !_exitStatusSeen));
        }

        /// <summary>Stops every listener the client owns, each on its own task and
        /// giving up after a second.
        ///
        /// Concurrent and bounded, never waited past that second: an owner that is
        /// taken down by one of its own forwarded ports must not be left to block on
        /// it. ToArray snapshots the list before the ports are stopped.
        /// </summary>
        internal static void StopForwardedPorts(SshClient? client)
        {
            ForwardedPort[] ports;
            // The list is copied first, because stopping a port or disconnecting the client
            // changes it.
            try { ports = client?.ForwardedPorts.ToArray() ?? Array.Empty<ForwardedPort>(); }
            catch { return; }
            if (ports.Length == 0) return;

            // Stops run in parallel, so one stuck port cannot hold up the others.
            var stops = ports.Select(port => Task.Run(() =>
            {
                try { if (port.IsStarted) port.Stop(); }
                catch { }
            })).ToArray();
            // Waits one second at most; ports still stopping are left to finish on their own.
            try { Task.WaitAll(stops, TimeSpan.FromSeconds(1)); }
            catch { }
        }

        public void Dispose()
        {
            // Set first so every worker sees it before anything is torn down.
            _disposed = true;
            try { _login?.Cancel(); } catch { }
            // Before Cleanup: SshClient.Disconnect() empties the list.
            StopForwardedPorts(_client);
            // Cleanup runs off the caller's thread, so disposing never blocks on a slow
            // disconnect.
            _ = Task.Run(Cleanup);
        }

        // Transport-loss reporting: >0 once the end of the session has been reported
        // (ReportEnd), so whichever event sees it done first wins. _reading gates it:
        // a session that never started reading is not reported.
        private volatile bool _reading;
        /// <summary>
        /// 0 until the end has been reported, then 1; changed only through Interlocked.Exchange.
        /// </summary>
        private int _endReported;

        // Whether the channel can report an exit status at all.
        private volatile bool _exitStatusObservable = true;
        /// <summary>
        /// Same pattern: only the first transport failure gets past the exchange in
        /// OnTransportFailed.
        /// </summary>
        private int _transportFailureHandled;
        // Set before ReportEnd, so Disconnected still runs from there
        // whichever thread first saw the failure.
        private volatile bool _transportFailed;
    }
}
