/*
 * The constructor loads the XAML, sets the icon and fills every visible text through the
 * localization service. Each button handler sets DialogResult before closing, so ShowDialog
 * returns true only for "Connect anyway". SuppressFutureWarnings is written only on that path, so
 * a cancelled dialog always leaves it false.
 */
using System.Windows;
using TerminalManager.Localization;

namespace TerminalManager.Views;

// One-off prompt shown before connecting over plain FTP with a saved password —
// plain FTP transmits the user name and password in the clear.
public partial class PlaintextFtpWarningDialog : Window
{
    public bool SuppressFutureWarnings { get; private set; }

    public PlaintextFtpWarningDialog(string host, int port)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        Localize(host, port);
    }

    private void Localize(string host, int port)
    {
        Title = LocalizationService.T("Unencrypted FTP");
        TitleText.Text = LocalizationService.T("Send your saved password unencrypted?");
        // Host and port are joined into one argument, so "files.local" with 21 fills the
        // placeholder as "files.local:21".
        HostText.Text = LocalizationService.T("{0} — plain FTP, no encryption", $"{host}:{port}");
        BodyText.Text = LocalizationService.T(
            "This connection uses plain FTP, which has no encryption. Your user name and password are sent across the network in readable form, and so is every file you transfer. " +
            "Anyone able to see the traffic — on a shared network, at your provider, or on a compromised router — can read them.");
        AdviceText.Text = LocalizationService.T(
            "If the server supports it, switch Encryption to FTPS in the FTP options instead.");
        DontAskText.Text = LocalizationService.T("Don't warn me about this again");
        CancelBtn.Content = LocalizationService.T("Cancel");
        ContinueBtn.Content = LocalizationService.T("Connect anyway");
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, so comparing with true treats an indeterminate box as unchecked.
        SuppressFutureWarnings = DontAskCheck.IsChecked == true;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
