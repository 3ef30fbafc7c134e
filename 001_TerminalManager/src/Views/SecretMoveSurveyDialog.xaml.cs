/*
 * Builds a confirmation dialog from a secret survey and a row list: one text line per survey
 * count, an explanation that depends on survey.WillMove, a collapsible list with each row's reason
 * appended, and a confirm button whose label also follows WillMove. The caller reads the choice
 * from DialogResult, which is true for the confirm button and false for Cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Views;

/// <summary>The survey of the passwords stored without a master password, shown before
/// the master password is set: the counts, what will happen to them and the list itself,
/// folded away.</summary>
public partial class SecretMoveSurveyDialog
{
    public SecretMoveSurveyDialog(SecretSurveyView survey, IReadOnlyList<SecretRowInfo> rows)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        Title = LocalizationService.T("Move passwords under the master password");
        HeadText.Text = LocalizationService.T("Move passwords under the master password");
        LeadText.Text = LocalizationService.T("These passwords of this database are stored without a " +
            "master password:");

        // Each survey line becomes its own wrapped TextBlock, so the number of count lines follows
        // whatever SurveyLines yields.
        foreach (var line in SecretMoveText.SurveyLines(survey))
            CountLines.Children.Add(new TextBlock
            {
                Text = line, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4),
                Foreground = (Brush)FindResource("Brush.TextPrimary"),
            });

        ExplainText.Text = survey.WillMove
            ? SecretMoveText.SurveyWillMove(survey)
            : LocalizationService.T("None of these can be moved from this computer. They stay as " +
                "they are and are listed afterwards.");

        ListExpander.Header = LocalizationService.T("Show the list ({0})", rows.Count);
        // With no rows the expander is collapsed entirely instead of showing "(0)".
        ListExpander.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Reasons are keyed by the (Slot, Id) pair, and ToDictionary throws if survey.Rows holds
        // the same pair twice. A row missing from survey.Rows gets an empty reason, which is still
        // passed through SecretMoveText.Reason.
        var reasons = survey.Rows.ToDictionary(r => (r.Slot, r.Id), r => r.Reason);

        // Texts without translation — the list is data, an entry name must not be
        // overwritten by a translation passing through.
        foreach (var row in rows)
        {
            var text = new TextBlock
            {
                Text = SecretMoveText.RowText(row) + " (" +
                    SecretMoveText.Reason(reasons.GetValueOrDefault((row.Slot, row.Id), "")) + ")",
                FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 3),
                Foreground = (Brush)FindResource("Brush.TextMuted"),
            };
            LocalizationService.SetSkip(text, true);
            ListPanel.Children.Add(text);
        }

        CancelBtn.Content = LocalizationService.T("Cancel");
        GoBtn.Content = LocalizationService.T(survey.WillMove ? "Set and move" : "Set Master Password");
        // Focus is moved on Loaded because the button is not yet in a shown window while the
        // constructor runs.
        Loaded += (_, _) => GoBtn.Focus();
    }

    /// <summary>
    /// Setting DialogResult on a window opened with ShowDialog closes it, and ShowDialog returns
    /// this value.
    /// </summary>
    private void Go_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
