using System.Windows;
using System.Windows.Controls;
using TerminalManager.Controls;
using TerminalManager.Services;

namespace TerminalManager.Views;

/// <summary>
/// Вибір папки для переміщення. Результат — вибраний шлях.
/// </summary>
public partial class MoveToFolderDialog : Window
{
    public string SelectedPath { get; private set; } = "";

    /// <param name="folders">Джерело дерева папок</param>
    /// <param name="current">Поточний шлях — вибраний спочатку</param>
    /// <param name="canSelect">Чи можна вибрати папку з цим шляхом</param>
    public MoveToFolderDialog(FolderPickerSource folders, string? current,
                              Func<string, bool>? canSelect)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        // "(root — top level)" is the label for the root entry. A view-only source is passed
        // through to the picker.
        FolderPick.Load(folders, current, "(root — top level)", null, canSelect, folders.ViewOnly);
    }

    private void Move_Click(object sender, RoutedEventArgs e)
    {
        // The picker's selection is taken as it stands, with no further check here. Setting
        // DialogResult closes the window.
        SelectedPath = FolderPick.SelectedPath;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
