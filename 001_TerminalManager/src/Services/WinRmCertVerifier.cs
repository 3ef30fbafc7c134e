using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TerminalManager.Localization;
using TerminalManager.Services.BraromexLink;
using TerminalManager.Services.WinRm;
using TerminalManager.Views;

namespace TerminalManager.Services
{
    /// <summary>
    /// First-use trust for WinRM's TLS channel: the certificate a host offers is checked against
    /// the one approved before, and a host seen for the first time is shown to the user.
    ///
    /// Stored in the same place the rest of the app keeps its pins, under a key that cannot be
    /// mistaken for an SSH or BraromexLink one.
    /// </summary>
    public static class WinRmCertVerifier
    {
        /// <summary>
        /// When set, this replaces the host-key dialog, and the DialQuestion.NobodyToAsk check is
        /// skipped as well.
        /// </summary>
        internal static Func<HostKeyPromptInfo, HostKeyDecision> PromptSeam;

        /// <summary>
        /// When set, this replaces the plain-HTTP question; in strict mode it also suppresses the
        /// warning box.
        /// </summary>
        internal static Func<string, int, bool> PlainHttpSeam;

        public static string StoreKey(string host)
            => "winrm://" + WinRmProtocol.CanonicalHost(host);

        /// <summary>Same trust, keyed apart — a server that is certified over TLS and plain
        /// HTTP are not the same promise, and a pin made for one must not vouch for the other.</summary>
        public static string PlainHttpStoreKey(string host)
            => "winrm-http://" + WinRmProtocol.CanonicalHost(host);

        /// <summary>Where the verdict on a host that offered no certificate is remembered.</summary>
        public static string NoCertStoreKey(string host)
            => "winrm-nocert://" + WinRmProtocol.CanonicalHost(host);

        /// <summary>First-use for plain HTTP: the traffic is encrypted, but encryption without
        /// server authentication still means nobody has vouched for WHO reads it, and the
        /// certificate settings cannot protect TLS that is not there.</summary>
        public static bool ConfirmPlainHttp(string host, int port, Window owner, Func<bool> dialOver = null)
        {
            // Port 5985 is the default for plain HTTP. VerifyAsync defaults to 5986, the HTTPS
            // port the strict-mode message points to.
            if (port <= 0) port = 5985;

            string mode = SettingsService.Load().EffectiveWinRmCertPolicy.Trim().ToLowerInvariant();
            // Off means the user has chosen to accept anything, and plain HTTP was already
            // accepted. Asking for it here would contradict a choice they made on purpose.
            if (mode == "off") return true;

            string key = PlainHttpStoreKey(host);
            // The lookup also migrates an entry stored under the host name as typed; key is only
            // used when storing a new trust.
            if (ReadEntry("winrm-http://", host, port) != null) return true;

            // A dial that has already been abandoned would pop a server-identity prompt for a
            // session no one asked for. Refuse before asking.
            if (AutoReconnectGate.RefusePrompt()) return false;

            if (mode == "strict")
            {
                // With the seam set, strict refuses silently; the warning is only shown when there
                // is a window to show it in.
                if (PlainHttpSeam == null)
                    owner.Dispatcher.Invoke(() =>
                    {
                        if (DialQuestion.NobodyToAsk(owner, dialOver))
                            return;
                        AppDialog.Show(
                            LocalizationService.T("Certificate verification is set to Strict, and WinRM over plain HTTP has no certificate to check. Use HTTPS (5986), or change the WinRM policy in Settings."),
                            LocalizationService.T("Unverified WinRM server"),
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    });

                return false;
            }

            // The prompt shows the resolved identity host, but the trust is stored under the name
            // as given.
            string shown = LinkEndpointResolver.HostOfIdentity(host) ?? host;
            bool trusted = PlainHttpSeam != null
                ? PlainHttpSeam(shown, port)
                : owner.Dispatcher.Invoke(() =>
                {
                    if (DialQuestion.NobodyToAsk(owner, dialOver))
                        return false;
                    return AppDialog.Show(
                        LocalizationService.T("This is the first connection to {0} over WinRM.\n\nThe session is encrypted — the message body is sealed with the session key, so it cannot be read or altered in transit. But plain HTTP carries no certificate, so there is nothing to confirm WHICH server answered. On a network you do not control, prefer HTTPS: the login handshake itself can be captured and replayed elsewhere by whoever sits between.\n\nTrust this server and remember it?", $"{shown}:{port}"),
                        LocalizationService.T("Unverified WinRM server"),
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
                });

            // Checked after the prompt as well as before it, because the dial can be abandoned
            // while the dialog is open; a late "yes" is then neither stored nor acted on.
            if (DialQuestion.AnsweredTooLate(owner, dialOver))
                return false;

            // Remembered under the plain-HTTP key, so it never vouches for a TLS connection.
            if (trusted) KnownHostsService.Trust(key, port, "plain-http");

            return trusted;
        }

        /// <summary>The intermediate answer a check gives when the probe produced no
        /// certificate. What happens next belongs to the policy.</summary>
        public enum UnverifiedServerAction { PinToStoredFingerprint, Refuse, Ask, AcceptAnything }

        /// <summary>
        /// The policy string is expected already trimmed and lower-cased; any value other than
        /// "off" or "strict" is treated as the default.
        /// </summary>
        internal static UnverifiedServerAction DecideWhenProbeProducedNothing(string storedPin, string policy)
        {
            // Off is the one policy that accepts anything.
            if (policy == "off") return UnverifiedServerAction.AcceptAnything;

            // A host that has never been trusted has to be asked, unless the policy is strict:
            // there is no certificate to inspect, so the user is the only judge.
            if (string.IsNullOrEmpty(storedPin))
                return policy == "strict" ? UnverifiedServerAction.Refuse : UnverifiedServerAction.Ask;

            // A host trusted before keeps what was stored for it.
            return UnverifiedServerAction.PinToStoredFingerprint;
        }

        /// <summary>Result of a certificate check: whether the connection may go on, the
        /// fingerprint that was approved, whether the host could be reached at all (separate
        /// from whether the certificate matched), and what the probe said when it failed.</summary>
        public readonly record struct WinRmCertResult(bool Allowed, string ApprovedFingerprint,
            bool Unreachable = false, string ProbeError = null)
        {
            public static implicit operator bool(WinRmCertResult r) => r.Allowed;
        }

        /// <summary>Checks the certificate the host is actually offering against what was approved
        /// before. The first time a host is seen, its fingerprint is shown on a confirmation
        /// prompt, and trusting it is remembered; after that a different certificate is shown
        /// next to the one approved before.</summary>
        /// <param name="host">The endpoint identity the user connects to — pinning is stored
        /// under it.</param>
        /// <param name="ignoreCertErrors">The per-target override for certificate errors. When it
        /// is set, a remembered verdict on a host without a certificate is not relied on and the
        /// user is asked again.</param>
        /// <param name="dialHost">The name to reach the host at, when it differs from the name
        /// the certificate is checked for.</param>
        /// <param name="dialPort">The port to reach, when it differs from <paramref name="port"/>.</param>
        public static async Task<WinRmCertResult> VerifyAsync(string host, int port, Window owner,
            bool ignoreCertErrors = false, string dialHost = null, int? dialPort = null,
            Func<string> whyNoCertificate = null, Func<bool> dialOver = null)
        {
            if (port <= 0) port = 5986;

            var settings = SettingsService.Load();
            string policy = settings.EffectiveWinRmCertPolicy.Trim().ToLowerInvariant();

            string fingerprint = null;
            string probeError = null;
            bool unreachable = false;
            try
            {
                // The probe dials dialHost and dialPort when given, but TLS and the stored pins
                // always use host, so a relayed route is still checked against the name the user
                // typed.
                fingerprint = await GetTlsFingerprintAsync(dialHost ?? host, dialPort ?? port, host)
                    .ConfigureAwait(false);
            }
            catch (ProbeUnreachableException p)
            {
                // Kept apart and said plainly: a host that will not answer is not a host whose
                // fingerprint changed.
                AppLog.Write("winrm", $"cert probe {host}:{port}: unreachable ({p.InnerException?.Message})");
                // Only the unreachable path gets the friendly wording; any other probe failure
                // keeps the raw exception message.
                probeError = DescribeConnectFailure(p.InnerException);
                unreachable = true;
            }
            catch (Exception ex)
            {
                AppLog.Write("winrm", $"cert probe {host}:{port} failed: {ex.Message}");
                probeError = ex.Message;
            }

            // When another route can say why there is no certificate, that answer is reported
            // instead of asking about the host.
            if (fingerprint == null)
            {
                // A non-null answer from the other route ends the check as refused and unreachable
                // before the stored pin or the policy is consulted, so even off does not let it
                // through.
                string routed = whyNoCertificate?.Invoke();
                if (routed != null)
                {
                    AppLog.Write("winrm", $"cert probe {host}:{port} through BURSUlink: {BraromexLinkText.Clean(routed)}");
                    // Unreachable is set to true here even when the probe itself connected,
                    // because the routed answer is what explains the missing certificate.
                    return new WinRmCertResult(false, null, true, routed);
                }
            }

            if (fingerprint == null)
            {
                // No certificate either way: nothing to pin, and nothing to compare against.
                // Whether to dial on or to refuse belongs to the policy.
                string storedPin = ReadEntry("winrm://", host, port);
                // Off accepts, strict refuses a host with no stored pin, and a host with a pin is
                // let through on that pin; only Ask continues past the switch.
                switch (DecideWhenProbeProducedNothing(storedPin, policy))
                {
                    case UnverifiedServerAction.PinToStoredFingerprint:
                        // The stored pin goes back as the approved fingerprint, so Pin will still
                        // demand that exact certificate on the real connection even though the
                        // probe saw none.
                        return new WinRmCertResult(true, storedPin, unreachable, probeError);
                    case UnverifiedServerAction.Refuse:
                        return new WinRmCertResult(false, null, unreachable, probeError);
                    case UnverifiedServerAction.AcceptAnything:
                        return new WinRmCertResult(true, null, unreachable, probeError);
                    // Ask — falls through to the dialog below.
                }

                // A remembered "trust without a certificate" verdict that is still current
                // answers without asking again, unless the target ignores certificate errors.
                if (!ignoreCertErrors && NoCertMarkerIsCurrent(ReadEntry("winrm-nocert://", host, port), DateTimeOffset.UtcNow))
                    return new WinRmCertResult(true, null, unreachable, probeError);

                var noCertInfo = new HostKeyPromptInfo(
                    host, port, "",
                    LocalizationService.T("WinRM certificate unavailable"),
                    0, null);

                // The reason the probe came back empty-handed, when it said one.
                string reason = probeError ?? LocalizationService.T("no certificate offered");

                var noCertDecision = PromptSeam != null
                    ? PromptSeam(noCertInfo)
                    : owner.Dispatcher.Invoke(() =>
                    {
                        if (DialQuestion.NobodyToAsk(owner, dialOver)) return HostKeyDecision.Reject;
                        var dlg = new HostKeyPromptDialog(noCertInfo, true, false, false, reason, null)
                        { Owner = owner };
                        dlg.ShowDialog();
                        return dlg.Decision;
                    });

                // A dial abandoned while the dialog was open counts as a rejection, even if the
                // user trusted the host, so nothing is stored for a session nobody wants.
                if (DialQuestion.AnsweredTooLate(owner, dialOver))
                    noCertDecision = HostKeyDecision.Reject;

                // "Trust and remember" on a host that has nothing to pin would remember nothing
                // at all. Remember the verdict itself, with the time it was given.
                if (noCertDecision == HostKeyDecision.TrustAndRemember)
                    KnownHostsService.Trust(NoCertStoreKey(host), port, NoCertMarkerValue(DateTimeOffset.UtcNow));

                // Any answer other than Reject allows the connection, including a trust that is
                // not remembered.
                return new WinRmCertResult(noCertDecision != HostKeyDecision.Reject, null, unreachable, probeError);
            }

            string storeKey = StoreKey(host);

            // ReadEntry also falls back to the raw key and moves a match, so a host that was
            // confirmed before is not asked about a second time.
            string pinnedFp = ReadEntry("winrm://", host, port) ?? KnownHostsService.GetFingerprint(storeKey, port, fingerprint);

            // Fingerprints are compared ordinally because Base64 is case-sensitive.
            if (pinnedFp != null && string.Equals(pinnedFp, fingerprint, StringComparison.Ordinal))
                return new WinRmCertResult(true, fingerprint);

            // An off policy accepts anything; strict refuses anything that has not been
            // approved; the default shows the fingerprint before any data is sent.
            if (policy == "off") return new WinRmCertResult(true, null);
            // Strict refuses both a first-seen host and a changed certificate without asking.
            if (policy == "strict") return new WinRmCertResult(false, null);

            // Passing pinnedFp lets the dialog show the old fingerprint next to the new one when
            // the certificate has changed; it is null on first contact.
            var info = new HostKeyPromptInfo(
                host,
                port,
                fingerprint,
                LocalizationService.T("WinRM certificate"),
                0,
                pinnedFp);

            var decision = PromptSeam != null
                ? PromptSeam(info)
                : owner.Dispatcher.Invoke(() =>
                {
                    if (DialQuestion.NobodyToAsk(owner, dialOver)) return HostKeyDecision.Reject;
                    var dlg = new HostKeyPromptDialog(info, true, false, false, null, null) { Owner = owner };
                    dlg.ShowDialog();
                    return dlg.Decision;
                });

            if (DialQuestion.AnsweredTooLate(owner, dialOver))
                decision = HostKeyDecision.Reject;

            if (decision == HostKeyDecision.TrustAndRemember)
                KnownHostsService.Trust(storeKey, port, fingerprint);

            // The offered fingerprint is approved only when the user did not reject it, and that
            // value is what Pin enforces on the real connection.
            return new WinRmCertResult(decision != HostKeyDecision.Reject, decision != HostKeyDecision.Reject ? fingerprint : null);
        }

        /// <summary>A validation callback that checks the certificate against the fingerprint
        /// approved for this attempt rather than against the chain. When nothing is approved,
        /// the ordinary chain check decides — except when certificate errors are ignored for
        /// the target, in which case any certificate is accepted.</summary>
        public static RemoteCertificateValidationCallback Pin(string approvedFingerprint, bool ignoreCertErrors)
        {
            // Only with no approved fingerprint does ignoring errors accept anything; a pin
            // approved earlier still has to match even when errors are ignored.
            if (ignoreCertErrors && approvedFingerprint == null)
                return (_, _, _, _) => true;

            return (_, cert, _, errors) =>
            {
                if (approvedFingerprint == null)
                    return errors == SslPolicyErrors.None;

                var raw = (cert as X509Certificate2)?.RawData ?? cert?.GetRawCertData();
                if (raw == null) return false;
                return string.Equals(
                    Convert.ToBase64String(SHA256.HashData(raw)).TrimEnd('='),
                    approvedFingerprint, StringComparison.Ordinal);
            };
        }

        /// <summary>How long a remembered no-certificate verdict vouches for a host.</summary>
        internal const int NoCertMarkerDays = 30;

        /// <summary>Whether a stored no-certificate marker still vouches for the host. The marker
        /// is a timestamp after a final "@", and a value that cannot be read as one counts as
        /// expired — an unreadable answer must not be what waves a connection through.</summary>
        internal static bool NoCertMarkerIsCurrent(string stored, DateTimeOffset now)
        {
            if (string.IsNullOrEmpty(stored)) return false;

            int at = stored.LastIndexOf('@');
            // Uses the last '@', so a prefix containing '@' still parses; a missing or non-numeric
            // tail means the marker is not current.
            if (at < 0 || !long.TryParse(stored[(at + 1)..], out long then)) return false;

            var age = now - DateTimeOffset.FromUnixTimeSeconds(then);
            // A timestamp in the future gives a negative age and is refused, so a skewed clock
            // cannot stretch the marker. A 29-day-old marker is current, and one exactly 30 days
            // old has expired.
            return age >= TimeSpan.Zero && age < TimeSpan.FromDays(NoCertMarkerDays);
        }

        internal static string NoCertMarkerValue(DateTimeOffset now)
            => "no-certificate@" + now.ToUnixTimeSeconds();

        /// <remarks>
        /// Knows the entry under its raw key as well, and moves it.
        ///
        /// Keys are built around the canonical form of the host name; a pin stored under the
        /// prefix plus the name as typed would otherwise go unread. Reads fall back to that key
        /// and move a match, so a trust is not paid for twice.
        /// </remarks>
        private static string? ReadEntry(string prefix, string host, int port)
        {
            string key = prefix + WinRmProtocol.CanonicalHost(host);

            string? fingerprint = KnownHostsService.GetFingerprint(key, port);
            if (fingerprint != null) return fingerprint;

            // A name that was already canonical has no other key to look under.
            string raw = prefix + host;
            // Trim plus ignoring case mirrors what CanonicalHost is relied on to do here; if the
            // raw key already equals the canonical key, there is nothing to migrate.
            if (string.Equals(raw.Trim(), key, StringComparison.OrdinalIgnoreCase)) return null;

            string? moved = KnownHostsService.GetFingerprint(raw, port);
            if (moved == null) return null;

            // The entry is written under the canonical key before the raw one is forgotten, so a
            // failure between the two leaves a duplicate rather than losing the trust.
            KnownHostsService.Trust(key, port, moved);
            KnownHostsService.Forget(raw, port);
            AppLog.Write("winrm", $"known-hosts entry migrated to its canonical key for {host}:{port}");
            return moved;
        }

        /// <summary>A connect failure as the user should read it, rather than as the CLR names
        /// it — and without the port, which is noise when the one that failed is the one they
        /// typed.</summary>
        private static string DescribeConnectFailure(Exception? inner)
        {
            // A cancelled connect means the connect timeout ran out, so it is worded the same as a
            // socket TimedOut.
            if (inner is OperationCanceledException)
                return LocalizationService.N(
                    "The host did not answer within {0} second.|The host did not answer within {0} seconds.",
                    ConnectTimeoutSeconds);

            // A SocketException arrives directly as the inner exception, or nothing matches and
            // the message falls through to the generic text below.
            switch ((inner as SocketException)?.SocketErrorCode)
            {
                case SocketError.ConnectionRefused:
                    return LocalizationService.T("The connection was refused — nothing is listening on that port.");
                case SocketError.HostNotFound:
                    return LocalizationService.T("The host name could not be resolved.");
                case SocketError.HostUnreachable:
                case SocketError.NetworkUnreachable:
                    return LocalizationService.T("There is no route to that host.");
                case SocketError.TimedOut:
                    return LocalizationService.N(
                        "The host did not answer within {0} second.|The host did not answer within {0} seconds.",
                        ConnectTimeoutSeconds);
            }

            return inner != null
                ? inner.Message
                : LocalizationService.T("The host did not answer.");
        }

        /// <summary>How long to wait for a host to answer at all, from the one timeout setting the
        /// app already has — the RDP port probe uses it for the same thing, and a second number
        /// for it would only be one that disagreed with the first.</summary>
        private static int ConnectTimeoutSeconds
            => SettingsService.Load().RdpProbeTimeoutSeconds;

        /// <summary>Connects to the host just to read the certificate it offers. The handshake is
        /// asked not to resume any session negotiated before this one, so the certificate is
        /// always offered in full — resumed connections can return without presenting one at
        /// all, which would make the fingerprint read as missing for a host that has one.</summary>
        private static async Task<string?> GetTlsFingerprintAsync(string connectHost, int port, string targetHost)
        {
            using var tcp = new TcpClient();

            // Bounded: ConnectAsync has no timeout of its own, so a host that does not exist or
            // does not answer would hang here until the operating system gave up.
            try
            {
                // The connect timeout is read from settings on every call; a value of zero or less
                // would cancel the connect at once and every host would report as unreachable.
                using var cts = new System.Threading.CancellationTokenSource(
                    TimeSpan.FromSeconds(ConnectTimeoutSeconds));
                await tcp.ConnectAsync(connectHost, port, cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Kept apart from "no certificate offered", so the verifier says what actually
                // stopped it rather than misreporting a network condition as a protocol one.
                throw new ProbeUnreachableException(ex);
            }

            // Stays null when the handshake fails before any certificate is seen, and a null
            // return is what VerifyAsync treats as "no certificate".
            string? fp = null;
            using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false,
                (_, cert, _, _) =>
                {
                    // The fingerprint is SHA-256 over the DER bytes, Base64 with the '=' padding
                    // trimmed; Pin computes it the same way, so the two must change together or no
                    // stored pin will ever match.
                    var raw = (cert as X509Certificate2)?.RawData ?? cert?.GetRawCertData();
                    if (raw == null) return false;
                    fp = Convert.ToBase64String(SHA256.HashData(raw)).TrimEnd('=');
                    // Returning false fails the handshake on purpose: this probe only reads the
                    // certificate and never uses the stream, so the catch below swallows the
                    // failure and fp is what gets returned.
                    return false;
                });

            try
            {
                // The handshake has its own fixed 15-second bound, separate from the connect
                // timeout, so a server that accepts TCP but never answers TLS cannot hang the
                // check.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = targetHost,
                    AllowTlsResume = false
                }, cts.Token).ConfigureAwait(false);
            }
            catch
            {
                // Still handed back: rejecting the chain fails the handshake, but the callback has
                // already seen the certificate the host offered, which is all this probe wants.
            }

            return fp;
        }

        /// <summary>A host that could not be reached to be asked, kept apart from a host that
        /// answered without a certificate.</summary>
        private sealed class ProbeUnreachableException : IOException
        {
            public ProbeUnreachableException(Exception inner) : base("The probe could not reach the host.", inner) { }
        }
    }
}
