/*
 * Builds one labelled text box per snippet placeholder and, when Send is pressed, copies each
 * box's text into Values keyed by the placeholder name. The first box gets focus on load. Cancel
 * closes the dialog without filling Values, so it stays empty.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using TerminalManager.Controls;
using TerminalManager.Localization;

namespace TerminalManager.Views;

public partial class SnippetFillDialog : Window
{
    /// <summary>
    /// Maps each placeholder name to its input box. A repeated name adds a second label and box to
    /// the panel, but the entry here then points at the last box only.
    /// </summary>
    private readonly Dictionary<string, TextBox> _boxes = new();

    public Dictionary<string, string> Values { get; } = new();

    public SnippetFillDialog(string snippetName, IReadOnlyList<string> placeholders)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        Title = LocalizationService.T("Fill in values");
        TitleText.Text = snippetName;
        SubtitleText.Text = LocalizationService.T("Enter the values used in this snippet, then send it.");
        CancelBtn.Content = LocalizationService.T("Cancel");
        OkBtn.Content = LocalizationService.T("Send");

        foreach (var ph in placeholders)
        {
            FieldsPanel.Children.Add(new TextBlock
            {
                Text = ph,
                Foreground = (System.Windows.Media.Brush)Application.Current.Resources["Brush.TextMuted"],
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 4)
            });
            var box = new TextBox { Margin = new Thickness(0, 0, 0, 12) };
            _boxes[ph] = box;
            FieldsPanel.Children.Add(box);
        }

        Loaded += (_, _) =>
        {
            // With no placeholders there is no box to focus. Otherwise the box the enumerator
            // yields first receives focus.
            if (_boxes.Count > 0)
            {
                var first = _boxes.Values.GetEnumerator();
                first.MoveNext();
                first.Current.Focus();
            }
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Values is filled only here. For a repeated placeholder, only the last box's text is
        // stored.
        foreach (var kvp in _boxes)
            Values[kvp.Key] = kvp.Value.Text;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
