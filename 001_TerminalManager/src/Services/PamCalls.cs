using System;
using System.Threading;
using System.Threading.Tasks;
using TerminalManager.Localization;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services
{
    /// <summary>
    /// The PAM gateway's calls, asked by more than one form, carried one way.
    /// </summary>
    internal static class PamCalls
    {
        /// <summary>
        /// The token the current gateway calls observe; CancelAll cancels it
        /// and replaces it with a fresh one.
        /// </summary>
        public static CancellationToken Token => Volatile.Read(ref s_calls).Token;

        /// <summary>
        /// Cancel every call under way.  The replacement is installed before
        /// the old source is cancelled, so a caller that just observed the
        /// cancellation reads a fresh one.
        /// </summary>
        public static void CancelAll()
        {
            // Exchange installs the fresh source before Cancel runs, so anyone reading Token after
            // seeing the cancellation gets an uncancelled token.
            try { Interlocked.Exchange(ref s_calls, new CancellationTokenSource()).Cancel(); }
            catch (Exception ex) { AppLog.Write("pam", "cancel the calls: " + ex.GetType().Name); }
        }

        /// <summary>Mark this sign-in gone for good, then end it.</summary>
        /// <remarks>
        /// Marked before anything else, so the mark stands while the calls
        /// are cancelled and the session ends behind it.
        /// </remarks>
        public static Task EndCurrentAsync()
        {
            // The signed-out mark is written first; if writing it fails, this is logged and the
            // calls are still cancelled and the session still ended.
            try { SettingsService.Update(s => s.PamGatewaySignedOut = true); }
            catch (Exception ex) { AppLog.Write("pam", "signed-out mark: " + ex.GetType().Name); }
            CancelAll();
            return PamGatewaySession.EndCurrentAsync();
        }

        public static PamGatewayClient NewClient(PamGatewayAddress address, PamCertificatePins pins) =>
            new(address, pins, () => LocalizationService.Instance.CurrentLanguage);

        /// <summary>
        /// The first catalog read of a session.  A failure here revokes the
        /// sign-in before the failure is passed on.
        /// </summary>
        public static async Task FirstCatalogAsync(PamGatewaySession session)
        {
            ArgumentNullException.ThrowIfNull(session);
            // A failed first read logs out before rethrowing, so a session that never loaded is
            // not left signed in.
            try { await session.RefreshCatalogAsync().ConfigureAwait(false); }
            catch { await RevokeAsync(session).ConfigureAwait(false); throw; }
        }

        private static async Task RevokeAsync(PamGatewaySession session)
        {
            try
            {
                // Logout is bounded by RevokeBound (3 seconds) so a hung gateway cannot delay the
                // rethrow of the original failure.
                using var bound = new CancellationTokenSource(RevokeBound);
                await session.LogoutAsync(bound.Token).ConfigureAwait(false);
            }
            catch (Exception ex) { AppLog.Write("pam", "revoke: " + ex.GetType().Name); }
        }

        /// <summary>The most a revocation may take before it is given up.</summary>
        internal static readonly TimeSpan RevokeBound = TimeSpan.FromSeconds(3);

        private static CancellationTokenSource s_calls = new CancellationTokenSource();

        /// <summary>
        /// What Settings shows as the gateway's pinned certificates.
        ///
        /// A store that cannot be read says so rather than failing the page:
        /// a placeholder is shown, and the detail is written where the logs
        /// go.
        /// </summary>
        public static string PinnedCertificateText(PamCertificatePins pins, PamGatewayAddress address)
        {
            // A missing pin and an unreadable store both show the same dash.
            try { return pins.Get(address.PinKey) ?? "—"; }
            catch (PamCertificateStoreException)
            {
                AppLog.Write("pam", "settings: pinned gateway certificates unreadable");
                return "—";
            }
        }

        /// <summary>
        /// The refusal once a TLS trust has been settled and the connection
        /// came back unsatisfied: built from the refusal in hand, carrying
        /// what the gateway shows now and what was trusted.
        /// </summary>
        public static PamCertificateException RefusalAfterTrust(PamCertificateException again, string trustedHex)
        {
            ArgumentNullException.ThrowIfNull(again);
            // The new refusal keeps the certificate seen now and the one trusted, and the original
            // as its inner exception.
            return new PamCertificateException("tls.changed", again.Seen, trustedHex, again);
        }
    }
}
