/*
 * Builds a dark card, hidden until shown, holding an indeterminate progress bar above centred,
 * wrapping white status text, and exposes that text through Text. Setting Text changes only the
 * TextBlock and leaves the card's visibility alone.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
namespace TerminalManager.Controls;

/// <summary>
/// The dark card the progress overlay shows behind a slow operation: the
/// current stage text and an indeterminate bar.
/// </summary>
internal sealed class StageCard : Border
{
    private readonly TextBlock _text = new()
    {
        FontSize = 13,
        TextAlignment = TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(24, 14, 24, 0),
        Foreground = Brushes.White
    };

    public StageCard()
    {
        Background = new SolidColorBrush(Color.FromRgb(20, 20, 22));
        // Collapsed until first shown.
        Visibility = Visibility.Collapsed;
        // Polite live setting lets screen readers announce each new stage text without
        // interrupting what they are reading.
        System.Windows.Automation.AutomationProperties.SetLiveSetting(_text, System.Windows.Automation.AutomationLiveSetting.Polite);
        var bar = new System.Windows.Controls.ProgressBar { IsIndeterminate = true, Width = 240, Height = 4 };
        IndeterminateBar.PauseWhileMinimized(bar);
        Child = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { bar, _text }
        };
    }

    public string Text
    {
        get => _text.Text;
        // Writes straight through to the TextBlock; showing or hiding the card is left to whoever
        // sets Visibility.
        set => _text.Text = value;
    }
}
