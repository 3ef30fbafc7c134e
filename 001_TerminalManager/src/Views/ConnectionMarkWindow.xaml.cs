using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;

namespace TerminalManager.Views;

/// <summary>
/// One window for the whole icon editor: a live preview at the top, then the
/// answers (automatic / OS / icon + colour / none) under one radio group, so only one can
/// apply at a time. The rules live in <see cref="ConnectionMarkEditorState"/>.
/// </summary>
public partial class ConnectionMarkWindow : Window
{
    private readonly ConnectionMarkEditorState _state;
    private readonly string _protocol;
    private bool _syncing;

    public ConnectionMarkWindow(ConnectionMarkValues stored, bool iconUnreadable, string protocol,
        bool osUnreadable = false, bool iconColorUnreadable = false)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        Title = LocalizationService.T("Connection icon");
        TitleText.Text = LocalizationService.T("Connection icon");
        AutomationProperties.SetName(SystemCombo, LocalizationService.T("System"));
        AutomationProperties.SetName(IconGrid, LocalizationService.T("Icon"));
        AutomationProperties.SetName(ColorGrid, LocalizationService.T("Color"));

        _state = new ConnectionMarkEditorState(stored, iconUnreadable, protocol, osUnreadable, iconColorUnreadable);
        _protocol = protocol;

        // Filling the combo does not select an item, but the flag still keeps any selection events
        // raised during setup away from the state.
        _syncing = true;
        foreach (var os in ConnectionMarks.OsNames)
            SystemCombo.Items.Add(SystemItem(os));
        IconGrid.ItemsSource = ConnectionMarks.IconNames.Select(i => new MarkChoice
        { Key = i, Label = ConnectionMarkLabels.Icon(i), Glyph = "mark-" + i }).ToList();
        // The choice without a colour comes first.
        ColorGrid.ItemsSource = new[] { new MarkChoice { Key = "", Label = ConnectionMarkLabels.Color(null) } }
            .Concat(ConnectionMarks.ColorNames.Select(c => new MarkChoice
            { Key = c, Label = ConnectionMarkLabels.Color(c), SwatchKey = "tint-" + c })).ToList();
        _syncing = false;

        // Refresh runs once before the window is shown so the radios, grids and preview start out
        // matching the stored answers.
        Refresh();
        // Focus goes to the radio for the current answer, and the arrow keys then move within the
        // group from there.
        Loaded += delegate { CheckedRadio()?.Focus(); };
    }

    /// <summary>The editor's state.</summary>
    public ConnectionMarkEditorState State => _state;

    /// <summary>The values to save.</summary>
    public ConnectionMarkValues Result => _state.Values;

    /// <summary>Which fields the user answered.</summary>
    public MarkFields Fields => _state.Fields;

    /// <summary>True when an answer differs from what was stored, i.e. there is something to save.</summary>
    public bool Changed => _state.Changed;

    /// <summary>True when the user pressed OK.</summary>
    public bool Accepted { get; private set; }

    /// <summary>
    /// An OS option with its own logo when there is one, so the list reads at a glance;
    /// an option without a logo keeps the plain name.
    /// </summary>
    private static ComboBoxItem SystemItem(string os)
    {
        // This is resolved with the OS alone and nothing marked unreadable, so each list entry
        // shows the logo the system would get by itself. A null spec means the OS has no logo and
        // the icon stays collapsed.
        var spec = ConnectionMarkResolver.Resolve(null, os, null, null, iconUnreadable: false, false);
        var label = ConnectionMarkLabels.System(os);
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(new Icon
        {
            Glyph = spec?.Glyph, ColorKey = spec?.ColorKey, Filled = spec?.Filled ?? false,
            Size = 16, Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center,
            Visibility = spec == null ? Visibility.Collapsed : Visibility.Visible,
        });
        stack.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        var item = new ComboBoxItem { Tag = os, Content = stack };
        // The content is a panel rather than text, so screen readers would otherwise announce no
        // name for the item.
        AutomationProperties.SetName(item, label);
        return item;
    }

    private RadioButton? CheckedRadio() => _state.Mode switch
    {
        MarkMode.System => SystemRadio,
        MarkMode.Icon => IconRadio,
        MarkMode.Cleared => NoMarkRadio,
        _ => AutomaticRadio,
    };

    private void Refresh()
    {
        // Setting IsChecked and SelectedItem below raises Checked and SelectionChanged again. The
        // flag makes those handlers return early so that a refresh cannot feed back into the
        // state.
        _syncing = true;
        try
        {
            AutomaticRadio.IsChecked = _state.Mode == MarkMode.Automatic;
            SystemRadio.IsChecked = _state.Mode == MarkMode.System;
            IconRadio.IsChecked = _state.Mode == MarkMode.Icon;
            NoMarkRadio.IsChecked = _state.Mode == MarkMode.Cleared;
            // FirstOrDefault leaves the combo empty when the state names no system or names one
            // outside OsNames.
            SystemCombo.SelectedItem = SystemCombo.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => (string?)i.Tag == _state.SystemName);
            var choices = IconGrid.Items.OfType<MarkChoice>().ToList();
            // First, not FirstOrDefault, so the state's IconName has to be one of
            // ConnectionMarks.IconNames or this throws. ColorName has the same rule against
            // ColorNames, with null mapped to the "" choice.
            IconGrid.SelectedItem = choices.First(c => c.Key == _state.IconName);
            ColorGrid.SelectedItem = ColorGrid.Items.OfType<MarkChoice>()
                .First(c => c.Key == (_state.ColorName ?? ""));

            // Only the chosen icon takes the chosen colour (gray when none), and only
            // while the icon answer is selected.
            foreach (var c in choices)
                c.TintKey = _state.Mode == MarkMode.Icon && c.Key == _state.IconName
                    ? "tint-" + (_state.ColorName ?? "gray") : null;

            // The unused half of a choice reads as off, not as a choice already made.
            SystemCombo.Opacity = _state.Mode == MarkMode.System ? 1 : 0.55;
            IconPanel.Opacity = _state.Mode == MarkMode.Icon ? 1 : 0.55;
            // While the icon answer is not selected, both grids stay in their resting look,
            // matching the dimmed panel.
            IconGrid.Resting = ColorGrid.Resting = _state.Mode != MarkMode.Icon;
            DetectAgainButton.IsEnabled = _state.CanDetectAgain;

            PreviewMark.Protocol = _protocol;
            PreviewMark.Os = _state.DrawOs;
            PreviewMark.MarkIcon = _state.DrawIcon;
            PreviewMark.MarkIconColor = _state.DrawColor;
            PreviewMark.MarkIconUnreadable = _state.DrawIconUnreadable;
            PreviewMark.MarkOsUnreadable = _state.DrawOsUnreadable;
            // The preview control works out its Spec from the properties set just above, so it is
            // read here only after all of them have been assigned.
            NoPreviewText.Visibility = PreviewMark.Spec == null ? Visibility.Visible : Visibility.Collapsed;

            SummaryText.Text = ConnectionMarkLabels.Describe(
                _state.Values, _state.DrawIconUnreadable, _protocol, _state.DrawOsUnreadable);
        }
        finally { _syncing = false; }
    }

    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        // A radio button turns checked from Refresh as well as from a click, and only the click
        // counts as an answer.
        if (_syncing) return;
        _state.SelectMode(sender == AutomaticRadio ? MarkMode.Automatic
            : sender == SystemRadio ? MarkMode.System
            : sender == IconRadio ? MarkMode.Icon
            : MarkMode.Cleared);
        Refresh();
    }

    private void System_SelectionChanged(object sender, SelectionChangedEventArgs e) => ChooseSystem();

    private void System_DropDownClosed(object? sender, EventArgs e) => ChooseSystem();

    private void ChooseSystem()
    {
        // SelectionChanged fires on every keyboard move through the list, and DropDownClosed also
        // fires when the user closes the list on the item already selected. Both paths go through
        // here, so SelectSystem can run twice for one choice and has to tolerate that.
        if (_syncing || SystemCombo.SelectedItem is not ComboBoxItem { Tag: string os }) return;
        _state.SelectSystem(os);
        Refresh();
    }

    private void IconGrid_Chosen(object? sender, MarkChoice choice)
    {
        _state.SelectIcon(choice.Key);
        Refresh();
    }

    private void ColorGrid_Chosen(object? sender, MarkChoice choice)
    {
        // The grid's no-colour choice carries an empty key, and the state expects null for it. The
        // gray tint in Refresh shows for that null as well.
        _state.SelectColor(choice.Key.Length == 0 ? null : choice.Key);
        Refresh();
    }

    private void DetectAgain_Click(object sender, RoutedEventArgs e)
    {
        _state.DetectAgain();
        Refresh();
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Finish(true);

    private void Cancel_Click(object sender, RoutedEventArgs e) => Finish(false);

    private void Finish(bool ok)
    {
        // Accepted is set before closing, so callers that show the window modelessly can still
        // read the outcome.
        Accepted = ok;
        // Outside a dialog loop, setting DialogResult throws; fall back to a plain close then.
        try { DialogResult = ok; }
        catch (System.InvalidOperationException) { Close(); }
    }
}
