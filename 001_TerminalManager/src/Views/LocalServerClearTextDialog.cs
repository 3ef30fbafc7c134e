using System.Windows;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Services.LocalServers;

namespace TerminalManager.Views;
/// <summary>
/// Confirmation shown before an unencrypted local server (FTP, TFTP, HTTP) starts
/// listening, with a checkbox that stops asking again for that transport. SFTP is
/// the secure alternative and is not covered here. Cancel starts nothing and
/// changes no setting.
/// </summary>
public partial class LocalServerClearTextDialog : Window
{
    /// <summary>Whether the user asked not to be shown this again for the
    /// transport they just started.</summary>
    public bool SuppressFutureWarnings { get; private set; }

    public LocalServerClearTextDialog(LocalServerKind kind, int port)
    {
        InitializeComponent();
        Icon = AppIcon.Default;

        // Name of the transport, used in the title, the body and the transport line.
        string name = LocalServerEventText.KindName(kind);

        Title = LocalizationService.T("Unencrypted server");
        TitleText.Text = LocalizationService.T("Start an unencrypted {0} server?", name);
        KindText.Text = KindLine(kind, port);
        BodyText.Text = LocalizationService.T(
            "{0} has no encryption. Every file sent or received crosses the network in readable form, and anyone able to see the traffic on this network can read or change it. Start it only on a network you trust, and stop it when the transfer is done.",
            name);
        AdviceText.Text = LocalizationService.T("For a secure transfer use the SFTP server instead.");

        DontAskText.Text = LocalizationService.T("Don't warn me about this again");
        CancelBtn.Content = LocalizationService.T("Cancel");
        StartBtn.Content = LocalizationService.T("Start anyway");
    }

    /// <summary>The line naming which transport and which port is being started.</summary>
    internal static string KindLine(LocalServerKind kind, int port) =>
        LocalizationService.T("{0} — port {1}", LocalServerEventText.KindName(kind), port);

    /// <summary>
    /// Whether a transport's warning has been switched off.
    /// </summary>
    internal static bool IsSuppressed(AppSettings s, LocalServerKind kind) => kind switch
    {
        LocalServerKind.Tftp => s.LocalTftpWarningSuppressed,
        LocalServerKind.Ftp => s.LocalFtpWarningSuppressed,
        LocalServerKind.Http => s.LocalHttpWarningSuppressed,
        _ => true // SFTP is behind no gate
    };

    /// <summary>Writes the flag for one transport's warning.</summary>
    internal static void SetSuppressed(AppSettings s, LocalServerKind kind, bool suppressed)
    {
        switch (kind)
        {
            case LocalServerKind.Tftp: s.LocalTftpWarningSuppressed = suppressed; break;
            case LocalServerKind.Ftp: s.LocalFtpWarningSuppressed = suppressed; break;
            case LocalServerKind.Http: s.LocalHttpWarningSuppressed = suppressed; break;
            // Other kinds have no flag; the call changes nothing for them.
            default: break;
        }
    }

    /// <summary>
    /// Whether to go on with starting the server. Nothing is started when this
    /// answers false, so cancelling is not a state the server ever reports.
    /// </summary>
    public static bool Confirm(Window owner, LocalServerKind kind, int port)
    {
        // Encrypted transports start without asking.
        if (!LocalServerDefaults.IsClearText(kind)) return true;

        // Read from the settings file rather than from a window's copy, so every
        // window answers the same way.
        if (IsSuppressed(SettingsService.Load(), kind)) return true;

        var dialog = new LocalServerClearTextDialog(kind, port) { Owner = owner };
        // Only Start sets DialogResult true; Cancel, Escape and closing the window all return
        // false here.
        if (dialog.ShowDialog() != true) return false; // Cancel — nothing starts.

        // Written to the settings file for the same reason.
        if (dialog.SuppressFutureWarnings)
        {
            // Written only after Start is pressed with the box checked; Cancel never changes a
            // setting.
            SettingsWrite.TryUpdate(s => SetSuppressed(s, kind, true));
        }
        return true;
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // The checkbox counts only with Start; Cancel closes without setting
        // SuppressFutureWarnings.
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
