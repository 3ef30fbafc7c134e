using System.Windows;
using System.Windows.Input;

namespace TerminalManager.Views;

/// <summary>Asks whether a site may use a browser capability (camera, microphone,
/// screen capture …).</summary>
public partial class WebPermissionDialog : Window
{
    /// <summary>True if the user chose Allow.</summary>
    public bool Allowed { get; private set; }

    /// <summary>Whether the Allow/Block choice should be remembered for this site.</summary>
    public bool Remember => RememberCheck.IsChecked == true;

    /// <summary>Whether the user actually chose (false → cancelled, e.g. Escape).</summary>
    public bool Decided { get; private set; }

    public WebPermissionDialog(string site, string what)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        SiteText.Text = site;
        // The site name is shown on its own line, apart from the localized sentence, so only
        // "what" is placed into the template.
        AskText.Text = Localization.LocalizationService.T("This site wants to {0}.", what);
    }

    private void Allow_Click(object sender, RoutedEventArgs e)
    {
        Allowed = true;
        // Decided separates an explicit Block from a dismissal: both leave Allowed false, but only
        // a button click sets Decided.
        Decided = true;
        // Assigning DialogResult closes a modal dialog, so no Close() call is made here.
        DialogResult = true;
    }

    private void Block_Click(object sender, RoutedEventArgs e)
    {
        Allowed = false;
        Decided = true;
        DialogResult = false;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Escape is marked handled and closes with Decided still false, so the caller sees a
        // cancel and not a Block.
        e.Handled = true;
        DialogResult = false;
    }
}
