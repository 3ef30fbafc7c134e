/*
 * Lets the user pick one import source, parses it into an ImportResult, shows the found
 * connections and credentials as two checkable folder trees, and hands back only the ticked items.
 * Source_Click runs the file or folder picker for the chosen source on the UI thread and gets back
 * either a deferred parse, which it runs on the thread pool, or an already finished result from a
 * vault dialog. LoadResult then rebuilds both trees from scratch and records every leaf in a flat
 * list. Import_Click reads that list to build Result and closes the window with DialogResult true.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TerminalManager.Converters;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Views
{
    using System.Collections.ObjectModel;
    using System.ComponentModel;

    public partial class ImportWindow : Window
    {
        /// <summary>
        /// Root nodes of the connection tree. The constructor binds this instance to ConnTree once,
        /// so later loads must mutate it rather than replace it.
        /// </summary>
        private readonly ObservableCollection<ImportNode> _connRoots = new();
        /// <summary>
        /// Root nodes of the credential tree, bound to CredTree the same way as the connection
        /// roots.
        /// </summary>
        private readonly ObservableCollection<ImportNode> _credRoots = new();
        /// <summary>
        /// Every leaf of both trees in one flat list, whatever folder it sits in, so selection can
        /// be read without walking the folders.
        /// </summary>
        private readonly List<ItemNode> _leaves = new();
        /// <summary>
        /// Injected loader for backup files, awaited on the UI thread rather than run through
        /// Task.Run like the other sources.
        /// </summary>
        private readonly Func<string, System.Threading.Tasks.Task<ImportService.ImportResult>> _backupLoader;
        /// <summary>
        /// True while a source is being picked or read; it makes a second source click do nothing
        /// until the first one finishes.
        /// </summary>
        private bool _reading;
        /// <summary>
        /// The last loaded result, or null before any load and after Clear. Import_Click does
        /// nothing while it is null.
        /// </summary>
        private ImportService.ImportResult? _loaded;

        /// <summary>
        /// Set only by Import_Click, just before the window closes with DialogResult true.
        /// </summary>
        public ImportService.ImportResult? Result { get; private set; }

        public ImportWindow(Func<string, System.Threading.Tasks.Task<ImportService.ImportResult>> backupLoader)
        {
            _backupLoader = backupLoader;
            InitializeComponent();
            Localize();
            ConnTree.ItemsSource = _connRoots;
            CredTree.ItemsSource = _credRoots;
        }

        // XAML strings are inline English keys; this rebinds them to the active UI language.
        private void Localize()
        {
            Title = LocalizationService.T("Import connections");
        }

        /// <summary>
        /// The clicked button's Tag must hold the name of an ImportService.Source member; an
        /// unparsable tag, or a load still in progress, returns before _reading is set.
        /// </summary>
        private async void Source_Click(object sender, RoutedEventArgs e)
        {
            if (!Enum.TryParse<ImportService.Source>((string)((Button)sender).Tag, out var source) || _reading)
                return;
            _reading = true;

            try
            {
                // A null loader means the user cancelled a picker or a vault dialog, and the
                // method returns quietly.
                Func<ImportService.ImportResult>? loader;
                switch (source)
                {
                    case ImportService.Source.BraromexBackup:
                        // Backup and vault sources finish their work here on the UI thread, so
                        // Ready wraps the finished result in a delegate that Task.Run only has to
                        // return.
                        loader = Ready(await LoadBraromexBackup());
                        break;
                    case ImportService.Source.SshConfig:
                        // Picker-based sources return a delegate that captures the chosen path,
                        // and the actual parse runs later on the thread pool.
                        loader = LoadSshConfig();
                        break;
                    case ImportService.Source.Putty:
                        loader = () => ImportService.ImportPutty();
                        break;
                    case ImportService.Source.RdpFolder:
                        loader = LoadRdpFolder();
                        break;
                    case ImportService.Source.VncFolder:
                        loader = LoadVncFolder();
                        break;
                    case ImportService.Source.WinScp:
                        loader = LoadFile("WinSCP (*.ini)|*.ini", ImportService.ImportWinScp);
                        break;
                    case ImportService.Source.MRemoteNg:
                        loader = LoadMRemoteNg();
                        break;
                    case ImportService.Source.RdmCsv:
                        loader = LoadFile(LocalizationService.T("RDM EntryList CSV") + "|*.csv", ImportService.ImportRdmCsv);
                        break;
                    case ImportService.Source.RoyalTsJson:
                        loader = LoadFile(LocalizationService.T("Royal TS JSON") + "|*.rtsx;*.json", p => ImportService.ImportFile(p));
                        break;
                    case ImportService.Source.KeePass:
                        loader = Ready(LoadKeePass());
                        break;
                    case ImportService.Source.OnePassword:
                        loader = Ready(LoadOnePassword());
                        break;
                    case ImportService.Source.Bitwarden:
                        loader = Ready(LoadBitwarden());
                        break;
                    default:
                        // An enum value without a case returns here; the finally block still
                        // clears _reading.
                        return;
                }
                if (loader == null)
                    return;

                Mouse.OverrideCursor = Cursors.Wait;
                // Parsing runs off the UI thread. Only the parse runs there: each picker and
                // dialog has already closed before this line.
                var result = await System.Threading.Tasks.Task.Run(loader);
                Mouse.OverrideCursor = null;
                // The window may have been closed while the parse was running, so a result that
                // arrives after that is dropped instead of being written into unloaded controls.
                if (result == null || !IsLoaded)
                    return;
                LoadResult(result);
            }
            catch (OperationCanceledException)
            {
                // The user cancelled an in-flight vault import; nothing to report.
            }
            catch (Services.KeePass.KeePassException kex)
            {
                AppDialog.Show(KeePassImportDialog.Describe(kex), LocalizationService.T("Import"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Services.VaultImport.VaultImportException vex)
            {
                AppDialog.Show(KeePassImportDialog.Describe(vex, source), LocalizationService.T("Import"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                AppDialog.Show(LocalizationService.T("Error reading file:\n{0}", ex.Message), LocalizationService.T("Import"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The wait cursor is also reset here, because an exception thrown inside Task.Run
                // skips the reset after the await.
                Mouse.OverrideCursor = null;
                _reading = false;
            }
        }

        /// <summary>
        /// Turns a result that is already complete into a loader that returns it, and passes null
        /// through, so Source_Click treats a cancelled vault dialog like a cancelled picker.
        /// </summary>
        private static Func<ImportService.ImportResult>? Ready(ImportService.ImportResult? result)
            => result == null ? null : () => result;

        private async System.Threading.Tasks.Task<ImportService.ImportResult?> LoadBraromexBackup()
        {
            var dlg = new OpenFileDialog
            {
                Title = LocalizationService.T("Import connections"),
                Filter = $"FenneNex backup|*.bcmbackup|{LocalizationService.T("All files")}|*.*",
                RestoreDirectory = true,
            };
            // A cancelled picker returns null without calling the loader.
            return dlg.ShowDialog(this) == true ? await _backupLoader(dlg.FileName) : null;
        }

        private Func<ImportService.ImportResult>? LoadSshConfig()
        {
            var dlg = new OpenFileDialog
            {
                Title = LocalizationService.T("Import connections"),
                Filter = LocalizationService.T("SSH config") + "|config;*.config|" + LocalizationService.T("All files") + "|*.*",
                RestoreDirectory = true,
            };
            // When the default config file exists, the picker opens in its folder with "config"
            // preselected. Otherwise the dialog keeps its normal starting folder.
            var path = ImportService.DefaultSshConfigPath;
            if (System.IO.File.Exists(path))
            {
                dlg.InitialDirectory = System.IO.Path.GetDirectoryName(path);
                dlg.FileName = "config";
            }
            // The lambda reads dlg.FileName when it runs on the thread pool. The OpenFileDialog is
            // not disposed here, so the path is still there.
            return dlg.ShowDialog(this) == true ? () => ImportService.ImportSshConfig(dlg.FileName) : null;
        }

        private Func<ImportService.ImportResult>? LoadMRemoteNg()
        {
            var dlg = new OpenFileDialog
            {
                Title = LocalizationService.T("Import connections"),
                Filter = "mRemoteNG (confCons.xml)|*.xml|" + LocalizationService.T("All files") + "|*.*",
                RestoreDirectory = true,
            };
            // Same preselection as the SSH config picker: the default path, when it exists, sets
            // the starting folder and the file name.
            var path = ImportService.DefaultMRemoteNgPath;
            if (System.IO.File.Exists(path))
            {
                dlg.InitialDirectory = System.IO.Path.GetDirectoryName(path);
                dlg.FileName = "confCons.xml";
            }
            return dlg.ShowDialog(this) == true ? () => ImportService.ImportMRemoteNg(dlg.FileName) : null;
        }

        private Func<ImportService.ImportResult>? LoadRdpFolder()
        {
            // The folder browser is a WinForms dialog, so WinForms setup must be done before it is
            // created.
            App.EnsureWindowsFormsInitialized();
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = LocalizationService.T("Choose a folder containing .rdp files"),
                UseDescriptionForTitle = true,
            };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return null;
            // The path is copied into a local because the using declaration disposes the dialog
            // when this method returns, before the lambda runs.
            var folder = dlg.SelectedPath;
            return () => ImportService.ImportRdpFolder(folder);
        }

        private Func<ImportService.ImportResult>? LoadVncFolder()
        {
            App.EnsureWindowsFormsInitialized();
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = LocalizationService.T("Choose a folder containing .vnc files"),
                UseDescriptionForTitle = true,
            };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return null;
            // Copied out of the dialog for the same reason as in LoadRdpFolder: the dialog is
            // disposed before the lambda runs.
            var folder = dlg.SelectedPath;
            return () => ImportService.ImportVncFolder(folder);
        }

        private ImportService.ImportResult? LoadKeePass()
        {
            var dlg = new OpenFileDialog
            {
                Title = LocalizationService.T("Import connections"),
                Filter = $"{LocalizationService.T("KeePass files")} (*.kdbx;*.kdb;*.xml;*.csv)|*.kdbx;*.kdb;*.xml;*.csv|{LocalizationService.T("All files")}|*.*",
                RestoreDirectory = true,
            };
            if (dlg.ShowDialog(this) != true)
                return null;

            // The detected format is passed to the dialog, which does the reading and returns the
            // finished result. That is why this method returns a result and not a loader.
            var format = Services.KeePass.KeePassImport.Detect(dlg.FileName);
            var window = new KeePassImportDialog(dlg.FileName, format) { Owner = this };
            return window.ShowDialog() == true ? window.Result : null;
        }

        // 1Password and Bitwarden exports reuse the KeePass import dialog for the
        // question of how entries without a protocol are imported. Only a
        // password-protected Bitwarden export asks for a password.
        private ImportService.ImportResult? LoadOnePassword()
        {
            var dlg = new OpenFileDialog
            {
                Title = LocalizationService.T("Import connections"),
                Filter = $"{LocalizationService.T("1Password exports")} (*.1pux;*.csv)|*.1pux;*.csv|{LocalizationService.T("All files")}|*.*",
                RestoreDirectory = true,
            };
            if (dlg.ShowDialog(this) != true)
                return null;

            Services.VaultImport.OnePasswordImport.Detect(dlg.FileName);
            var path = dlg.FileName;
            // The two false arguments turn off the password prompt and one other dialog option.
            // The callback ignores its first two arguments and passes only the rule for entries
            // without a protocol, plus the cancellation token, to the parser.
            var window = new KeePassImportDialog(path, ImportService.Source.OnePassword, LocalizationService.T("Import from 1Password"),
                LocalizationService.T("Choose how entries without a protocol are imported."),
                false, false,
                (_, _, rule, token) => ImportService.ImportOnePassword(path, rule, token)) { Owner = this };
            return window.ShowDialog() == true ? window.Result : null;
        }

        private ImportService.ImportResult? LoadBitwarden()
        {
            var dlg = new OpenFileDialog
            {
                Title = LocalizationService.T("Import connections"),
                Filter = $"{LocalizationService.T("Bitwarden exports")} (*.json;*.csv)|*.json;*.csv|{LocalizationService.T("All files")}|*.*",
                RestoreDirectory = true,
            };
            if (dlg.ShowDialog(this) != true)
                return null;
            var format = Services.VaultImport.BitwardenImport.DetectFile(dlg.FileName);
            // Whether a password is needed depends on the format detected from the file, and the
            // same flag picks the dialog prompt text and turns on the password field.
            var needsPassword = Services.VaultImport.BitwardenImport.NeedsPassword(format);

            var path = dlg.FileName;
            var window = new KeePassImportDialog(path, ImportService.Source.Bitwarden, LocalizationService.T("Import from Bitwarden"),
                needsPassword
                    ? LocalizationService.T("This export is password-protected. Enter the password it was exported with.")
                    : LocalizationService.T("Choose how entries without a protocol are imported."),
                needsPassword, false,
                (password, _, rule, token) => ImportService.ImportBitwarden(path, needsPassword ? password : null, rule, token)) { Owner = this };
            return window.ShowDialog() == true ? window.Result : null;
        }

        /// <summary>
        /// Shared picker for single-file sources. The caller's filter gets an "All files" entry
        /// appended, and parse is deferred into the returned delegate, so it runs on the thread
        /// pool.
        /// </summary>
        private Func<ImportService.ImportResult>? LoadFile(string filter, Func<string, ImportService.ImportResult> parse)
        {
            var dlg = new OpenFileDialog
            {
                Title = LocalizationService.T("Import connections"),
                Filter = filter + "|" + LocalizationService.T("All files") + "|*.*",
                RestoreDirectory = true,
            };
            return dlg.ShowDialog(this) == true ? () => parse(dlg.FileName) : null;
        }

        private void LoadResult(ImportService.ImportResult result)
        {
            // Every load replaces the previous preview completely: roots, leaves and folder
            // lookups are rebuilt from nothing.
            _loaded = result;
            _connRoots.Clear();
            _credRoots.Clear();
            _leaves.Clear();

            // Folder paths are matched ignoring case, so groups "Prod" and "prod" share one folder
            // node, named after whichever spelling came first.
            var connFolders = new Dictionary<string, FolderNode>(StringComparer.OrdinalIgnoreCase);
            var credFolders = new Dictionary<string, FolderNode>(StringComparer.OrdinalIgnoreCase);

            foreach (var ic in result.Clients)
            {
                var c = ic.Client;
                // A connection shows the lock glyph when it carries its own password or refers to
                // a credential by key.
                var hasCred = !string.IsNullOrEmpty(c.Password) || ic.CredentialKey != null;
                var host = Client.HostForDisplay(c.Type, c.Host);
                // The port is shown only when it differs from the protocol default. For example,
                // if that default is 22, port 22 shows as "host" and port 2222 as "host:2222".
                var hostPort = host + (c.Port == Client.DefaultPort(c.Type) ? "" : ":" + c.Port);
                // Protocol labels are the type in upper case, except "ard", which uses the
                // converter's display name.
                var detail = (string.Equals(c.Type, "ard", StringComparison.OrdinalIgnoreCase)
                    ? ProtocolDisplayNameConverter.Display(c.Type) : c.Type.ToUpperInvariant())
                    + "  ·  " + hostPort
                    + (hasCred ? "  ·  🔒" : "");
                AddLeaf(_connRoots, connFolders, c.Group, new Row
                {
                    Name = string.IsNullOrWhiteSpace(c.Name) ? host : c.Name,
                    Client = ic,
                }, detail);
            }

            foreach (var ic in result.Credentials)
            {
                var cred = ic.Credential;
                var hasPw = !string.IsNullOrEmpty(cred.Password);
                var detail = cred.Username + (hasPw ? "  ·  🔒" : "");
                AddLeaf(_credRoots, credFolders, cred.Group, new Row
                {
                    Name = string.IsNullOrWhiteSpace(cred.Name) ? cred.Username : cred.Name,
                    Credential = ic,
                }, detail);
            }

            // Sorting runs before RefreshCount, and both trees are sorted after all leaves are
            // added, because SortNodes rebuilds each collection.
            SortNodes(_connRoots);
            SortNodes(_credRoots);
            foreach (var f in connFolders.Values) f.RefreshCount();
            foreach (var f in credFolders.Values) f.RefreshCount();

            // Tab headers use the counts stored on the result, while the hint below uses the
            // number of leaves actually built.
            var connCount = result.ClientCount;
            var credCount = result.CredentialCount;
            ConnTab.Header = $"{LocalizationService.T("Connections")} ({connCount})";
            CredTab.Header = $"{LocalizationService.T("Credentials")} ({credCount})";
            // The credentials tab opens first only when there are no connections but at least one
            // credential.
            PreviewTabs.SelectedItem = connCount == 0 && credCount > 0 ? CredTab : ConnTab;

            var total = _leaves.Count;
            // N takes the singular and plural texts split by "|" and fills in the found total and
            // the skipped rows reported by the parser.
            PreviewHint.Text = total == 0
                ? LocalizationService.T("No supported SSH/RDP connections or credentials found.")
                : LocalizationService.N("Found {0} item ({1} skipped). Untick anything you don't want.|Found {0} items ({1} skipped). Untick anything you don't want.",
                                        total, result.SkippedRows);
            // With no leaves, the selection, expand, clear and import buttons are all disabled.
            SetToolbarEnabled(total > 0);
        }

        private void SetToolbarEnabled(bool has)
        {
            // Chained assignment gives all six toolbar buttons the same enabled state.
            SelectAllBtn.IsEnabled = SelectNoneBtn.IsEnabled = ImportBtn.IsEnabled = has;
            ExpandAllBtn.IsEnabled = CollapseAllBtn.IsEnabled = ClearBtn.IsEnabled = has;
        }

        private void ExpandAll_Click(object sender, RoutedEventArgs e) => SetExpanded(true);
        private void CollapseAll_Click(object sender, RoutedEventArgs e) => SetExpanded(false);

        private void SetExpanded(bool value)
        {
            // Covers folders of both trees, at every depth.
            foreach (var folder in AllFolders(_connRoots.Concat(_credRoots)))
                folder.IsExpanded = value;
        }

        /// <summary>
        /// Depth-first walk that yields each folder before its subfolders. Items are skipped, and
        /// only the children of folder nodes are visited.
        /// </summary>
        private static IEnumerable<FolderNode> AllFolders(IEnumerable<ImportNode> nodes)
        {
            foreach (var n in nodes)
            {
                if (n is FolderNode f)
                {
                    yield return f;
                    foreach (var child in AllFolders(f.Children))
                        yield return child;
                }
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // Returns the window to its state before any load. With _loaded null, Import_Click
            // also does nothing.
            _loaded = null;
            _connRoots.Clear();
            _credRoots.Clear();
            _leaves.Clear();
            ConnTab.Header = LocalizationService.T("Connections");
            CredTab.Header = LocalizationService.T("Credentials");
            PreviewTabs.SelectedItem = ConnTab;
            PreviewHint.Text = LocalizationService.T("No source loaded yet.");
            SetToolbarEnabled(false);
        }

        private void AddLeaf(ObservableCollection<ImportNode> roots, Dictionary<string, FolderNode> folders,
                             string? group, Row row, string detail)
        {
            // The leaf goes into _leaves before it is placed, so it is counted and selectable
            // whether it ends up in a folder or at the root.
            var item = new ItemNode { Name = row.Name, Detail = detail, Row = row };
            _leaves.Add(item);

            var parent = GetOrCreateFolder(roots, folders, group);
            // A null folder, from an empty group or a path made only of separators, puts the item
            // at the top level.
            if (parent == null)
            {
                item.Parent = null;
                roots.Add(item);
                return;
            }
            item.Parent = parent;
            parent.Children.Add(item);
        }

        // Create (or reuse) the whole folder chain for a backslash path, returning the leaf
        // folder, or null when the path is empty. Every ancestor is attached to the tree.
        private static FolderNode? GetOrCreateFolder(ObservableCollection<ImportNode> roots,
                                                     Dictionary<string, FolderNode> folders, string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;
            // Fast path for a group seen before. A path written differently, such as with doubled
            // separators, misses here but still reaches the same nodes through the loop below.
            if (folders.TryGetValue(path, out var leaf))
                return leaf;
            // Segments are trimmed and empty ones dropped, so "Prod\\ Web\\" and "Prod\\Web" both
            // give "Prod" then "Web". Only the first 256 segments are used.
            var segments = path.Split('\\', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                               .Take(256);

            FolderNode? parent = null;
            var acc = "";
            foreach (var segment in segments)
            {
                // The key is the prefix built so far. For "Prod\\Web" the loop looks up or creates
                // "Prod" at the root, then "Prod\\Web" under it.
                acc = acc.Length == 0 ? segment : acc + "\\" + segment;
                if (!folders.TryGetValue(acc, out var node))
                {
                    // The node is stored and attached to its parent straight away, so later paths
                    // that share the prefix reuse it.
                    node = new FolderNode { Name = segment, Parent = parent };
                    folders[acc] = node;
                    if (parent == null) roots.Add(node);
                    else parent.Children.Add(node);
                }
                parent = node;
            }
            // For a path whose segments are all empty, no loop runs and null is returned, the same
            // as for a blank path.
            return parent;
        }

        // Folders before connections, each group sorted case-insensitively by name.
        private static void SortNodes(IList<ImportNode> nodes)
        {
            // Ordering by "is ItemNode" puts false first, which places folders before items. The
            // list is copied before Clear, because the query reads from the collection it then
            // empties.
            var sorted = nodes.OrderBy(n => n is ItemNode)
                              .ThenBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            nodes.Clear();
            foreach (var n in sorted)
            {
                if (n is FolderNode f)
                    SortNodes(f.Children);
                nodes.Add(n);
            }
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e) => SetAll(true);
        private void SelectNone_Click(object sender, RoutedEventArgs e) => SetAll(false);

        private void SetAll(bool value)
        {
            // Only top-level nodes are visited here. This method does not iterate the nodes nested
            // inside folders.
            foreach (var root in _connRoots.Concat(_credRoots))
            {
                if (root is FolderNode f)
                    f.SetChecked(value);
                else if (root is ItemNode it)
                    it.SetChecked(value);
            }
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            if (_loaded == null)
                return;

            // Each leaf's Row carries either a client or a credential, so the two queries split
            // the ticked leaves into the two kinds.
            var clients = _leaves.Where(l => l.Row.Selected && l.Row.Client != null).Select(l => l.Row.Client!).ToList();
            var credentials = _leaves.Where(l => l.Row.Selected && l.Row.Credential != null)
                                     .Select(l => l.Row.Credential!).ToList();
            // If nothing is ticked, a message is shown and the window stays open.
            if (clients.Count == 0 && credentials.Count == 0)
            {
                AppDialog.Show(LocalizationService.T("Select at least one item to import."),
                    LocalizationService.T("Import"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The filtered result gets the ticked items, all credentials originally loaded, the
            // target folder text and the original result.
            Result = ImportService.BuildFiltered(clients, credentials, _loaded.Credentials, TargetFolderBox.Text, _loaded);
            // The skipped count from the original parse is carried over to the returned result.
            Result.SkippedRows = _loaded.SkippedRows;
            // Result is set before DialogResult, so the caller can read it as soon as the modal
            // call returns true.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// View model behind each tree leaf; Import_Click reads the Selected flag to decide which
        /// items to import.
        /// </summary>
        public sealed class Row : INotifyPropertyChanged
        {
            /// <summary>
            /// Starts true, so every found item is ticked until the user unticks it.
            /// </summary>
            private bool _selected = true;
            public string Name { get; init; } = "";
            public ImportService.ImportedClient? Client { get; init; }
            public ImportService.ImportedCredential? Credential { get; init; }

            public event PropertyChangedEventHandler? PropertyChanged;
            public bool Selected
            {
                get => _selected;
                // Change is raised only when the value really changes, so setting the same value
                // again does not notify bindings.
                set { if (_selected != value) { _selected = value; PropertyChanged?.Invoke(this, new(nameof(Selected))); } }
            }

            /// <summary>
            /// Shows the name wherever the row is turned into text.
            /// </summary>
            public override string ToString() => Name;
        }
    }
}
