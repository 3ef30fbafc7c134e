/*
 * Shows every stored snippet in a list, loads the picked one into the editor boxes, and lets users
 * with the manage right insert, update or delete snippets through the database service. Editor
 * state lives in two fields: _selected follows the list selection, and _isNew marks an unsaved new
 * snippet from New_Click until a save succeeds. Reload re-reads all snippets, reselects one by Id
 * and then refreshes which panels are shown. Catalog change notifications lead to the same Reload
 * on the dispatcher, unless the editor holds unsaved edits.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Views
{
    /// <summary>
    /// Snippet manager — a modal. Everyone can browse and use the snippets; only an
    /// administrator (or a user with the dedicated right) can create, edit or delete them (the whole
    /// editing side collapses to a read-only view otherwise).
    /// </summary>
    public partial class SnippetsWindow : Window
    {
        private readonly DatabaseService _db;
        /// <summary>
        /// Read once in the constructor, so a rights change takes effect only in a newly opened
        /// window.
        /// </summary>
        private readonly bool            _canManage;
        /// <summary>
        /// Null both when nothing is selected and while a new snippet is being typed.
        /// </summary>
        private Snippet?                 _selected;
        private bool                     _isNew;

        public SnippetsWindow(DatabaseService db)
        {
            InitializeComponent();
            Icon = AppIcon.Default;
            _db           = db;
            _canManage    = db.CanManageSnippets();

            Localize();

            if (!_canManage)
            {
                ReadOnlyNote.Visibility = Visibility.Visible;
                NewBtn.Visibility       = SaveBtn.Visibility = DeleteBtn.Visibility = Visibility.Collapsed;
                // Read-only users can still select snippets and copy commands, because only the
                // editing controls are disabled here.
                NameBox.IsReadOnly = GroupBox.IsReadOnly = CommandBox.IsReadOnly = DescriptionBox.IsReadOnly = true;
            }

            Reload();

            // Another client changed the catalog. Following it is safe only while the editor
            // holds no typed-but-unsaved content.
            _db.CatalogChanged += OnCatalogChanged;
            // Detaches the handler on close; otherwise the service would keep calling into a
            // closed window.
            Closed += (_, _) => _db.CatalogChanged -= OnCatalogChanged;
        }

        private void OnCatalogChanged()
        {
            // BeginInvoke queues the refresh on the window's dispatcher, so the controls are
            // touched on the UI thread whatever thread raised the event.
            Dispatcher.BeginInvoke(() =>
            {
                if (!IsLoaded || EditorDirty())
                    return;
                // Reselects the current snippet by Id. If another client deleted it,
                // FirstOrDefault yields null and the selection is cleared.
                Reload(_selected?.Id);
            });
        }

        /// <summary>True when the editor holds typed content a refresh must not clobber.</summary>
        private bool EditorDirty()
        {
            // A new snippet counts as dirty even while its boxes are still empty, so a refresh
            // never discards it.
            if (_isNew)
                return true;
            if (_selected is null)
                return false;
            // Trimmed box text is compared with stored values, and null Group or Description
            // counts as "". For example, Group null with a box holding "  " is not dirty.
            return NameBox.Text.Trim()  != _selected.Name ||
                   CommandBox.Text.Trim() != _selected.Command ||
                   GroupBox.Text.Trim()  != (_selected.Group ?? "") ||
                   DescriptionBox.Text.Trim() != (_selected.Description ?? "");
        }

        private void Localize()
        {
            Title              = LocalizationService.T("Command snippets");
            TitleText.Text     = LocalizationService.T("Command snippets");
            SubtitleText.Text  = LocalizationService.T("Saved commands you can send to a terminal in one click. Use {placeholders} for values asked at send time (e.g. systemctl status {service}).");
            ReadOnlyNote.Text  = LocalizationService.T("You can view and use snippets. Only an administrator (or a user allowed to manage snippets) can add or change them.");
            NewBtn.Content     = LocalizationService.T("+ New snippet");
            SaveBtn.Content    = LocalizationService.T("Save");
            DeleteBtn.Content  = LocalizationService.T("Delete");
            CopyBtn.Content    = LocalizationService.T("Copy command");
            EmptyHint.Text     = LocalizationService.T("Select a snippet, or add a new one.");
        }

        private void Reload(int? selectId = null)
        {
            var all = _db.GetAllSnippets();
            SnippetList.ItemsSource = all;
            if (selectId.HasValue)
                SnippetList.SelectedItem = all.FirstOrDefault(s => s.Id == selectId.Value);
            UpdateEditorVisibility();
        }

        private void SnippetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When the selection becomes null, the boxes keep their old text; only
            // UpdateEditorVisibility hides them.
            _selected = SnippetList.SelectedItem as Snippet;
            if (_selected is not null)
            {
                NameBox.Text        = _selected.Name;
                GroupBox.Text       = _selected.Group ?? "";
                CommandBox.Text     = _selected.Command;
                DescriptionBox.Text = _selected.Description ?? "";
            }
            UpdateEditorVisibility();
        }

        private void UpdateEditorVisibility()
        {
            // A new, unsaved snippet shows the editor only for users who can manage; read-only
            // users need a selection.
            var show   = _selected is not null || (_canManage && _isNew);
            EditorGrid.Children[0].Visibility   = show ? Visibility.Visible : Visibility.Collapsed;
            EmptyHint.Visibility  = show ? Visibility.Collapsed : Visibility.Visible;
            DeleteBtn.IsEnabled   = _selected is not null && _canManage;
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            SnippetList.SelectedItem = null;
            _selected   = null;
            _isNew      = true;
            NameBox.Text = GroupBox.Text = CommandBox.Text = DescriptionBox.Text = "";
            UpdateEditorVisibility();
            NameBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var name    = NameBox.Text.Trim();
            var command = CommandBox.Text.Trim();
            // Validation runs on trimmed text, so a name or command made only of spaces is
            // rejected.
            if (name.Length == 0 || command.Length == 0)
            {
                AppDialog.Show(LocalizationService.T("Enter a name and a command."),
                               LocalizationService.T("Validation"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // An existing snippet is edited in place on the object from the list; Id 0 later
            // selects insert instead of update.
            var snip = _selected ?? new Snippet();
            snip.Name        = name;
            snip.Command     = command;
            // A blank or whitespace-only group or description is stored as null, which matches how
            // EditorDirty compares them.
            snip.Group       = string.IsNullOrWhiteSpace(GroupBox.Text) ? null : GroupBox.Text.Trim();
            snip.Description = string.IsNullOrWhiteSpace(DescriptionBox.Text) ? null : DescriptionBox.Text.Trim();

            try
            {
                if (snip.Id == 0) _db.InsertSnippet(snip);
                else              _db.UpdateSnippet(snip);
            }
            catch (Exception ex)
            {
                // A refused save keeps the typed content for a retry or a copy.
                AppDialog.Show(ex.Message, LocalizationService.T("Error"),
                               MessageBoxButton.OK, MessageBoxImage.Error);
                // After a failed update the list is reloaded from the store and the typed content
                // is put back in the boxes; a failed insert has no Id yet, so the typed content
                // stays in the boxes as is.
                if (snip.Id != 0)
                {
                    // The typed text is captured first because Reload's reselection overwrites the
                    // boxes with the stored values.
                    var typed = (NameBox.Text, GroupBox.Text, CommandBox.Text, DescriptionBox.Text);
                    Reload(snip.Id);
                    (NameBox.Text, GroupBox.Text, CommandBox.Text, DescriptionBox.Text) = typed;
                }
                return;
            }
            // Clearing _isNew hands dirtiness and visibility back to the selection.
            _isNew = false;
            Reload(snip.Id);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (_selected is null) return;
            var answer = AppDialog.Show(LocalizationService.T("Delete the snippet \"{0}\"?", _selected.Name),
                                        LocalizationService.T("Delete"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Any answer but Yes, including closing the dialog, leaves the snippet in place.
            if (answer != MessageBoxResult.Yes) return;
            try
            {
                _db.DeleteSnippet(_selected.Id);
            }
            catch (Exception ex)
            {
                AppDialog.Show(ex.Message, LocalizationService.T("Error"),
                               MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Reload without an Id leaves nothing selected, so the empty hint shows again.
            _selected = null;
            Reload();
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Copies the box text untrimmed, exactly as it is displayed.
            if (!string.IsNullOrEmpty(CommandBox.Text))
            {
#pragma warning disable CA1031 // copy is convenience, not critical
                try
                {
                    // Any clipboard failure is swallowed, and the copy then fails silently.
                    ClipboardHelper.SetText(CommandBox.Text, true);
                }
                catch { /* ignore */ }
#pragma warning restore CA1031
            }
        }
    }
}
