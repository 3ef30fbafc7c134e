using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Threading;
using TerminalManager.Localization;
using TerminalManager.Views;

namespace TerminalManager.Services;

/// <summary>
/// Validation of the server certificate in a VeNCrypt "TLS with X.509" session. We answer with
/// the same SSH-style host-key decision the terminal gives on a first connection: accept once,
/// add to <c>known_hosts</c>, or stop; the stored policy 'strict'/'off' and an already-registered
/// fingerprint are honoured too.
/// </summary>
public static class VncCertVerifier
{
    // Where the question is answered instead of put on screen — a seam for the test run
    // (the test host has no interactive desktop); null everywhere else.
    internal static System.Func<HostKeyPromptInfo, HostKeyDecision>? PromptSeam;

    /// <summary>The host part of the store key — VNC connects by name too (IP or FQDN).</summary>
    public static string VncStoreKey(string host) => "vnc://" + host;

    /// <summary>
    /// Mutable record side-channel for <see cref="MakeValidationCallback"/>: <see cref="SecretsAllowed"/>
    /// becomes true only if the cert matched a trusted fingerprint or was trusted and remembered.
    /// </summary>
    public sealed class VncCertOutcome
    {
        // _secretsAllowed is written on TLS-handshake threads and read by the UI thread.
        private volatile bool _secretsAllowed;
        public bool SecretsAllowed => _secretsAllowed;
        internal void Record(bool secretsAllowed) => _secretsAllowed = secretsAllowed;
    }

    /// <summary>
    /// The callback to hand to <c>SslStream.AuthenticateAsClient</c>. host and port are saved and
    /// looked up in known_hosts exactly like the SSH ones; the fingerprint is the base64 SHA-256 of
    /// the raw certificate. The exchange runs on the VNC background thread, so a dialog that has to be
    /// asked is shown with a marshalled Invoke. <paramref name="dialOver"/> is the connect attempt's
    /// own "did you abandon this?" — an answer arriving after that counts as a rejection.
    /// </summary>
    public static RemoteCertificateValidationCallback MakeValidationCallback(
        string host, int port, Window? owner, VncCertVerifier.VncCertOutcome outcome, Func<bool>? dialOver = null)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        return (_, cert, _, _) =>
        {
            // Default to the unencrypted state; flips to true only when we actually accept.
            outcome.Record(false);
            if (cert is null)
            {
                AppLog.Write("vnc", "TLS: server presented no certificate");
                return false;
            }

            // Prefers the X509Certificate2 bytes and falls back to GetRawCertData for a plain
            // X509Certificate. Both give the DER encoding that is hashed.
            byte[] raw = (cert as X509Certificate2)?.RawData ?? cert.GetRawCertData();
            // Padding is trimmed to match the stored SSH-style fingerprints. A 32-byte hash gives
            // 44 base64 chars, 43 after the trailing '=' goes.
            string fingerprint = Convert.ToBase64String(SHA256.HashData(raw)).TrimEnd('=');
            // Settings are read on every handshake, so a policy change applies from the next
            // connection. Case and spaces do not matter.
            string policy = SettingsService.Load().EffectiveVncCertPolicy.Trim().ToLowerInvariant();
            string storeKey = VncStoreKey(host);

            // Same lookup as the SSH host key: match → silent accept; otherwise a prompt that
            // is told about any differing known fingerprint.
            string? known = KnownHostsService.GetFingerprint(storeKey, port, fingerprint);
            // Ordinal comparison, because base64 is case-sensitive.
            if (known != null && string.Equals(known, fingerprint, StringComparison.Ordinal))
            {
                AppLog.Write("vnc", "TLS: certificate matches a trusted fingerprint");
                outcome.Record(true);
                return true;
            }

            // Policy 'off' is the explicit exception the operator opted into; 'strict' rejects an
            // unknown certificate without prompting, exactly like its SSH counterpart.
            if (policy == "off")
            {
                AppLog.Write("vnc", "TLS: host-key policy 'off' — accepting certificate without prompt");
                return true;
            }
            if (policy == "strict")
            {
                AppLog.Write("vnc", "TLS: host-key policy 'strict' — rejecting unknown certificate");
                return false;
            }

            string kind = DescribeCert(cert as X509Certificate2);
            var info = new HostKeyPromptInfo(host, port, fingerprint,
                LocalizationService.T("VNC certificate"), 0, known);

            // Prompt on the UI thread: SslStream validation runs synchronously on this background
            // connect thread. Fall back to the application's dispatcher when there is no owner.
            Application? app = Application.Current;
            Dispatcher? dispatcher = owner?.Dispatcher ?? app?.Dispatcher;

            HostKeyDecision decision;
            // The seam is copied to a local once, so a concurrent reset cannot null it between the
            // check and the call.
            var seam = PromptSeam;        // the test run's answer, placed where
            if (seam != null)             // the dialog would appear
                decision = seam(info);
            else if (dispatcher != null)
                decision = dispatcher.Invoke(new Func<HostKeyDecision>(() =>
                {
                    // A question nobody is there to answer is not asked.
                    if (DialQuestion.NobodyToAsk(owner, dialOver)) return HostKeyDecision.Reject;
                    var dlg = new HostKeyPromptDialog(info, true, true, false, null, null);
                    if (owner != null) dlg.Owner = owner;
                    dlg.ShowDialog();
                    return dlg.Decision;
                }));
            else
            {
                AppLog.Write("vnc", "TLS: no dispatcher to prompt — rejecting unknown certificate");
                return false;
            }

            // Checked after the dialog closes, because the user may have abandoned the connect
            // while the prompt was open.
            if (DialQuestion.AnsweredTooLate(owner, dialOver)) decision = HostKeyDecision.Reject;

            // Only TrustAndRemember stores the fingerprint and allows secrets. Accepting once lets
            // the session run without them.
            if (decision == HostKeyDecision.TrustAndRemember)
            {
                KnownHostsService.Trust(storeKey, port, fingerprint);
                outcome.Record(true);
            }
            AppLog.Write("vnc", $"TLS: certificate {kind}, user decision {decision}");
            // Any decision other than Reject lets the handshake continue.
            return decision != HostKeyDecision.Reject;
        };
    }

    private static string DescribeCert(X509Certificate2? cert)
    {
        // Used only for the log line. Any failure reading the key algorithm or subject falls back
        // to the bare "X.509".
        if (cert is null) return "X.509";
        try
        {
            return $"X.509 {cert.PublicKey.Oid.FriendlyName} subject '{cert.Subject}'";
        }
        catch { return "X.509"; }
    }
}
