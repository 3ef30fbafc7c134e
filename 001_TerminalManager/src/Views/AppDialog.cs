/*
 * Shows the app's own message dialog through overloads shaped like MessageBox.Show, so calls
 * written for MessageBox can be switched over with only the class name changed. Each shorter
 * overload fills in defaults and passes control to the owner-taking Show or ShowChoice. That
 * method picks an owner window when none is given, builds a MessageDialog, shows it modally and
 * returns the button result it recorded. With no owner found, the dialog is centred on the screen.
 */
using System.Windows;

namespace TerminalManager.Views;

/// <summary>
/// Drop-in replacement for System.Windows.MessageBox.Show — messagebox with icons.
/// Uses MessageDialog internally.
/// </summary>
public static class AppDialog
{
    public static MessageBoxResult Show(string message)
        => Show(message, string.Empty, MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(string message, string caption)
        => Show(message, caption, MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(string message, string caption, MessageBoxImage icon)
        => Show(message, caption, MessageBoxButton.OK, icon);

    public static MessageBoxResult Show(string message, string caption, MessageBoxButton buttons)
        => Show(message, caption, buttons, MessageBoxImage.None);

    public static MessageBoxResult Show(string message, string caption,
                                        MessageBoxButton buttons, MessageBoxImage image)
        => Show(message, caption, buttons, image, MessageBoxResult.None);

    /// <summary>
    /// Passes a null owner, so the full overload falls back to ActiveOwner.
    /// </summary>
    public static MessageBoxResult Show(string message, string caption,
                                        MessageBoxButton buttons, MessageBoxImage image,
                                        MessageBoxResult defaultResult)
       => Show(owner: null!, message, caption, buttons, image, defaultResult);

    public static MessageBoxResult Show(
        Window? owner,
        string message,
        string caption,
        MessageBoxButton buttons,
        MessageBoxImage image,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        // Якщо owner не вказано явно — беремо активне вікно.
        owner ??= ActiveOwner();
        var dlg = new MessageDialog(message, caption, buttons, image, defaultResult) { Owner = owner };
        // With no owner there is no window to centre on, so the dialog centres on the screen.
        if (owner == null) dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dlg.ShowDialog();
        // Comes from the button pressed, or from the dialog's Cancel-role button when it is closed
        // with Esc or the close box.
        return dlg.Result;
    }

    /// <summary>Вибір з двох кнопок Yes/No з власними підписами.</summary>
    public static MessageBoxResult ShowChoice(string message, string caption,
                                              MessageBoxImage image,
                                              string yesLabel, string noLabel,
                                              MessageBoxResult defaultResult = MessageBoxResult.None)
       => ShowChoice(owner: null!, message, caption, image, yesLabel, noLabel, defaultResult);

    public static MessageBoxResult ShowChoice(
        Window? owner,
        string message,
        string caption,
        MessageBoxImage image,
        string yesLabel,
        string noLabel,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        owner ??= ActiveOwner();
        var dlg = new MessageDialog(message, caption, MessageBoxButton.YesNo, image, defaultResult) { Owner = owner };
        if (owner == null) dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Runs after construction because the constructor builds the Yes and No buttons; the
        // returned result stays Yes or No whatever the labels say.
        dlg.Relabel(MessageBoxResult.Yes, yesLabel);
        dlg.Relabel(MessageBoxResult.No, noLabel);
        dlg.ShowDialog();
        return dlg.Result;
    }

    /// <summary>Активне завантажене вікно; інакше — головне, якщо воно завантажене;
    /// інакше — перше завантажене.</summary>
    internal static Window? ActiveOwner()
    {
        // Returns null when no WPF Application exists, so the dialog centres on the screen.
        var app = System.Windows.Application.Current;
        if (app == null) return null;
        Window? firstLoaded = null, active = null;
        // Example: windows A (not loaded), B (loaded, inactive) and C (loaded, active) give C;
        // without C it gives the main window if that is loaded, otherwise B.
        foreach (Window w in app.Windows)
        {
            // Skips windows that were never shown, since WPF does not accept such a window as an
            // owner.
            if (!w.IsLoaded) continue;
            firstLoaded ??= w;
            if (w.IsActive) { active = w; break; }
        }
        if (active != null) return active;
        var main = app.MainWindow;
        return main != null && main.IsLoaded ? main : firstLoaded;
    }
}
