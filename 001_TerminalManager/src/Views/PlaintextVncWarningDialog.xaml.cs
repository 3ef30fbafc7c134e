/*
 * Works like the FTP warning dialog. The constructor loads the XAML, sets the icon and localizes
 * every text. Continue sets DialogResult true and records the "don't warn again" box, while Cancel
 * sets it false. As a result, SuppressFutureWarnings can be true only when the user chose to
 * connect.
 */
using System.Windows;
using TerminalManager.Localization;

namespace TerminalManager.Views;

// One-off prompt shown before sending a password to a VNC server that offers no
// encryption, so the user sees what they are agreeing to before the password
// leaves the machine.
public partial class PlaintextVncWarningDialog : Window
{
    public bool SuppressFutureWarnings { get; private set; }

    public PlaintextVncWarningDialog(string host, int port)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        Localize(host, port);
    }

    private void Localize(string host, int port)
    {
        Title = LocalizationService.T("Unencrypted VNC");
        TitleText.Text = LocalizationService.T("Send your saved password over an unencrypted connection?");
        HostText.Text = LocalizationService.T(
            "{0} — classic VNC authentication, no encryption",
            $"{TerminalManager.Services.BraromexLink.LinkEndpointResolver.HostOfIdentity(host) ?? host}:{port}");
        BodyText.Text = LocalizationService.T(
            "This VNC server offers no encryption, so the password is protected only by classic VNC " +
            "authentication: one DES operation over the first 8 characters of the password. Anyone able " +
            "to see the traffic — on a shared network, at your provider, or on a compromised router — can " +
            "record the exchange and work the password out afterwards. Everything on the remote screen " +
            "and every keystroke you send is unencrypted too.");
        AdviceText.Text = LocalizationService.T(
            "If the server supports it, set Encryption to Require TLS (VeNCrypt) in the VNC options instead.");
        DontAskText.Text = LocalizationService.T("Don't warn me about this again");
        CancelBtn.Content = LocalizationService.T("Cancel");
        ContinueBtn.Content = LocalizationService.T("Connect anyway");
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        // The == true comparison counts an indeterminate checkbox as unchecked, so warnings are
        // suppressed only on an explicit tick.
        SuppressFutureWarnings = DontAskCheck.IsChecked == true;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Returning false leaves SuppressFutureWarnings at its default of false.
        DialogResult = false;
        Close();
    }
}
