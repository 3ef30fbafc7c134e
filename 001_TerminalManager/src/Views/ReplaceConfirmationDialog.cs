/*
 * Shows a conflict message and closes with one of four answers kept in Result. Each button handler
 * passes its answer to CloseWith, which stores it before closing, and the caller can hide the
 * "Replace all" button.
 */
using System.Windows;
using TerminalManager.Localization;

namespace TerminalManager.Views;

/// <summary>
/// The dialog itself of ReplaceConfirmation, so every batch writer gets the same window.
/// </summary>
public partial class ReplaceConfirmationDialog : Window
{
    /// <summary>The one caption.</summary>
    public static string Caption => LocalizationService.T("Confirm replace");

    /// <summary>
    /// Stays at its default value if the window is closed without one of the four buttons.
    /// </summary>
    public ReplaceConfirmation Result { get; private set; }

    /// <param name="message">The conflict text.</param>
    /// <param name="showReplaceAll">False hides the third answer.</param>
    public ReplaceConfirmationDialog(string message, bool showReplaceAll)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        Title = Caption;
        MessageText.Text = message;
        CancelButton.Content = LocalizationService.T("Cancel");
        NoButton.Content = LocalizationService.T("No");
        YesButton.Content = LocalizationService.T("Yes");
        AllButton.Content = LocalizationService.T("Replace all");
        // Collapsed rather than hidden, so the button takes no space when the caller passes false.
        AllButton.Visibility = showReplaceAll ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => CloseWith(ReplaceConfirmation.Cancel);
    private void No_Click(object sender, RoutedEventArgs e) => CloseWith(ReplaceConfirmation.No);
    private void Yes_Click(object sender, RoutedEventArgs e) => CloseWith(ReplaceConfirmation.Yes);
    private void All_Click(object sender, RoutedEventArgs e) => CloseWith(ReplaceConfirmation.YesToAll);

    private void CloseWith(ReplaceConfirmation result)
    {
        Result = result;
        // True for every answer, Cancel included, so callers must read Result to tell the answers
        // apart.
        DialogResult = true;
        Close();
    }
}
