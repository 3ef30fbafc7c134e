using System.Windows;
using System.Windows.Input;

namespace TerminalManager.Views;

/// <summary>
/// Confirmation shown after a browser sign-in returns, before FenneNex trusts it. Localhost
/// is unauthenticated, so on a shared machine anything that can reach the port can fire the
/// deep link — and the result, a session installed as if it were this user's. This dialog
/// names the account that completed the flow, so a sign-in started by someone else shows up
/// as an address the user doesn't recognise instead of silently loading their data.
/// Modal, owned by the window the user is working in.
/// </summary>
public partial class CloudSignInConfirmDialog : Window
{
    /// <summary>True when the account owner confirmed; the session is stored only on this.</summary>
    public bool Confirmed { get; private set; }

    /// <summary>
    /// Both strings are shown verbatim and never translated, so the address reads exactly as the
    /// sign-in returned it.
    /// </summary>
    public CloudSignInConfirmDialog(string providerName, string accountAddress)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        Title = TerminalManager.Localization.LocalizationService.T("Confirm BURSUcloud account");
        HeaderText.Text = TerminalManager.Localization.LocalizationService.T("Is this your BURSUcloud account?");
        SubText.Text = TerminalManager.Localization.LocalizationService.T("Only continue if you started this sign-in and recognise the address below.");
        AccountLabel.Text = TerminalManager.Localization.LocalizationService.T("Account");
        ProviderLabel.Text = TerminalManager.Localization.LocalizationService.T("Signed in with");
        BodyText.Text = TerminalManager.Localization.LocalizationService.T("Continuing stores this account's session, opens its cloud database and clears anything cached for a different account. If you do not recognise this address, someone else's sign-in reached FenneNex — do not continue.");
        RefuseBtn.Content = TerminalManager.Localization.LocalizationService.T("Not my account");
        ConfirmBtn.Content = TerminalManager.Localization.LocalizationService.T("This is my account");
        // Marked to skip localisation so an address or provider name is never swapped for a
        // translated string.
        TerminalManager.Localization.LocalizationService.SetSkip(AccountValue, true);
        TerminalManager.Localization.LocalizationService.SetSkip(ProviderValue, true);
        AccountValue.Text = accountAddress;
        ProviderValue.Text = providerName;

        // Refusing is the safe default; pressing Enter or Esc must not confirm.
        Loaded += (_, _) => RefuseBtn.Focus();
    }

    /// <summary>
    /// Asks whether to continue, owned by the window the user is working in, or centred on
    /// the screen when there is none. The app continues with a cloud session only on
    /// <see cref="Confirmed"/> — Esc, the close button, or "Not my account" all just declines,
    /// and the caller rejects the sign-in.
    /// </summary>
    public static bool Ask(string providerName, string accountAddress)
    {
        // An override cursor left over from whatever was running must not sit over the dialog;
        // hand the cursor back while it shows and restore it afterwards.
        var savedCursor = Mouse.OverrideCursor;
        // Clearing the override lets the dialog show the normal pointer; the finally block
        // restores the saved cursor even if showing the dialog throws.
        Mouse.OverrideCursor = null;
        try
        {
            var owner = ActiveOwner();
            var dialog = new CloudSignInConfirmDialog(providerName, accountAddress) { Owner = owner };
            // With no owner, CenterOwner has nothing to centre on, so the dialog falls back to the
            // screen centre.
            if (owner == null) dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.ShowDialog();
            // Confirmed stays false unless the confirm button set it, so closing by any other
            // route returns false.
            return dialog.Confirmed;
        }
        finally
        {
            Mouse.OverrideCursor = savedCursor;
        }
    }

    /// <summary>
    /// The window the user is working in: the active loaded window. Falls back to the main
    /// window when it is loaded, then any loaded window, then null for a deep link arriving
    /// while no window is around.
    /// </summary>
    private static Window? ActiveOwner()
    {
        var app = Application.Current;
        if (app == null) return null;

        Window? displayed = null, any = null;
        foreach (Window w in app.Windows)
        {
            if (!w.IsLoaded) continue;
            // Remembers the first loaded window as the last fallback before the active-window
            // check can break out.
            any ??= w;
            if (w.IsActive) { displayed = w; break; }
        }
        // An unloaded main window is skipped, because owning a dialog by a window not yet shown
        // would fail or misplace it.
        return displayed ?? (app.MainWindow is { IsLoaded: true } main ? main : any);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter declines as well as Esc, so no keystroke alone can accept an account; confirming
        // takes a click on the confirm button.
        if (e.Key is Key.Escape or Key.Enter)
        {
            e.Handled = true;
            Refuse();
        }
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Set before closing so Ask reads true after ShowDialog returns.
        Confirmed = true;
        DialogResult = true;
        Close();
    }

    private void Refuse_Click(object sender, RoutedEventArgs e) => Refuse();

    private void Refuse()
    {
        DialogResult = false;
        Close();
    }
}
