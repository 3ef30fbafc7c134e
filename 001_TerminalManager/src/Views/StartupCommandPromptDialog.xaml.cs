namespace TerminalManager.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TerminalManager.Localization;
using TerminalManager.Services;

/// <summary>
/// Asks before a connection command runs after login. The user can cancel
/// the connection, skip the command this time, or run it and remember the
/// answer.
/// </summary>
public partial class StartupCommandPromptDialog : Window
{
    /// <summary>
    /// Stays Cancel unless Run or Skip is clicked, so closing the window any other way, including
    /// Escape through the cancel button, reads as a cancelled connection.
    /// </summary>
    public StartupCommandAnswer Answer { get; private set; } = StartupCommandAnswer.Cancel;

    /// <summary>
    /// <paramref name="connectionNames"/> lists every connection the command
    /// would run on, so one answer can cover a group.
    /// </summary>
    public StartupCommandPromptDialog(string command, IReadOnlyList<string> connectionNames)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(connectionNames);
        InitializeComponent();
        Icon = AppIcon.Default;
        Localize(connectionNames.Count);
        // Each name goes through ConnectionRoutingPins.SafeForDisplay before it is joined and
        // shown.
        NameText.Text = string.Join(", ", connectionNames.Select(ConnectionRoutingPins.SafeForDisplay));
        CommandBox.Text = command;
        // The handler removes itself after its first pass with a real width, and Closed detaches
        // it as well in case the window closes before that pass.
        LayoutUpdated += WidenForTheAnswers;
        Closed += (_, _) => LayoutUpdated -= WidenForTheAnswers;
    }

    /// <summary>
    /// Once the answer row has a real width, widens the window by as much
    /// as the buttons overrun it, so they fit on one line.
    /// </summary>
    void WidenForTheAnswers(object? sender, EventArgs e)
    {
        var answers = (FrameworkElement)CancelBtn.Parent;
        var body = (Border)answers.Parent;
        double content = body.ActualWidth - body.Padding.Left - body.Padding.Right;
        // Padding is 16 on each side here, so a 480 wide body leaves 448 for the buttons.
        if (content <= 0)
        {
            return; // nothing shown yet; a later pass has to measure
        }
        LayoutUpdated -= WidenForTheAnswers;
        // Measured with unlimited width, the wrap panel reports one line of buttons rather than
        // its wrapped size.
        answers.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // The 16 is slack on top of the row's own width, e.g. a row wanting 470 in 448 of room
        // gives an overrun of 38.
        double overrun = answers.DesiredSize.Width + 16d - content;
        // Let the row be measured again against its real width.
        answers.InvalidateMeasure();
        if (overrun <= 0)
        {
            return;
        }
        Width += overrun;
        // Keep the wider dialog centred where it was.
        if (!double.IsNaN(Left))
        {
            // Half the extra width goes to the left, e.g. 38 wider moves Left by 19. Left is NaN
            // until the window has been placed.
            Left -= overrun / 2;
        }
    }

    void Localize(int connections)
    {
        Title = LocalizationService.T("Command after login");
        TitleText.Text = connections > 1
            ? LocalizationService.T("These connections run a command after login:")
            : LocalizationService.T("This connection runs a command after login:");
        BodyText.Text = LocalizationService.T(
            "Anyone allowed to edit this connection can change this command, and it runs with your rights. Your answer is remembered on this computer until the command changes.");
        CancelBtn.Content = LocalizationService.T("Cancel the connection");
        SkipBtn.Content = LocalizationService.T("Skip this time");
        RunBtn.Content = LocalizationService.T("Run and remember");
    }

    void Run_Click(object sender, RoutedEventArgs e)
    {
        Answer = StartupCommandAnswer.Always;
        DialogResult = true;
        Close();
    }

    void Skip_Click(object sender, RoutedEventArgs e)
    {
        Answer = StartupCommandAnswer.Skip;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Answer is left at Cancel.
    /// </summary>
    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
