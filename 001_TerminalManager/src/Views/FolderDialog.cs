using System;
using System.Windows;
using System.Windows.Input;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Views;

/// Small dialog to add or rename a folder: a name, and for a new folder an optional
/// PARENT FOLDER, chosen in a tree you drill into (no text path). The parent
/// control shows only for a new folder (legacy callers pass none).
public partial class FolderDialog : Window
{
    /// <summary>
    /// Fixed at construction; ParentPath is set from the picker only when the picker was loaded.
    /// </summary>
    private readonly bool _hasParentPicker;
    public string FolderName { get; private set; } = "";
    /// The chosen parent folder's path, or "" for the top level (only meaningful when a
    /// parent picker was shown).
    public string ParentPath { get; private set; } = "";

    public FolderDialog(string title, string label, string initialName = "")
        : this(title, label, initialName, null, null) { }

    /// parents/currentParent: optional parent-folder picker (a FolderPickerSource and
    /// the parent to start at). editedPath: the folder being renamed/moved (excluded
    /// from its own subtree as a parent). canSelect: disables a non-selectable folder.
    public FolderDialog(string title, string label, string initialName,
        FolderPickerSource? parents, string? currentParent, string? editedPath = null,
        Func<string, bool>? canSelect = null)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        Title = LocalizationService.T(title);
        TitleText.Text = LocalizationService.T(title);
        NameLabel.Text = LocalizationService.T(label);
        NameBox.Text = initialName;

        if (parents is not null)
        {
            _hasParentPicker = true;
            ParentLabel.Text = LocalizationService.T("Parent folder");
            // Passing editedPath lets the picker leave out the folder itself and its subtree, so a
            // folder cannot become its own parent.
            ParentPick.Load(parents, currentParent, "(root — top level)",
                editedPath, canSelect, null);
            ParentPanel.Visibility = Visibility.Visible;
        }

        // Focus is deferred to Loaded because the text box cannot take keyboard focus before the
        // window is shown.
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    private void NameBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter saves from the name box; Handled stops the key from also reaching the window's
        // default handling.
        if (e.Key == Key.Enter)
        {
            Save();
            e.Handled = true;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e) => Save();

    /// Validate the typed name: the name to save, or null with the error message.
    /// The rule lives in `FolderNameRules`.
    internal static (string? Name, string Error) Typed(string? text) =>
        FolderNameRules.TypedLevel(text);

    private void Save()
    {
        var (name, error) = Typed(NameBox.Text);
        // A null name means the text failed FolderNameRules; the dialog stays open with the
        // message and nothing is set.
        if (name is null)
        {
            ShowError(error);
            return;
        }
        FolderName = name;
        // Without a picker ParentPath stays "", the top level.
        if (_hasParentPicker) ParentPath = ParentPick.SelectedPath;
        // Setting DialogResult closes a modal dialog, so no separate Close is needed here.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = FolderNameRules.Text(message);
        ErrorText.Visibility = Visibility.Visible;
    }
}
