/*
 * Rebuilds the right-click menus of the remote and local file lists every time they open, and
 * handles mouse-driven selection: dragging rows out of a pane, rubber-band selection over empty
 * space, and drops onto the remote list. Remote menu items are passed through PamGated with the
 * PamFileAction they perform; on the local side only Upload and Paste are gated. Drag state works
 * in three steps: a row press records a start point and the rows to carry, the move handler asks
 * TryStartDrag whether the pointer has moved far enough, and the shared button-up handler resets
 * both panes. Rubber-band state (list, start point, base selection, adorner) is set by
 * BeginRubberBand, refreshed by UpdateRubberBand from the move handlers, and torn down by
 * EndRubberBand.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Controls
{
    public partial class SftpFilePanel : UserControl, IDisposable
    {
        /// <summary>
        /// Remote "New" submenu — always available: New folder here, or a new
        /// empty file.
        /// </summary>
        private MenuItem RemoteNewMenu()
        {
            var menu = new MenuItem { Header = LocalizationService.T("New") };
            // Each entry is built by MI and then wrapped by PamGated with the action it would
            // perform, so the session policy decides on it.
            menu.Items.Add(PamGated(MI(LocalizationService.T("New folder"), NewFolder_Click, "F7"),
                PamFileAction.NewFolder));
            menu.Items.Add(PamGated(MI(LocalizationService.T("New file"), NewFile_Click, "Shift+F4"),
                PamFileAction.NewFile));
            return menu;
        }

        /// <summary>Local "New" submenu — same two choices, without policy gating.</summary>
        private MenuItem LocalNewMenu()
        {
            var menu = new MenuItem { Header = LocalizationService.T("New") };
            menu.Items.Add(MI(LocalizationService.T("New folder"), NewFolderLocal_Click, "F7"));
            menu.Items.Add(MI(LocalizationService.T("New file"), NewFileLocal_Click, "Shift+F4"));
            return menu;
        }

        /// <summary>
        /// Gates Paste by the action a paste into this pane would perform;
        /// when there is no such action the item passes through unchanged.
        /// </summary>
        private MenuItem PastePolicyGated(MenuItem item, bool remotePane)
        {
            var action = PasteAction(remotePane);
            // A null action means PasteAction found nothing a paste here would do, so there is no
            // policy to apply.
            if (action == null) return item;
            return PamGated(item, action.Value);
        }

        private void FilesList_ContextMenuOpening(object? sender, ContextMenuEventArgs e)
        {
            var menu = FilesList.ContextMenu;
            // The same ContextMenu instance is reused on every opening, so it is emptied first;
            // without this each right-click would append another full copy of the items.
            menu.Items.Clear();

            // The parent row gets only Open and Paste; none of the file operations below are
            // offered for it.
            if (FilesList.SelectedItem is RemoteEntry selected && selected.IsParent)
            {
                menu.Items.Add(MI(LocalizationService.T("Open"), OpenRemote_Click, "Enter", isDefault: true));
                menu.Items.Add(new Separator());
                menu.Items.Add(PastePolicyGated(MI(LocalizationService.T("Paste"), PasteFiles_Click, "Ctrl+V"), true));
                menu.Items.Add(new Separator());
            }
            else if (FilesList.SelectedItem is RemoteEntry entry)
            {
                // Opening a directory is not gated, while opening a file is gated by
                // PamFileAction.Open.
                menu.Items.Add(entry.IsDirectory
                    ? MI(LocalizationService.T("Open"), OpenRemote_Click, "Enter", isDefault: true)
                    : PamGated(MI(LocalizationService.T("Open"), OpenRemote_Click, "Enter", isDefault: true),
                        PamFileAction.Open));

                if (!entry.IsDirectory)
                {
                    // The Edit submenu exists only for files, and both of its editors are gated by
                    // EditAndReupload.
                    var editHeader = new MenuItem { Header = LocalizationService.T("Edit"), InputGestureText = "F4" };
                    editHeader.Items.Add(PamGated(MI(LocalizationService.T("Internal editor"), EditRemote_Click, "Ctrl+Alt+F4"),
                        PamFileAction.EditAndReupload));
                    editHeader.Items.Add(PamGated(MI(LocalizationService.T("Associated application"), OpenRemote_Click),
                        PamFileAction.EditAndReupload));
                    menu.Items.Add(editHeader);
                }

                menu.Items.Add(PamGated(MI(LocalizationService.T("Download..."), Download_Click, "F5"),
                    PamFileAction.Download));
                // Hidden entirely for PAM governed sessions.
                if (_pam == null)
                {
                    menu.Items.Add(MI(LocalizationService.T("Duplicate..."), DuplicateRemote_Click, "Shift+F5"));
                }
                menu.Items.Add(PamGated(MI(LocalizationService.T("Move To..."), MoveRemote_Click, "Shift+F6"),
                    PamFileAction.Rename));
                menu.Items.Add(new Separator());
                // Cut is given both Rename and MoveRemoteToLocal, the two actions a later paste of
                // the cut entry could turn into.
                menu.Items.Add(PamGated(MI(LocalizationService.T("Cut"), CutFiles_Click, "Ctrl+X"),
                    PamFileAction.Rename, PamFileAction.MoveRemoteToLocal));
                // Copying to the clipboard is gated as a Download.
                menu.Items.Add(PamGated(MI(LocalizationService.T("Copy to clipboard"), CopyFiles_Click, "Ctrl+C"),
                    PamFileAction.Download));
                menu.Items.Add(PastePolicyGated(MI(LocalizationService.T("Paste"), PasteFiles_Click, "Ctrl+V"), true));
                menu.Items.Add(new Separator());
                menu.Items.Add(PamGated(MI(LocalizationService.T("Delete"), Delete_Click, "F8"),
                    PamFileAction.Delete));
                menu.Items.Add(PamGated(MI(LocalizationService.T("Rename"), Rename_Click, "F2"),
                    PamFileAction.Rename));
                menu.Items.Add(new Separator());
                menu.Items.Add(PamGated(MI(LocalizationService.T("Change permissions (chmod)..."), Chmod_Click),
                    PamFileAction.Chmod));
                // The name and path copy items only read the entry, so they are added without
                // gating.
                var namesHeader = new MenuItem { Header = LocalizationService.T("File Names") };
                namesHeader.Items.Add(MI(LocalizationService.T("Copy name to clipboard"), CopyNameRemote_Click, "Ctrl+Shift+C"));
                namesHeader.Items.Add(MI(LocalizationService.T("Copy full path to clipboard"), CopyPathRemote_Click, "Ctrl+Alt+C"));
                menu.Items.Add(namesHeader);
                menu.Items.Add(new Separator());
                menu.Items.Add(MI(LocalizationService.T("Properties"), PropertiesRemote_Click, "F9"));
                menu.Items.Add(new Separator());
            }

            // This is exclusive with the branches above, which add their own Paste, so Paste
            // appears once whichever case applies.
            if (FilesList.SelectedItem == null)
            {
                menu.Items.Add(PastePolicyGated(MI(LocalizationService.T("Paste"), PasteFiles_Click, "Ctrl+V"), true));
                menu.Items.Add(new Separator());
            }

            // New and Refresh are appended in every case, after any selection-specific items.
            menu.Items.Add(RemoteNewMenu());
            menu.Items.Add(new Separator());
            menu.Items.Add(MI(LocalizationService.T("Refresh"), Refresh_Click));
        }

        private void LocalFilesList_ContextMenuOpening(object? sender, ContextMenuEventArgs e)
        {
            var menu = LocalFilesList.ContextMenu;
            menu.Items.Clear();

            if (LocalFilesList.SelectedItem is LocalFileEntry selected && selected.IsParent)
            {
                menu.Items.Add(MI(LocalizationService.T("Open"), OpenLocal_Click, "Enter", isDefault: true));
                menu.Items.Add(new Separator());
                menu.Items.Add(PastePolicyGated(MI(LocalizationService.T("Paste"), PasteFiles_Click, "Ctrl+V"), false));
                menu.Items.Add(new Separator());
            }
            else if (LocalFilesList.SelectedItem is LocalFileEntry entry)
            {
                // Apart from Upload and Paste, the local menu items are added without policy
                // gating.
                menu.Items.Add(MI(LocalizationService.T("Open"), OpenLocal_Click, "Enter", isDefault: true));
                if (!entry.IsDirectory)
                {
                    menu.Items.Add(MI(LocalizationService.T("Edit"), EditLocal_Click, "F4"));
                }
                menu.Items.Add(PamGated(MI(LocalizationService.T("Upload..."), Upload_Click, "F5"),
                    PamFileAction.Upload));
                menu.Items.Add(new Separator());
                menu.Items.Add(MI(LocalizationService.T("Cut"), CutFiles_Click, "Ctrl+X"));
                menu.Items.Add(MI(LocalizationService.T("Copy to clipboard"), CopyFiles_Click, "Ctrl+C"));
                menu.Items.Add(PastePolicyGated(MI(LocalizationService.T("Paste"), PasteFiles_Click, "Ctrl+V"), false));
                menu.Items.Add(new Separator());
                menu.Items.Add(MI(LocalizationService.T("Delete"), DeleteLocal_Click, "F8"));
                menu.Items.Add(MI(LocalizationService.T("Rename"), RenameLocal_Click, "F2"));
                menu.Items.Add(new Separator());
                var namesHeader = new MenuItem { Header = LocalizationService.T("File Names") };
                namesHeader.Items.Add(MI(LocalizationService.T("Copy full path to clipboard"), CopyPathLocal_Click, "Ctrl+Alt+C"));
                menu.Items.Add(namesHeader);
                menu.Items.Add(new Separator());
                menu.Items.Add(MI(LocalizationService.T("Properties"), PropertiesLocal_Click, "F9"));
                menu.Items.Add(new Separator());
            }

            if (LocalFilesList.SelectedItem == null)
            {
                menu.Items.Add(PastePolicyGated(MI(LocalizationService.T("Paste"), PasteFiles_Click, "Ctrl+V"), false));
                menu.Items.Add(new Separator());
            }

            menu.Items.Add(LocalNewMenu());
            menu.Items.Add(new Separator());
            menu.Items.Add(MI(LocalizationService.T("Refresh"), LocalRefresh_Click));
        }

        private void FilesList_PreviewMouseMove(object? sender, MouseEventArgs e)
        {
            // While a rubber band is active on this list, movement only resizes the band and never
            // starts a drag.
            if (_rubberBandList == FilesList)
            {
                UpdateRubberBand(e.GetPosition(FilesList));
                return;
            }
            if (!TryStartDrag(ref _remoteDragStart, e))
            {
                return;
            }

            // The rows recorded at press time win; otherwise the list's current selection is used.
            // Parent rows are filtered out either way.
            var entries = (_remoteDragSelection ?? FilesList.SelectedItems.Cast<RemoteEntry>().ToList())
                .Where(x => !x.IsParent).ToList();
            if (entries.Count == 0)
            {
                return;
            }

            try
            {
                // DoDragDrop does not return until the drop finishes, so the finally block clears
                // the recorded rows only once the drag is over, and the next drag cannot reuse
                // them.
                DragDrop.DoDragDrop(FilesList, DragPayload(RemoteEntriesFormat, entries),
                    DragDropEffects.Copy | DragDropEffects.Move);
            }
            finally
            {
                _remoteDragSelection = null;
            }
        }

        private void LocalFilesList_PreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            SetActivePane(ActivePane.Local);
            // A press on the column header is not a row click and must not
            // start a drag or collapse a multi-selection.
            if (FileListSort.IsInColumnHeader(e.OriginalSource))
            {
                return;
            }
            // A press on a row may start a drag; a press on empty space starts
            // a rubber-band selection.
            if (ItemsControl.ContainerFromElement(LocalFilesList, e.OriginalSource as DependencyObject) is ListViewItem item)
            {
                // The position is taken relative to the root (null), the same reference
                // TryStartDrag uses, so the distance check compares like with like.
                _localDragStart = e.GetPosition(null);
                // Example: three rows selected and the press lands on one of them, so all three,
                // minus the parent row, are recorded. A press on an unselected row, or on the only
                // selected one, records just that row. A row whose DataContext is not a
                // LocalFileEntry records null, and the move handler then falls back to the current
                // selection.
                _localDragSelection = item.IsSelected && LocalFilesList.SelectedItems.Count > 1
                    ? LocalFilesList.SelectedItems.Cast<LocalFileEntry>().Where(x => !x.IsParent).ToList()
                    : item.DataContext is LocalFileEntry hit ? new List<LocalFileEntry> { hit } : null;
                // Pressing inside a multi-selection of rows without Ctrl or
                // Shift must not collapse it, so the whole selection can be
                // dragged. Ctrl/Shift clicks keep the default toggle/range
                // semantics.
                if (item.IsSelected && LocalFilesList.SelectedItems.Count > 1 &&
                    (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == 0)
                {
                    // Marking the event handled stops the ListView's own click handling, so the
                    // row is focused by hand.
                    item.Focus();
                    e.Handled = true;
                }
            }
            else
            {
                BeginRubberBand(LocalFilesList, e);
            }
        }

        private void LocalFilesList_PreviewMouseMove(object? sender, MouseEventArgs e)
        {
            if (_rubberBandList == LocalFilesList)
            {
                UpdateRubberBand(e.GetPosition(LocalFilesList));
                return;
            }
            if (!TryStartDrag(ref _localDragStart, e))
            {
                return;
            }

            var entries = (_localDragSelection ?? LocalFilesList.SelectedItems.Cast<LocalFileEntry>().ToList())
                .Where(x => !x.IsParent).ToList();
            if (entries.Count == 0)
            {
                return;
            }

            try
            {
                DragDrop.DoDragDrop(LocalFilesList, DragPayload(LocalEntriesFormat, entries),
                    DragDropEffects.Copy | DragDropEffects.Move);
            }
            finally
            {
                _localDragSelection = null;
            }
        }

        private void BeginRubberBand(ListView list, MouseButtonEventArgs e)
        {
            // Any band left over, for example after a missed release, is torn down first.
            EndRubberBand();
            list.Focus();
            _rubberBandList = list;
            _rubberBandStart = e.GetPosition(list);
            // With Ctrl held, the current selection becomes the base that the band adds to;
            // without Ctrl, the band starts from nothing.
            _rubberBandBaseSelection = Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
                ? list.SelectedItems.Cast<object>().ToHashSet()
                : new HashSet<object>();
            // An empty base, either without Ctrl or with Ctrl but nothing selected, clears the
            // list so that only rows the band touches end up selected.
            if (_rubberBandBaseSelection.Count == 0)
            {
                list.UnselectAll();
            }
            // The adorner only draws the band; if the list has no adorner layer, selection still
            // works without the visual.
            var layer = AdornerLayer.GetAdornerLayer(list);
            if (layer != null)
            {
                _rubberBandAdorner = new RubberBandAdorner(list, _rubberBandStart);
                layer.Add(_rubberBandAdorner);
            }
            // Capturing the mouse keeps move and release events coming even after the pointer
            // leaves the list.
            list.CaptureMouse();
            e.Handled = true;
        }

        private void UpdateRubberBand(Point current)
        {
            var list = _rubberBandList;
            // If the button is no longer down, the release was never seen, so the band ends here
            // instead.
            if (list == null || Mouse.LeftButton != MouseButtonState.Pressed)
            {
                EndRubberBand();
                return;
            }
            _rubberBandAdorner?.Update(current);
            // Rect built from two corners normalizes any drag direction, so dragging up-left works
            // the same as dragging down-right.
            var rect = new Rect(_rubberBandStart, current);
            for (int i = 0; i < list.Items.Count; i++)
            {
                // Only rows that have a generated container are tested; rows without one keep
                // their selection unchanged.
                if (list.ItemContainerGenerator.ContainerFromIndex(i) is ListViewItem item)
                {
                    var bounds = item.TransformToAncestor(list)
                        .TransformBounds(new Rect(item.RenderSize));
                    // Example: row A is in the base set and row B is not. A stays selected even
                    // outside the band, while B is selected only while the band overlaps it.
                    item.IsSelected = rect.IntersectsWith(bounds) ||
                        _rubberBandBaseSelection.Contains(list.Items[i]);
                }
            }
        }

        private void FileList_PreviewMouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
        {
            // One handler serves both lists, so the drag state of both panes is reset.
            _localDragStart = _remoteDragStart = null;
            _remoteDragSelection = null;
            _localDragSelection = null;
            if (_rubberBandList != null)
            {
                // A running rubber band ends with the button release.
                EndRubberBand();
                e.Handled = true;
            }
        }

        private void EndRubberBand()
        {
            // Capture is released only if this list still holds it, so capture owned by another
            // element is left alone.
            if (_rubberBandList != null && Mouse.Captured == _rubberBandList)
            {
                _rubberBandList.ReleaseMouseCapture();
            }
            if (_rubberBandAdorner != null)
            {
                AdornerLayer.GetAdornerLayer(_rubberBandAdorner.AdornedElement)?.Remove(_rubberBandAdorner);
            }
            _rubberBandList = null;
            _rubberBandAdorner = null;
            // The set is emptied so that a later band started without Ctrl does not inherit old
            // base rows.
            _rubberBandBaseSelection.Clear();
        }

        /// <summary>
        /// The start point is passed by reference: once the threshold is crossed it is set to null,
        /// so one press starts at most one drag.
        /// </summary>
        private static bool TryStartDrag(ref Point? start, MouseEventArgs e)
        {
            if (start == null || e.LeftButton != MouseButtonState.Pressed)
            {
                return false;
            }
            var point = e.GetPosition(null);
            // The pointer must move at least 6 units on either axis. Example: start (100,100) and
            // pointer at (104,105) gives false, while pointer at (107,100) gives true.
            if (Math.Abs(point.X - start.Value.X) < 6 && Math.Abs(point.Y - start.Value.Y) < 6)
            {
                return false;
            }
            start = null;
            return true;
        }

        private async void FilesList_Drop(object sender, DragEventArgs e)
        {
            // The drop highlight is cleared first, so it also goes away on the early returns
            // below.
            ClearDropTarget();
            // No drop without a live connection.
            if (!IsRemoteConnected)
            {
                return;
            }
            // Panel payloads are honored only when this panel set them itself.
            if (e.Data.GetDataPresent(RemoteEntriesFormat) || e.Data.GetDataPresent(LocalEntriesFormat))
            {
                if (!IsOwnDrag(e.Data))
                {
                    return;
                }
            }
            // A drop on a remote folder row targets that folder, other drop
            // points stay the current directory. Ctrl copies remote entries
            // instead of moving them; Shift moves uploaded local entries.
            var target = DropRemoteDirectory(e) ?? _currentPath;
            bool forceMove = e.KeyStates.HasFlag(DragDropKeyStates.ShiftKey);
            bool control = e.KeyStates.HasFlag(DragDropKeyStates.ControlKey);
            // Panel formats are checked before FileDrop, so a drag between the panels is handled
            // as panel entries. The Ctrl flag selects copy instead of move for remote entries.
            if (e.Data.GetDataPresent(RemoteEntriesFormat))
            {
                try
                {
                    await MoveOrCopyRemoteEntriesAsync(
                        (List<RemoteEntry>)e.Data.GetData(RemoteEntriesFormat), target, control);
                }
                catch (Exception ex)
                {
                    SetStatusError(LocalizationService.T("Remote operation failed: {0}", RemoteError(ex)));
                    // The dialog names the operation that failed, Copy or Move to match the Ctrl
                    // flag, with the current directory as source and the drop folder as target.
                    ShowStandaloneError(control ? "Copy" : "Move", _currentPath, target, ex, true);
                }
            }
            else if (e.Data.GetDataPresent(LocalEntriesFormat))
            {
                // Shift turns this upload into a move of the local entries.
                await UploadEntriesAsync((List<LocalFileEntry>)e.Data.GetData(LocalEntriesFormat), true,
                    target, forceMove);
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Paths dropped from outside the panel become LocalFileEntry values, each one
                // flagged as a directory if a directory exists at that path. forceMove is always
                // false here, so Shift has no effect on these drops.
                await UploadEntriesAsync(
                    ((string[])e.Data.GetData(DataFormats.FileDrop)).Select(p => new LocalFileEntry(p, Directory.Exists(p))).ToList(),
                    true, target, false);
            }
        }
    }
}
