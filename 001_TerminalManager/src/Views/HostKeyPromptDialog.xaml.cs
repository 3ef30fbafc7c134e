/*
 * Asks the user whether to trust an SSH host key, a Mac key, a TLS certificate or an unverified
 * WinRM server, and records the answer in Decision. The constructor picks one of three layouts
 * from the prompt info: changed key, unreadable trust store, or first contact. It then adds the
 * no-certificate and clipboard variations on top. The three buttons map to TrustAndRemember,
 * TrustOnce and Reject. The ShowDialog declared here first asks AutoReconnectGate whether a prompt
 * is allowed, and when it is not, it returns false and leaves the decision as Reject.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Services.BraromexLink;

namespace TerminalManager.Views;

public partial class HostKeyPromptDialog : Window
{
    /// <summary>
    /// Decision starts as Reject, so closing the window any way other than the two trust buttons
    /// leaves the answer as a rejection.
    /// </summary>
    public HostKeyDecision Decision { get; private set; } = HostKeyDecision.Reject;
    public bool IsCertificateQuestion { get; }

    /// <summary>
    /// This is declared with new, so it hides Window.ShowDialog rather than overriding it: the gate
    /// runs only when the call is made through a HostKeyPromptDialog-typed reference.
    /// </summary>
    public new bool? ShowDialog()
    {
        // Refuse the prompt when the auto-reconnect gate says no question may be asked.
        if (AutoReconnectGate.RefusePrompt())
        {
            Decision = HostKeyDecision.Reject;
            return false;
        }
        return base.ShowDialog();
    }

    public HostKeyPromptDialog(HostKeyPromptInfo info, bool tlsCertificate = false, bool clipboardNotice = false, bool mac = false, string? noCertificateReason = null, string? fingerprintText = null)
    {
        InitializeComponent();
        Icon = AppIcon.Default;

        IsCertificateQuestion = tlsCertificate;

        // A connection may target a link identity; surface the actual device host
        // in the question rather than the identity.
        info = info with { Host = LinkEndpointResolver.HostOfIdentity(info.Host) ?? info.Host };

        bool hasPrevious = info.PreviousFingerprint != null;
        bool noCertificate = noCertificateReason != null;
        // The title is chosen in the order no-certificate, then TLS, then Mac, then SSH; for
        // example, when tlsCertificate and mac are both true, the TLS title is used.
        Title = noCertificate ? LocalizationService.T("Unverified WinRM server")
              : tlsCertificate ? LocalizationService.T("Verify TLS certificate")
              : mac ? LocalizationService.T("Verify Mac identity")
              : LocalizationService.T("Verify SSH host");

        ServerLabel.Text = LocalizationService.T("Server");
        KeyTypeLabel.Text = tlsCertificate ? LocalizationService.T("Certificate") : LocalizationService.T("Key type");
        ServerValue.Text = $"{ConnectionRoutingPins.SafeForDisplay(info.Host)}:{info.Port}";
        // Certificates show only the type text, while keys also show their length, e.g. the key
        // type followed by "(256 bits)".
        KeyTypeValue.Text = tlsCertificate ? info.KeyType : $"{info.KeyType}  ({info.KeyLengthBits} {LocalizationService.T("bits")})";
        // A caller-supplied fingerprintText replaces the default "SHA256:" line entirely.
        FpValue.Text = fingerprintText ?? $"SHA256:{info.FingerprintSha256}";

        // The three layouts are exclusive and checked in this order, so a changed key takes
        // precedence over an unreadable store.
        if (hasPrevious)
        {
            // KEY CHANGED - dangerous
            HeaderText.Text = tlsCertificate ? LocalizationService.T("TLS certificate has changed!") : mac ? LocalizationService.T("This Mac's key has changed!") : LocalizationService.T("SSH host key has changed!");
            SubText.Text = tlsCertificate
                ? LocalizationService.T("This host presented a different certificate than the one you trusted before. Only continue if you know the certificate was legitimately renewed or replaced.")
                : mac
                ? LocalizationService.T("This Mac presented a different key than the one you trusted before, and your macOS password has not been sent to it. Only continue if you know why the key changed.")
                : LocalizationService.T("The server presented a different key than the one you trusted before. Only continue if you know the server was legitimately reinstalled or its key was rotated.");
            DangerBanner.Visibility = Visibility.Visible;
            DangerText.Text = tlsCertificate
                ? LocalizationService.T("WARNING: the certificate has CHANGED since you last connected. This may indicate a man-in-the-middle attack — or the certificate was legitimately renewed.")
                : mac
                ? LocalizationService.T("WARNING: this Mac's key has CHANGED since you last connected. This may indicate a man-in-the-middle attack.")
                : LocalizationService.T("WARNING: the host key has CHANGED since you last connected. This may indicate a man-in-the-middle attack — or the server was legitimately reinstalled.");
            IconGlyph.SetResourceReference(TerminalManager.Controls.Icon.DataProperty, "Icon.warning");
            IconBadge.SetResourceReference(Border.BackgroundProperty, "Brush.DangerTonalBg");
            IconGlyph.SetResourceReference(TerminalManager.Controls.Icon.ForegroundProperty, "Brush.DangerTonalFg");
            OldFpLabel.Visibility = Visibility.Visible;
            OldFpValue.Visibility = Visibility.Visible;
            OldFpLabel.Text = LocalizationService.T("Previous");
            OldFpValue.Text = $"SHA256:{info.PreviousFingerprint}";
            TrustBtn.Style = (Style)FindResource("DangerBtn");
            // Making Cancel the default button means Enter rejects instead of trusting.
            CancelBtn.IsDefault = true;
            // Focus cancel on load so a stray Enter doesn't accidentally trust
            Loaded += (_, _) => CancelBtn.Focus();
            // Only the changed-key layout gets this label; the other two layouts receive "Trust &
            // remember" at the end of the constructor.
            TrustBtn.Content = LocalizationService.T("Update & trust");
        }
        else if (info.StoreUnreadable)
        {
            // The trust store could not be read, so trust cannot be evaluated.
            HeaderText.Text        = LocalizationService.T("Trusted keys could not be read");
            SubText.Text           = LocalizationService.T("FenneNex could not read its list of trusted host keys, so it cannot tell whether this key is the one you trusted before. Your answer will not be remembered.");
            IconGlyph.SetResourceReference(TerminalManager.Controls.Icon.DataProperty, "Icon.warning");
            IconBadge.SetResourceReference(Border.BackgroundProperty, "Brush.DangerTonalBg");
            IconGlyph.SetResourceReference(TerminalManager.Controls.Icon.ForegroundProperty, "Brush.DangerTonalFg");
            FpLabel.Text = "SHA256";
            TrustBtn.Style = (Style)FindResource("DangerBtn");
            CancelBtn.IsDefault = true;
            Loaded += (_, _) => CancelBtn.Focus();
        }
        else
        {
            // FIRST TIME
            HeaderText.Text = noCertificate
                ? info.KeyType
                : tlsCertificate
                ? LocalizationService.T("Untrusted certificate")
                : mac
                    ? LocalizationService.T("Unknown Mac")
                    : LocalizationService.T("Unknown SSH server");
            // Trailing periods and spaces are trimmed from the reason because the sentence ends
            // the parenthesis with its own period, so "timed out." becomes "(timed out)." rather
            // than "(timed out.).".
            SubText.Text = noCertificate
                ? LocalizationService.T("The identity of {0} could not be verified — its certificate is unavailable ({1}).",
                    ConnectionRoutingPins.SafeForDisplay(info.Host),
                    noCertificateReason!.TrimEnd('.', ' '))
                : tlsCertificate
                ? LocalizationService.T("This host's certificate is not trusted (self-signed or unknown issuer). Verify its fingerprint before trusting it.")
                : mac
                ? LocalizationService.T("This is the first time you connect to this Mac. Its key is checked before your macOS password is sent. Verify its fingerprint before trusting it.")
                : LocalizationService.T("This is the first time you connect to this server. Verify its fingerprint before trusting it.");
            FpLabel.Text = "SHA256";
        }

        // This runs after the layout choice, so it also applies to a changed-key prompt: it hides
        // the fingerprint and key-type rows and gives Trust the danger style. Cancel is focused on
        // load, but this block does not make it the default button.
        if (noCertificate)
        {
            FpLabel.Visibility = Visibility.Collapsed;
            FpValue.Visibility = Visibility.Collapsed;
            KeyTypeLabel.Visibility = Visibility.Collapsed;
            KeyTypeValue.Visibility = Visibility.Collapsed;
            TrustBtn.Style = (Style)FindResource("DangerBtn");
            Loaded += (_, _) => CancelBtn.Focus();
        }

        // This flag is independent of the others and only makes an extra notice visible.
        if (clipboardNotice)
        {
            ClipboardNotice.Visibility = Visibility.Visible;
            ClipboardNoticeText.Text = LocalizationService.T("Trusting this host is also what allows a password you copy in FenneNex to be handed to it, so you can paste it inside the session. A host you have not trusted never receives one — and neither does this one if you choose Connect once.");
        }

        CancelBtn.Content = LocalizationService.T("Cancel");
        OnceBtn.Content = LocalizationService.T("Connect once");
        // The label is set after the branches so it does not override the changed-key label.
        if (!hasPrevious) TrustBtn.Content = LocalizationService.T("Trust & remember");
    }

    /// <summary>
    /// Trust and Connect once both close with DialogResult true, so callers can tell them apart
    /// only by Decision.
    /// </summary>
    private void Trust_Click(object sender, RoutedEventArgs e)
    {
        Decision = HostKeyDecision.TrustAndRemember;
        DialogResult = true;
        Close();
    }

    private void Once_Click(object sender, RoutedEventArgs e)
    {
        Decision = HostKeyDecision.TrustOnce;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Decision = HostKeyDecision.Reject;
        DialogResult = false;
        Close();
    }

}
