using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using TerminalManager.Models;

namespace TerminalManager.Views;

public partial class MainWindow
{
    private void GroupHeader_Click(object sender, MouseButtonEventArgs e)
    {
        // select on press; the expand toggle happens on release (GroupHeader_Up)
        if (sender is not FrameworkElement fe || fe.DataContext is not ClientGroup g) return;
        SelectFolderGroup(g);
        _headerPressed = g;
    }

    /// <summary>Toggle the folder on release when it is the one that was pressed.</summary>
    private void GroupHeader_Up(object sender, MouseButtonEventArgs e)
    {
        // Clearing on every release stops a later release from toggling a folder from an older
        // press.
        var pressed = _headerPressed;
        _headerPressed = null;
        // The toggle happens only when press and release land on the same folder instance, so
        // dragging off a header does not expand another folder.
        if (sender is FrameworkElement { DataContext: ClientGroup g } && ReferenceEquals(g, pressed))
            g.IsExpanded = !g.IsExpanded;
    }

    /// <summary>Open the connection page listing this folder's items.</summary>
    private void SelectFolderGroup(ClientGroup g)
    {
        _vm.SelectedClient = null;
        _vm.SelectedCredential = null;
        // A group without a name is selected under an empty string.
        _vm.SetSelectedClientGroup(g.Name ?? "");
    }

    private void GroupHeader_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not ClientGroup g) return;
        var menu = ConnectionFolderMenu(g);
        // With no menu for this folder, the click is left unhandled.
        if (menu == null) return;
        menu.PlacementTarget = fe;
        menu.Placement = PlacementMode.MousePoint;
        menu.IsOpen = true;
        // Marking the event handled stops the right-click from also reaching parent handlers.
        e.Handled = true;
    }
}
