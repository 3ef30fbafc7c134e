using System;
using System.Windows;
using System.Windows.Threading;
using WelbeNo.Core;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Views;

namespace TerminalManager.Services;

/// <summary>
/// What decides whether a just-received Mac host key may be used for the login.
///
/// Whether the key is one this workstation trusted is the application's
/// question: it alone knows where trust is kept and who can be asked.
///
/// It is asked <i>before</i> the password is written, so a refusal leaves the
/// Mac's account untouched and is a clean cancel rather than a failed sign‑in.
/// </summary>
public static class ArdHostVerifier
{
    /// <summary>
    /// For the known-hosts store. The scheme is what keeps an AppleRD key
    /// from being confused with an SSH one for the very same address.
    /// </summary>
    public static string ArdStoreKey(string host)
    {
        return "ard://" + host;
    }

    /// <param name="owner">
    /// Only anchors the prompt. It does not decide <i>whether</i> one can be
    /// asked: that is <paramref name="dialOver"/>'s alone.
    /// </param>
    /// <param name="dialOver">
    /// Who, right now, cannot answer: the connect, or the whole session.
    /// <see cref="DialQuestion"/> makes that decision both before the prompt
    /// is shown and after it was answered, so an abandoned connect never puts
    /// a dialog in front of the user or acts on a late answer.
    /// </param>
    public static ArdHostDecision Verify(string host, int port, string fingerprint, int keySizeBits, Window? owner,
        Func<bool>? dialOver = null)
    {
        var storeKey = ArdStoreKey(host);
        var stored = KnownHostsService.GetFingerprint(storeKey, port, fingerprint);
        // Only an exact, case-sensitive match of the stored fingerprint skips policy and prompt; a
        // stored but different fingerprint falls through as a changed key.
        if (stored is not null && string.Equals(stored, fingerprint, StringComparison.Ordinal))
        {
            AppLog.Write("ard", "host key matches a trusted fingerprint");
            return ArdHostDecision.Proceed;
        }

        // Trimmed and lowered so that stray spaces or capitals in the setting still select "off"
        // or "strict"; any other value leads to asking the user.
        var policy = SettingsService.Load().EffectiveArdCertPolicy.Trim().ToLowerInvariant();

        if (policy == "off")
        {
            AppLog.Write("ard", stored is null
                ? "host-key policy 'off' — accepting an unknown Mac without a prompt"
                : "host-key policy 'off' — accepting a Mac whose host key CHANGED, without a prompt");
            return ArdHostDecision.Proceed;
        }
        if (policy == "strict")
        {
            AppLog.Write("ard", stored is null
                ? "host-key policy 'strict' — refusing an unknown Mac"
                : "host-key policy 'strict' — refusing a Mac whose host key CHANGED");
            return ArdHostDecision.Refuse;
        }

        var info = new HostKeyPromptInfo(host, port, fingerprint, LocalizationService.T("Mac host key (RSA)"), keySizeBits, stored);

        // The modal must be built on a UI thread: the owner's, or else the
        // application's. Without one nobody can be asked, so the Mac is refused.
        var dispatcher = owner?.Dispatcher ?? Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            AppLog.Write("ard", "no dispatcher to prompt — refusing the unknown Mac");
            return ArdHostDecision.Refuse;
        }

        // Invoke blocks this thread until the dialog closes, so the answer is known before any
        // password is written.
        var trust = dispatcher.Invoke(() =>
        {
            // Checked on the UI thread just before showing, so an abandoned connect never raises a
            // dialog.
            if (DialQuestion.NobodyToAsk(owner, dialOver)) return HostKeyDecision.Reject;

            // The dialog's own Decision is used as the answer even when it was closed without a
            // choice; anything but the two trust values refuses.
            var dialog = new HostKeyPromptDialog(info, false, false, true, null, null);
            if (owner is not null) dialog.Owner = owner;
            dialog.ShowDialog();
            return dialog.Decision;
        });

        // The connect may have been abandoned while the dialog was open; a late trust answer is
        // then discarded as a rejection.
        if (DialQuestion.AnsweredTooLate(owner, dialOver)) trust = HostKeyDecision.Reject;

        if (trust == HostKeyDecision.TrustOnce)
        {
            AppLog.Write("ard", "host key trusted for this session only");
            return ArdHostDecision.Proceed;
        }
        if (trust == HostKeyDecision.TrustAndRemember)
        {
            KnownHostsService.Trust(storeKey, port, fingerprint);
            AppLog.Write("ard", "host key trusted and remembered");
            return ArdHostDecision.Proceed;
        }

        AppLog.Write("ard", "host key rejected by the user");
        return ArdHostDecision.Refuse;
    }
}
