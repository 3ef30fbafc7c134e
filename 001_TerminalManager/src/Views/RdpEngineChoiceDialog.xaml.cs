/*
 * Lets the user pick between two RDP engines and optionally remember the choice. The constructor
 * preselects from the current value, localizes the texts and hides the RenlaNia card when that
 * engine is unavailable. Card clicks and radio changes all go through UpdateSelection, which
 * highlights the checked card with a thicker accent border. Continue reads the radios once more
 * into SelectedEngine and RememberChoice, then closes with DialogResult true. Closing the window
 * by other means leaves those properties at their constructor values.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TerminalManager.Controls;
using TerminalManager.Localization;

namespace TerminalManager.Views;

public partial class RdpEngineChoiceDialog : Window
{
    public bool RememberChoice { get; private set; }
    /// <summary>
    /// Default engine, kept unless the current value is "activex" or the user picks otherwise.
    /// </summary>
    public string SelectedEngine { get; private set; } = "renlania";

    public RdpEngineChoiceDialog(string? current = null)
    {
        InitializeComponent();
        // Only "activex", in any letter case, changes the preselection; null and every other value
        // keep the default.
        if (string.Equals(current, "activex", StringComparison.OrdinalIgnoreCase))
        {
            ActiveXRadio.IsChecked = true;
            SelectedEngine = "activex";
        }
        Icon = AppIcon.Default;
        Localize();
        // RenlaNia card only shown when the engine is available.
        if (!RenlaNiaControl.IsAvailable)
            RenlaNiaCard.Visibility = Visibility.Collapsed;
        // Called here so the borders match the preselection before the window is first shown.
        UpdateSelection();
    }

    private void Localize()
    {
        Title = LocalizationService.T("RDP engine");
        TitleText.Text = LocalizationService.T("Choose your RDP engine");
        SubtitleText.Text = LocalizationService.T("Choose the engine for this connection. To use it next time too, save the choice below.");
        ActiveXTitle.Text = LocalizationService.T("Microsoft RDP (built-in) - alternative");
        ActiveXHint.Text = LocalizationService.T("The native Windows Remote Desktop control. Works out of the box, no extra files needed.");
        RenlaNiaTitle.Text = LocalizationService.T("RenlaNia (primary engine)");
        RenlaNiaHint.Text = LocalizationService.T("Our own RDP engine, built into the app — H.264 graphics, clipboard and device redirection.");
        RememberChoiceText.Text = LocalizationService.T("Remember for this connection");
        ContinueBtn.Content = LocalizationService.T("Continue");
    }

    private void ActiveXCard_Click(object sender, MouseButtonEventArgs e)
    {
        ActiveXRadio.IsChecked = true;
        UpdateSelection();
    }

    private void RenlaNiaCard_Click(object sender, MouseButtonEventArgs e)
    {
        RenlaNiaRadio.IsChecked = true;
        UpdateSelection();
    }

    private void EngineRadio_Changed(object sender, RoutedEventArgs e)
    {
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        // Handlers wired in XAML can fire while InitializeComponent is still building the tree. At
        // that point the cards may not exist yet, so the method exits early.
        if (RenlaNiaCard is null || ActiveXCard is null) return;
        var accent = (Brush)Application.Current.Resources["Brush.Primary"];
        var normal = (Brush)Application.Current.Resources["Brush.Border"];
        ActiveXCard.BorderBrush = ActiveXRadio.IsChecked == true ? accent : normal;
        ActiveXCard.BorderThickness = ActiveXRadio.IsChecked == true ? new Thickness(2) : new Thickness(1);
        RenlaNiaCard.BorderBrush = RenlaNiaRadio.IsChecked == true ? accent : normal;
        RenlaNiaCard.BorderThickness = RenlaNiaRadio.IsChecked == true ? new Thickness(2) : new Thickness(1);
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        // Any state other than RenlaNia checked, including an unchecked pair, yields "activex".
        SelectedEngine = RenlaNiaRadio.IsChecked == true ? "renlania" : "activex";
        RememberChoice = RememberChoiceCheck.IsChecked == true;
        DialogResult = true;
        Close();
    }
}
