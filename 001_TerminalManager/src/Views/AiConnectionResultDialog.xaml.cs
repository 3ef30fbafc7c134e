/*
 * Shows the outcome of an AI provider connection test in a window, filling every text field from a
 * single result object in the constructor. Success or failure chooses the heading, subtitle, icon
 * and theme brushes. Only a failure shows the technical details expander and the copy button.
 * Optional fields hide their label and value together when blank, and the stored result is reused
 * later by the copy handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TerminalManager.Localization;

namespace TerminalManager.Views;

/// <summary>
/// Modal result view for the AI provider connection test. The dialog presents
/// a readable outcome first; raw provider/network data stays collapsed.
/// </summary>
public partial class AiConnectionResultDialog : Window
{
    /// <summary>
    /// Kept so that Copy_Click can build the clipboard text after construction.
    /// </summary>
    private readonly AiConnectionTestResult _result;

    internal AiConnectionResultDialog(AiConnectionTestResult result)
    {
        _result = result;
        InitializeComponent();
        Icon = AppIcon.Default;
        LocalizationService.Instance.ApplyTo(this);
        Title = LocalizationService.T("Connection test");

        HeadingText.Text = LocalizationService.T(result.Success ? "Connection successful" : "Connection failed");
        SubtitleText.Text = result.Success
            ? LocalizationService.T("The AI provider is available.")
            : LocalizationService.T("The provider returned an error.");
        ProviderText.Text = result.Provider;
        ModelText.Text = result.Model;
        // The provider's reply is appended only on success with a nonblank response, e.g. Summary
        // "OK" and Response "Hi" give "OK", a blank line, then "Response: Hi".
        SummaryText.Text = result.Success && !string.IsNullOrWhiteSpace(result.Response)
            ? $"{result.Summary}\n\n{LocalizationService.T("Response")}: {result.Response}"
            : result.Summary;
        DetailsText.Text = result.TechnicalDetails;

        ConfigureOptional(StatusLabel, StatusValue, result.HttpStatus);
        ConfigureOptional(AccountLabel, AccountValue, result.AccountStatus);
        ConfigureOptional(TypeLabel, TypeValue, result.ErrorType);
        ConfigureOptional(ParameterLabel, ParameterValue, result.Parameter);

        // The raw details and the copy action are offered only for failures.
        DetailsExpander.Visibility = result.Success ? Visibility.Collapsed : Visibility.Visible;
        CopyBtn.Visibility = result.Success ? Visibility.Collapsed : Visibility.Visible;

        // Resource references instead of fixed values let the glyph and brushes follow theme
        // resource changes while the dialog is open.
        IconGlyph.SetResourceReference(Controls.Icon.DataProperty,
            result.Success ? "Icon.check" : "Icon.warning");
        IconChip.SetResourceReference(BackgroundProperty,
            result.Success ? "Brush.SuccessTonalBg" : "Brush.DangerTonalBg");
        IconGlyph.SetResourceReference(Controls.Icon.ForegroundProperty,
            result.Success ? "Brush.Success" : "Brush.DangerTonalFg");
        SummaryCard.SetResourceReference(BackgroundProperty,
            result.Success ? "Brush.SuccessTonalBg" : "Brush.DangerTonalBg");
        SummaryCard.SetResourceReference(BorderBrushProperty,
            result.Success ? "Brush.Success" : "Brush.DangerTonalFg");
    }

    private static void ConfigureOptional(UIElement label, TextBlock valueBlock, string? value)
    {
        Visibility visibility = string.IsNullOrWhiteSpace(value)
            ? Visibility.Collapsed : Visibility.Visible;
        // The label and value share one visibility, so a label never shows without its value, and
        // a null value becomes empty text.
        label.Visibility = valueBlock.Visibility = visibility;
        valueBlock.Text = value ?? "";
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // The button text changes to Copied only when the clipboard helper reports success, so a
        // failed copy leaves the button unchanged.
        if (Services.ClipboardHelper.SetText(_result.CopyText()))
        {
            CopyBtn.Content = LocalizationService.T("Copied");
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
