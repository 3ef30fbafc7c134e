using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;

namespace TerminalManager.Views;

/// The explorer selection's "color folder" window: says what folder, previews the
/// color on a folder icon, offers the palette colors (+ none) and also shows the
/// inherited color so the user sees what the folder will actually paint.
/// Nothing is written here; the caller saves after OK.
public partial class FolderColorWindow : Window
{
    private readonly FolderColorInfo _info;
    private string? _chosen;
    private bool _syncing;

    public FolderColorWindow(string folderPath, FolderColorInfo info)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        Title = LocalizationService.T("Folder color");
        TitleText.Text = LocalizationService.T("Folder color");
        AutomationProperties.SetName(ColorGrid, LocalizationService.T("Folder color"));
        FolderText.Text = folderPath;
        FolderText.ToolTip = folderPath;
        _info = info;
        // Starts at the folder's own color; null means it has none and the inherited color
        // applies.
        _chosen = info.Own;

        // Setting ItemsSource can make the grid report a choice; the flag keeps that from
        // overwriting _chosen.
        _syncing = true;
        ColorGrid.ItemsSource = ConnectionMarks.ColorNames.Select(c =>
            new MarkChoice { Key = c, Label = ConnectionMarkLabels.Color(c), SwatchKey = "tint-" + c })
            .Prepend(new MarkChoice { Key = "", Label = ConnectionMarkLabels.Color(null) })
            .ToList();
        _syncing = false;
        Refresh();
    }

    /// What to save — an existing palette name, or null for no color.
    public string? Color => _chosen;

    /// Whether the chosen color differs from the folder's own.
    public bool Changed => !string.Equals(_chosen, _info.Own, StringComparison.Ordinal);
    /// True when OK was pressed.
    public bool Accepted { get; private set; }

    private void Refresh()
    {
        _syncing = true;
        try
        {
            // First throws if _chosen is not one of the palette keys, so Own must be a palette
            // name or null.
            ColorGrid.SelectedItem = ColorGrid.Items.OfType<MarkChoice>()
                .First(c => c.Key == (_chosen ?? ""));

            // The preview shows the folder tint: its own color, else the inherited
            // one — so the user sees what THIS folder will look like.
            string? preview = _chosen ?? _info.Inherited;
            // With no own and no inherited color the icon shows untinted.
            PreviewFolder.ColorKey = preview is null ? null : "tint-" + preview;

            // Status: the folder's own color, otherwise the inherited or absence
            // state — so the user sees what applies here.
            StatusText.Text = _chosen is not null
                ? LocalizationService.T("This folder's own color: {0}", ConnectionMarkLabels.Color(_chosen))
                : _info.Inherited is not null
                    ? LocalizationService.T("No color of its own. Inherited from {0}: {1}",
                        _info.InheritedFrom ?? "", ConnectionMarkLabels.Color(_info.Inherited))
                    : LocalizationService.T("No color");
        }
        finally { _syncing = false; }
    }

    private void ColorGrid_Chosen(object sender, MarkChoice choice)
    {
        // Ignores selection echoes raised while Refresh sets SelectedItem, which would otherwise
        // loop.
        if (_syncing) return;
        // The "no color" entry maps back to null so Changed compares equal to a folder without an
        // own color.
        _chosen = choice.Key.Length == 0 ? null : choice.Key;
        Refresh(); // the preview updates; NOTHING is written yet (OK is the commit)
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Finish(true);
    private void Cancel_Click(object sender, RoutedEventArgs e) => Finish(false);
    private void Finish(bool ok)
    {
        Accepted = ok;
        // Setting DialogResult throws unless the window was opened with ShowDialog; Accepted still
        // records the answer for the caller.
        try { DialogResult = ok; }
        catch (InvalidOperationException) { Close(); } // shown non-modally (no owner)
    }
}
