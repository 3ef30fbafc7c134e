using System;
using System.Threading.Tasks;
using RemoteViewing.Vnc;
using TerminalManager.Views;

namespace TerminalManager.Services
{
    /// <summary>
    /// Thin wrapper around RemoteViewing's VncClient: connect, watch the framebuffer,
    /// send pointer/keyboard events, provide a snapshot of the current frame to draw.
    /// </summary>
    public sealed class VncSession(string password) : IDisposable
    {
        private readonly string      _password = password ?? "";
        private readonly object      _lock     = new();
        private RemoteViewing.Vnc.VncClient? _client;
        private int                  _w, _h, _frameCount;

        // Cumulative bounding rect of rectangles that changed since the last
        // TakeDirty(); guarded by _lock (the receive thread writes it, the UI
        // thread reads/clears it). 'Take' semantics so the UI can refresh a
        // frame region-wise without re-scanning the whole screen every rendered frame.
        private bool _hasDirty;
        private int _dx0, _dy0, _dx1, _dy1;

        /// <summary>When set, no password warning is ever shown (there is no screen to show it on).</summary>
        internal static bool NobodyAtTheScreen;

        public bool ViewOnly { get; set; }

        /// <summary>Fired when the framebuffer is (re)allocated with a new size.</summary>
        public event Action<int, int>? SizeChanged;

        /// <summary>Fired after a framebuffer rect changes — update region.</summary>
        public event Action? FrameArrived;

        /// <summary>Fired when the session ends (server/network close or failure); carries a reason.</summary>
        public event Action<string>? Closed;

        /// <summary>
        /// Raised when the server pushes its cut-text — i.e. the text the user copied on the
        /// remote desktop — so it can be put on the local clipboard.
        /// </summary>
        public event Action<string>? RemoteClipboardChanged;

        /// <summary>Port 0 or below means the default VNC port.</summary>
        public static int NormalizePort(int port) => port > 0 ? port : 5900;

        /// <summary>True when a certificate fingerprint has already been pinned for this endpoint.</summary>
        public static bool TlsPinnedBefore(string host, int port, Func<string, int, string?> lookupPinnedFingerprint)
            => lookupPinnedFingerprint(VncCertVerifier.VncStoreKey(host), NormalizePort(port)) != null;

        /// <summary>
        /// Connects, performing the standard VNC security handshake.
        ///
        /// A connect that takes longer than <paramref name="timeout"/> fails with TimeoutException
        /// rather than leaving the session connected to nothing indefinitely.
        ///
        /// encryption : "off" (default) | "prefer" (attempt TLS, else plain) | "require" (TLS or refuse).
        /// </summary>
        /// <param name="pam">
        /// The connection runs through the PAM gateway, not the far end directly: the gateway's
        /// key pin is the only trust, so no certificate callback and no dial address may be given.
        /// </param>
        public async Task ConnectAsync(string host, int port, bool viewOnly, TimeSpan timeout,
            double maxUpdateRate = 30.0, bool shareDesktop = true, bool enableResize = false,
            string preferredEncoding = "auto", string encryption = "off",
            System.Net.Security.RemoteCertificateValidationCallback? certificateValidation = null,
            // Where to open the socket, when it differs from the host and port in the
            // identity. The identity — and so the key pin — stays the host and port given.
            string? dialHost = null, int? dialPort = null,
            // When set, the connection goes to the PAM gateway instead. See ConnectPamAsync.
            PamVncCredentials? pam = null)
        {
            // Each check below rejects an option that would add trust or a destination beside the
            // gateway's pin. Mixed settings fail at once instead of being ignored silently.
            if (pam != null)
            {
                if (certificateValidation != null)
                    throw new ArgumentException("A connect through the PAM gateway is trusted by the gateway's key pin only.", nameof(certificateValidation));
                if (!PamVncPin.IsPin(pam.SpkiSha256))
                    throw new ArgumentException("A connect through the PAM gateway needs the pin of the gateway's certificate.", nameof(pam));
                if (string.IsNullOrEmpty(pam.User) || string.IsNullOrEmpty(pam.Ticket))
                    throw new ArgumentException("A connect through the PAM gateway needs the ticket.", nameof(pam));
                if (dialHost != null || dialPort.HasValue)
                    throw new ArgumentException("A connect through the PAM gateway dials the gateway itself.", nameof(dialHost));
                await ConnectPamAsync(host, port, viewOnly, timeout,
                    maxUpdateRate, shareDesktop, enableResize, preferredEncoding, pam).ConfigureAwait(false);
                return;
            }
            ViewOnly = viewOnly;
            port = NormalizePort(port);
            VncClient.DiagLog = m => AppLog.Write("vnc", "[proto] " + m);
            var vncEnc = (encryption ?? "off").Trim().ToLowerInvariant() switch
            {
                "require" => VncTlsMode.RequireTls,
                "prefer"  => VncTlsMode.PreferTls,
                _         => VncTlsMode.NoTls,
            };
            AppLog.Write("vnc", $"connect start host={host} port={port} viewOnly={viewOnly} maxRate={maxUpdateRate} share={shareDesktop} resize={enableResize} enc={preferredEncoding} tls={vncEnc} timeout={timeout.TotalSeconds}s");
            var client = new VncClient {
                MaxUpdateRate = maxUpdateRate <= 0 ? 30.0 : maxUpdateRate,
                EnableSetDesktopSize = enableResize,
                PreferredEncoding = preferredEncoding,
            };
            client.FramebufferChanged += OnFramebufferChanged;
            client.Closed             += (_, _) => RaiseClosed("disconnected");
            client.ConnectionFailed   += (_, _) => RaiseClosed("connection failed");
            client.RemoteClipboardChanged += (_, e) =>
            {
                try { RemoteClipboardChanged?.Invoke(e.Contents ?? ""); }
                catch (Exception ex) { AppLog.Write("vnc", "ClipboardChanged handler error: " + ex.Message); }
            };
            _client = client;

            // Set once a certificate has been accepted; decides whether the password may be sent silently.
            var tlsEstablished = false;
            // Completed when the password warning is about to be shown, so the deadline can wait for the answer.
            var promptOpened = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var deadline = new VncConnectDeadline();

            // The dial is over once this session has moved on to another client (or was disposed).
            bool DialOver() => !ReferenceEquals(_client, client);

            var options = new VncClientConnectOptions
            {
                Password = null, // sent only through PasswordRequiredCallback, after the TLS decision
                PasswordRequiredCallback = _ => SupplyPassword(host, port, tlsEstablished, promptOpened, DialOver),
                ShareDesktop = shareDesktop,
                TlsMode = vncEnc,
                // SNI and the certificate check use the identity host, never the dial address.
                TlsHostname = host,
                CertificateValidationCallback = (sender, cert, chain, errors) =>
                {
                    // With no caller callback, only a certificate that is valid by the system
                    // rules counts as TLS. A caller callback runs inside deadline.Asking, so the
                    // time a user spends answering is not counted as a timeout.
                    bool accepted = certificateValidation != null
                        ? deadline.Asking(() => certificateValidation(sender, cert, chain, errors))
                        : errors == System.Net.Security.SslPolicyErrors.None;
                    if (accepted) tlsEstablished = true;
                    return accepted;
                },
                TlsUsedBefore = () => VncSession.TlsPinnedBefore(host, port, KnownHostsService.GetFingerprint),
            };

            // Dial at the given address, or fall back to the identity. TLS and the pin lookups
            // keep using host and port no matter what is dialed.
            var connect = System.Threading.Tasks.Task.Run(() => client.Connect(dialHost ?? host, dialPort ?? port, options));
            // The deadline also watches promptOpened. A password warning that is open must not be
            // cut short by the connect timeout.
            if (!await deadline.WaitAsync(connect, timeout, promptOpened.Task).ConfigureAwait(false))
            {
                AppLog.Write("vnc", "connect TIMED OUT");
                // Observe the task when it eventually settles: otherwise an exception it throws
                // later lands on an unobserved task.
                _ = connect.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.ExecuteSynchronously);
                // Closing the client stops the background Connect. DialOver then turns true only
                // once _client moves on, so a prompt that arrives late can still see the state of
                // the dial.
                try { client.Close(); } catch { }
                throw new TimeoutException($"VNC connection to {BraromexLink.LinkEndpointResolver.HostOfIdentity(host) ?? host}:{port} timed out.");
            }
            try
            {
                await connect.ConfigureAwait(false);
                AppLog.Write("vnc", $"connected; server framebuffer {client.Framebuffer?.Width}x{client.Framebuffer?.Height}");
            }
            catch (Exception ex)
            {
                AppLog.Write("vnc", $"connect FAILED: {ex.GetType().Name}: {ex.Message}");
                var friendly = ForUser(ex);
                // When ForUser has nothing better, rethrow the original exception so its stack
                // trace is kept.
                if (ReferenceEquals(friendly, ex)) throw;
                throw friendly;
            }
        }

        /// <summary>
        /// The same handshake as ConnectAsync, but against the PAM gateway rather than the
        /// far end: the gateway's key pin decides trust and the ticket is the credential.
        /// </summary>
        private async System.Threading.Tasks.Task ConnectPamAsync(string host, int port, bool viewOnly, TimeSpan timeout,
            double maxUpdateRate, bool shareDesktop, bool enableResize, string preferredEncoding,
            PamVncCredentials pam)
        {
            ViewOnly = viewOnly;
            port = NormalizePort(port);
            VncClient.DiagLog = m => AppLog.Write("vnc", "[proto] " + m);
            AppLog.Write("vnc", $"connect start (PAM gateway) host={host} port={port} viewOnly={viewOnly} " +
                $"maxRate={maxUpdateRate} share={shareDesktop} resize={enableResize} enc={preferredEncoding} " +
                $"timeout={timeout.TotalSeconds}s");
            var client = new VncClient {
                MaxUpdateRate = maxUpdateRate <= 0 ? 30.0 : maxUpdateRate,
                EnableSetDesktopSize = enableResize,
                PreferredEncoding = preferredEncoding,
            };
            client.FramebufferChanged += OnFramebufferChanged;
            client.Closed             += (_, _) => RaiseClosed("disconnected");
            client.ConnectionFailed   += (_, _) => RaiseClosed("connection failed");
            client.RemoteClipboardChanged += (_, e) =>
            {
                try { RemoteClipboardChanged?.Invoke(e.Contents ?? ""); }
                catch (Exception ex) { AppLog.Write("vnc", "ClipboardChanged handler error: " + ex.Message); }
            };
            _client = client;

            var witness = new PamPinWitness();
            var options = PamConnectOptions(pam, host, shareDesktop, witness);

            var connect = System.Threading.Tasks.Task.Run(() => client.Connect(host, port, options));
            // Unlike ConnectAsync, a plain delay bounds this path. It shows no prompt that could
            // need more time.
            if (await System.Threading.Tasks.Task.WhenAny(connect, System.Threading.Tasks.Task.Delay(timeout)).ConfigureAwait(false) != connect)
            {
                AppLog.Write("vnc", "connect TIMED OUT");
                _ = connect.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.ExecuteSynchronously);
                try { client.Close(); } catch { }
                throw new TimeoutException($"VNC connection to {host}:{port} timed out.");
            }
            try
            {
                await connect.ConfigureAwait(false);
                AppLog.Write("vnc", $"connected; server framebuffer {client.Framebuffer?.Width}x{client.Framebuffer?.Height}");
            }
            catch (Exception ex)
            {
                AppLog.Write("vnc", "connect FAILED: " + ex.GetType().Name +
                    (witness.Refused ? " (the gateway's key is not the pinned one)" : ""));
                // A refused pin comes first, because any error that follows it only reflects the
                // refusal.
                throw ForPamUser(ex, witness.Refused);
            }
        }

        /// <summary>
        /// Every option of a connection that leads through a PAM gateway: TLS required,
        /// X509Plain credentials (user and ticket), and the gateway's key pin as the only
        /// certificate check.
        /// </summary>
        internal static VncClientConnectOptions PamConnectOptions(
            PamVncCredentials pam, string host, bool shareDesktop, PamPinWitness witness)
            => new()
            {
                RequireX509Plain = true,
                TlsMode = VncTlsMode.RequireTls,
                TlsHostname = host,
                Username = pam.User.ToCharArray(),
                Password = pam.Ticket.ToCharArray(),
                // The gateway offers a certificate; only its pin is checked — see PamVncPin.
                CertificateValidationCallback = PamVncPin.Callback(pam.SpkiSha256, witness),
                ShareDesktop = shareDesktop,
            };

        /// <summary>
        /// Translates a failure on a PAM gateway connection into something a user can act on:
        /// a refused key pin first, then the gateway's own rejection text, then the general rules.
        /// </summary>
        internal static Exception ForPamUser(Exception ex, bool pinRefused)
        {
            // This check comes before any reading of the message. A pin mismatch must be reported
            // as that mismatch, not as whatever the handshake error said.
            if (pinRefused)
                return new PamGatewayPinRefusedException(ex);
            if (ex is VncException { Reason: VncFailureReason.GatewayRejected } gre)
                return new VncException(PamVncRow.GatewayReason(gre.Message), gre.Reason, gre);
            if (ex is VncException { Reason: VncFailureReason.ProtocolError } prot)
                return new VncException(PamGateway.PamErrorText.For("vnc.bad_answer"), prot.Reason, null);
            return ForUser(ex);
        }

        /// <summary>
        /// Translates a library exception into something a user can act on.
        /// </summary>
        internal static Exception ForUser(Exception ex)
        {
            // Only library VncExceptions with a known message, reason or data are reworded.
            // Everything else is passed back as the same instance, and ConnectAsync uses that
            // identity to decide to rethrow.
            if (ex is not VncException v) return ex;
            if (v.Reason == VncFailureReason.AppleDiffieHellmanParametersRefused)
                return new VncException(AppleDhGroupRefused, v.Reason, v);
            // These compare against the library's exact English text, so the message can be
            // localised. If the library changes a single word, the original message passes through
            // untranslated.
            if (v.Message == "The VNC server refused the connection without giving a reason.")
                return new VncException(global::TerminalManager.Localization.LocalizationService.T("The VNC server refused the connection without giving a reason."), v.Reason, v);
            if (v.Message == "This VNC server requires a password, and this connection has none.")
                return new VncException(global::TerminalManager.Localization.LocalizationService.T("This VNC server requires a password, and this connection has none."), v.Reason, v);
            if (v.Message == "Classic VNC authentication cannot use this password: it produces a weak DES key. Change the password on the server.")
                return new VncException(global::TerminalManager.Localization.LocalizationService.T("Classic VNC authentication cannot use this password: it produces a weak DES key. Change the password on the server."), v.Reason, v);
            if (v.Reason == VncFailureReason.NoUsableAuthenticationMethod)
            {
                if (v.Data["OfferedVeNCryptTypes"] is string offered)
                    return new VncException(global::TerminalManager.Localization.LocalizationService.T("The VNC server offers only these VeNCrypt types: {0}. This client needs one with an X.509 certificate (for example TigerVNC 'X509Vnc' or x11vnc '-ssl' on the server).", offered), v.Reason, v);
                if (v.Data["AppleSignInNeedsUserName"] is true)
                    return new VncException(global::TerminalManager.Localization.LocalizationService.T("This VNC server requires Apple's own sign-in, which needs a macOS user name, and a VNC connection has none. Use the AppleRD connection type for this Mac."), v.Reason, v);
                if (v.Data["OfferedSecurityTypes"] is string st)
                    return new VncException(global::TerminalManager.Localization.LocalizationService.T("This connection cannot use any security type the VNC server offers: {0}.", st), v.Reason, v);
            }
            return ex;
        }

        private static string AppleDhGroupRefused =>
            global::TerminalManager.Localization.LocalizationService.T("The VNC server sent unacceptable encryption parameters (Apple Diffie-Hellman). The connection was refused.");

        /// <summary>
        /// Supplies the classic VNC password, unless sending it the way the server asked would
        /// expose it in the clear (see VncSecurity for the decision). Refusing throws.
        /// </summary>
        private char[] SupplyPassword(string host, int port, bool tlsEstablished,
            TaskCompletionSource<bool> promptOpened, Func<bool> dialOver)
        {
            // With nobody at the screen, the dispatcher is treated as missing.
            // DecidePasswordExposure can then only send silently or refuse; it can never ask.
            var dispatcher = NobodyAtTheScreen ? null : System.Windows.Application.Current?.Dispatcher;
            var hasPassword = _password.Length > 0;
            var exposure = VncSecurity.DecidePasswordExposure(
                tlsEstablished, hasPassword, SettingsService.Load().VncPlaintextWarningSuppressed,
                dispatcher != null);
            AppLog.Write("vnc", $"server asked for classic VNC authentication (tls={tlsEstablished}, savedPassword={hasPassword}) -> {exposure}");
            if (exposure == VncPasswordExposure.Send)
            {
                return hasPassword ? _password.ToCharArray() : Array.Empty<char>();
            }
            if (exposure == VncPasswordExposure.Refuse)
            {
                AppLog.Write("vnc", "no dispatcher to show the unencrypted-password warning — refusing");
                throw new VncException(PasswordRefused, VncFailureReason.AuthenticationFailed, null);
            }
            // This refuses here before promptOpened is set, so a refused prompt never extends the
            // connect deadline.
            if (AutoReconnectGate.RefusePrompt())
                throw new VncException(PasswordRefused, VncFailureReason.AuthenticationFailed, null);
            // Signal before blocking on the Dispatcher. The deadline then waits for the user's
            // answer instead of timing out while the dialog is open.
            promptOpened.TrySetResult(true);
            if (!dispatcher.Invoke(() =>
            {
                // Two reasons not to ask by the time the Dispatcher gets here: the dial is over,
                // or the answer came too late (the AnsweredTooLate re-check).
                if (DialQuestion.NobodyToAsk(null, dialOver))
                    return false;
                var owner = AppDialog.ActiveOwner();
                var dlg = new PlaintextVncWarningDialog(host, port) { Owner = owner };
                if (owner is null)
                    dlg.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                // The answer is checked again after the dialog closes. A Yes given after the dial
                // was abandoned must not send the password.
                bool go = dlg.ShowDialog() == true && !DialQuestion.AnsweredTooLate(null, dialOver);
                // The warning is suppressed only together with an accepted answer. Ticking the box
                // and then cancelling changes no setting.
                if (go && dlg.SuppressFutureWarnings)
                    SettingsWrite.TryUpdate(s => s.VncPlaintextWarningSuppressed = true);
                return go;
            }))
            {
                throw new VncException(PasswordRefused, VncFailureReason.AuthenticationFailed, null);
            }
            // An empty char array is sent when no password is stored, so the library always
            // receives a non-null answer.
            return _password.Length > 0 ? _password.ToCharArray() : Array.Empty<char>();
        }

        private static string PasswordRefused =>
            global::TerminalManager.Localization.LocalizationService.T("Connection cancelled — the VNC password would be sent using classic VNC authentication, which is not encrypted.");

        public (int W, int H) FrameSize { get { lock (_lock) return (_w, _h); } }

        private void OnFramebufferChanged(object? sender, FramebufferChangedEventArgs e)
        {
            // Runs on the VNC receive thread. Tracks the remote size (it changes on the first
            // FramebufferUpdate, and on server resolution changes) and the changed area.
            try
            {
                var fb = _client?.Framebuffer;
                if (fb is null) return;
                int w = fb.Width, h = fb.Height;
                // Cumulative bounding box of THIS message's rectangles (reset per call).
                int dmx0 = int.MaxValue, dmy0 = int.MaxValue, dmx1 = 0, dmy1 = 0;
                for (int i = 0; i < e.RectangleCount; i++)
                {
                    var r = e.GetRectangle(i);
                    if (r.Width <= 0 || r.Height <= 0) continue;
                    if (r.X < dmx0) dmx0 = r.X;
                    if (r.Y < dmy0) dmy0 = r.Y;
                    if (r.X + r.Width > dmx1) dmx1 = r.X + r.Width;
                    if (r.Y + r.Height > dmy1) dmy1 = r.Y + r.Height;
                }
                bool sizeChanged;
                lock (_lock)
                {
                    // The size is read and stored under the same lock that FrameSize uses, so
                    // readers never see a width from one frame paired with a height from another.
                    sizeChanged = _w != w || _h != h;
                    _w = w; _h = h;
                    // An empty or degenerate message leaves dmx1 <= dmx0, so it never creates or
                    // grows the dirty rect. Only real areas are merged into the rect that
                    // TakeDirty returns.
                    if (dmx1 > dmx0 && dmy1 > dmy0)
                    {
                        // The first area since the last TakeDirty starts the rect, and later ones
                        // only widen it. Example: updates (0,0)-(10,10) and then (50,50)-(60,60)
                        // give one rect (0,0)-(60,60).
                        if (!_hasDirty) { _dx0 = dmx0; _dy0 = dmy0; _dx1 = dmx1; _dy1 = dmy1; _hasDirty = true; }
                        else {
                            if (dmx0 < _dx0) _dx0 = dmx0;
                            if (dmy0 < _dy0) _dy0 = dmy0;
                            if (dmx1 > _dx1) _dx1 = dmx1;
                            if (dmy1 > _dy1) _dy1 = dmy1;
                        }
                    }
                }
                // This counter is changed only on the receive thread. It feeds the log throttle:
                // the first five frames and every 120th frame are logged, and size changes always
                // are.
                _frameCount++;
                if (sizeChanged)
                    AppLog.Write("vnc", $"framebuffer size -> {w}x{h} (frame #{_frameCount})");
                else if (_frameCount <= 5 || _frameCount % 120 == 0)
                    AppLog.Write("vnc", $"frame #{_frameCount} ({w}x{h})");
                if (sizeChanged)
                {
                    try { SizeChanged?.Invoke(w, h); }
                    catch (Exception ex) { AppLog.Write("vnc", "SizeChanged handler error: " + ex.Message); }
                }
                try { FrameArrived?.Invoke(); } catch (Exception ex) { AppLog.Write("vnc", "FrameArrived handler error: " + ex.Message); }
            }
            catch { /* ignore */ }
        }

        /// <summary>Copy the current framebuffer into the destination byte[] (must be W×H×4). Returns false
        /// if not connected / size unknown.</summary>
        public bool CopyFrame(byte[] dest, out int w, out int h)
        {
            w = h = 0;
            var fb = _client?.Framebuffer;
            if (fb is null) return false;
            // Holding the framebuffer's own lock keeps the width, the height and the pixels from
            // one frame while the receive thread writes the next one.
            lock (fb.SyncRoot)
            {
                w = fb.Width; h = fb.Height;
                var pix = fb.GetBuffer();
                // Copy at most the smaller of the two buffers. A dest sized for an older frame
                // gets a truncated copy instead of an exception, and the returned w and h show the
                // mismatch.
                Array.Copy(pix, dest, Math.Min(dest.Length, pix.Length));
            }
            return true;
        }

        /// <summary>Copy the framebuffer directly INTO unmanaged memory (e.g. a WriteableBitmap's BackBuffer),
        /// so a paint never stages a copy of the whole frame. Returns false
        /// if not connected / no frame yet. The size is returned in w/h.</summary>
        public bool CopyFrameTo(IntPtr dest, int destLen, out int w, out int h)
        {
            w = h = 0;
            var fb = _client?.Framebuffer;
            if (fb is null || dest == IntPtr.Zero) return false;
            lock (fb.SyncRoot)
            {
                w = fb.Width; h = fb.Height;
                var pix = fb.GetBuffer();
                System.Runtime.InteropServices.Marshal.Copy(pix, 0, dest, Math.Min(destLen, pix.Length));
            }
            return true;
        }

        /// <summary>Returns and clears the area that changed (bounding rect of all updates since the last call).</summary>
        public bool TakeDirty(out int x, out int y, out int w, out int h)
        {
            lock (_lock)
            {
                // This reads and clears as one step under the lock. An update that arrives between
                // two calls always ends up in exactly one of the returned rects.
                if (!_hasDirty) { x = y = w = h = 0; return false; }
                x = _dx0; y = _dy0; w = _dx1 - _dx0; h = _dy1 - _dy0;
                _hasDirty = false;
                return true;
            }
        }

        /// <summary>Copy a sub-rectangle (rx,ry,rw,rh) of the framebuffer into unmanaged memory at the given
        /// destination stride (bytes per row). Clamps to the framebuffer bounds. Holds the SyncRoot lock for
        /// the copy (brief).</summary>
        public bool CopyRegionTo(IntPtr dest, int destStride, int destLen, int rx, int ry, int rw, int rh, out int fbW, out int fbH)
        {
            fbW = fbH = 0;
            var fb = _client?.Framebuffer;
            if (fb is null || dest == IntPtr.Zero) return false;
            lock (fb.SyncRoot)
            {
                fbW = fb.Width; fbH = fb.Height;
                int srcStride = fbW * 4;
                var pix = fb.GetBuffer();
                // Clamp the origin first so the width and height checks below measure from inside
                // the framebuffer. A negative origin would otherwise index before row 0.
                if (rx < 0) rx = 0; if (ry < 0) ry = 0;
                if (rx + rw > fbW) rw = fbW - rx;
                if (ry + rh > fbH) rh = fbH - ry;
                // An update that lies wholly outside the framebuffer after clamping copies
                // nothing, yet still reports success with the size filled in. Example: rx=1900
                // with fbW=1920 and rw=100 gives rw=20, while rx=2000 gives rw=-80 and returns
                // here.
                if (rw <= 0 || rh <= 0) return true;
                int rowBytes = rw * 4;
                for (int row = 0; row < rh; row++)
                {
                    int srcOff = (ry + row) * srcStride + rx * 4;
                    // The destination offset uses the same x and y as the source, so dest must be
                    // laid out as a whole frame at destStride, not as a buffer the size of the
                    // region. It is computed in long so that a large y times the stride cannot
                    // wrap before the bounds checks.
                    long dstOff = (long)(ry + row) * destStride + rx * 4L;
                    // Every row is bounds-checked against both buffers before copying. The first
                    // row that would overrun stops the copy, so a buffer sized for an older,
                    // smaller frame is filled only partly and never written past its end.
                    if (srcOff < 0) break;
                    if (srcOff + rowBytes > pix.Length) break;
                    if (dstOff < 0) break;
                    if (dstOff + rowBytes > destLen) break;
                    System.Runtime.InteropServices.Marshal.Copy(pix, srcOff, IntPtr.Add(dest, (int)dstOff), rowBytes);
                }
            }
            return true;
        }

        private void RaiseClosed(string reason)
        {
            AppLog.Write("vnc", $"closed: {reason} (after {_frameCount} frames)");
            try { Closed?.Invoke(reason); }
            catch (Exception ex) { AppLog.Write("vnc", "Closed handler error: " + ex.Message); }
        }

        // ----- Input (UI thread → sent by the library) -----
        public void SendPointer(int x, int y, int buttonMask)
        {
            // The view-only check comes first, so no input ever reaches the server while the
            // session is only watching, even if it is connected.
            if (ViewOnly) return; // a viewer observes and does not control
            var c = _client;
            if (c == null || !c.IsConnected) return;
            try { c.SendPointerEvent(x, y, buttonMask); }
            catch (Exception ex) { AppLog.Write("vnc", "SendPointer error: " + ex.Message); }
        }

        public void SendKey(int keysym, bool down)
        {
            if (ViewOnly) return; // a viewer observes and does not control
            var c = _client;
            if (c == null || !c.IsConnected) return;
            try { c.SendKeyEvent((KeySym)keysym, down); }
            catch (Exception ex) { AppLog.Write("vnc", "SendKey error: " + ex.Message); }
        }

        public void SendClipboard(string text)
        {
            if (ViewOnly) return;
            var c = _client;
            if (c == null || !c.IsConnected || text == null) return;
            try { c.SendLocalClipboardChange(text); }
            catch (Exception ex) { AppLog.Write("vnc", "SendClipboard error: " + ex.Message); }
        }

        /// <summary>Asks the remote server to resize its desktop (TigerVNC supports this; others ignore it).
        /// Errors are logged; no crash.</summary>
        public void RequestDesktopSize(int width, int height)
        {
            var c = _client;
            if (c == null || !c.IsConnected) return;
            AppLog.Write("vnc", $"RequestDesktopSize {width}x{height} (connected={c.IsConnected})");
            try { c.RequestDesktopSize(width, height); }
            catch (Exception ex) { AppLog.Write("vnc", "RequestDesktopSize error: " + ex.Message); }
        }

        public void Dispose()
        {
            // The field is cleared before the client is closed. DialOver turns true, and the input
            // and copy methods see no client while the Close is still running.
            var c = _client; _client = null;
            if (c != null)
            {
                // The handler is detached before Close, so a frame that arrives late cannot run
                // OnFramebufferChanged on a session that is being torn down.
                try { c.FramebufferChanged -= OnFramebufferChanged; } catch { }
                try { c.Close(); } catch { }
                try { c.Dispose(); } catch { }
            }
        }
    }
}
