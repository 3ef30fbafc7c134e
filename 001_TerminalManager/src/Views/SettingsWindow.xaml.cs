/*
 * Links each settings navigation radio button to the tab it selects and routes edits inside the
 * tabs to shared change tracking. InitSettingsNavigation matches each entry to the TabItem named
 * by the ElementName of its IsChecked binding. It then registers focus and value-change handlers
 * on SettingsTabs. After load, it records baseline values for PathBox and LogPathBox so
 * RefreshUnsavedMarks can compare against them. It also adds a Ctrl+F shortcut to the search box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using TerminalManager.Services;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfButton = System.Windows.Controls.Button;
using WpfRadioButton = System.Windows.Controls.RadioButton;

namespace TerminalManager.Views
{
    public partial class SettingsWindow : Window
    {
        // Edit tracking lives on the window so switching categories never loses a pending change, and
        // the baseline is keyed by the control itself (a TabControl recreates its content per switch).
        private readonly Dictionary<Control, object> _settingBaseline = new();
        /// <summary>
        /// Filled once by InitSettingsNavigation; if two entries bind to the same tab, the later
        /// entry overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<TabItem, WpfRadioButton> _navEntries = new();

        private string? _cloudProviderName;
        private bool? _cloudTwoFactor;

        private readonly Action _onImport;
        private readonly Action<WpfButton> _onExport;
        private readonly DatabaseService _db;
        private readonly Func<TerminalManager.Models.Client, bool> _canEditRow;
        private readonly string? _originalTheme;
        private readonly string? _originalLanguage;
        private readonly string _originalDatabaseSignature;
        private PostgreSqlFormControls? _pgForm;
        private string _savedPgConnection = string.Empty;
        private bool _createNewLocalDatabaseRequested;
        private string? _createNewLocalDatabasePath;
        private readonly bool _usingLocalDatabase = true;
        private readonly Func<int> _openSessionCount;
        private bool _pamForgetting;

        private const string DefaultFontLabel = "Default";

        private bool _applyingCloudDatabase;
        private BraromexCloudDatabaseInfo? _pendingCloudDatabase;
        private bool _fillingCloudDatabases;

        private void InitSettingsNavigation()
        {
            // Each navigation entry is bound to the tab it selects; remember which entry belongs to which tab.
            foreach (var entry in SettingsNavList.Children.OfType<WpfRadioButton>())
            {
                // An entry whose binding has no ElementName, or names no tab, is left out of
                // _navEntries.
                var tab = SettingsTabs.Items.OfType<TabItem>().FirstOrDefault(t =>
                {
                    var target = BindingSource(entry);
                    return target != null && t.Name == target;
                });
                if (tab != null)
                    _navEntries[tab] = entry;
            }

            // Passing true makes these handlers run even when the control that raised the event
            // has already marked it handled.
            SettingsTabs.AddHandler(UIElement.PreviewGotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(SettingFocused), true);
            SettingsTabs.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(SettingChanged), true);
            SettingsTabs.AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(SettingChanged), true);
            SettingsTabs.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(SettingChanged), true);
            SettingsTabs.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(SettingChanged), true);
            SettingsTabs.AddHandler(PasswordBox.PasswordChangedEvent, new RoutedEventHandler(SettingChanged), true);

            Loaded += (_, _) =>
            {
                // ContextIdle defers the snapshot until pending layout and data binding have run,
                // so the baseline holds the loaded paths rather than the boxes' initial values.
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                {
                    foreach (WpfTextBox box in new[] { PathBox, LogPathBox })
                        _settingBaseline.TryAdd(box, ValueOf(box));
                    RefreshUnsavedMarks();
                }));
            };

            // Ctrl+F jumps to the settings search.
            PreviewKeyDown += (_, e) =>
            {
                // Requires Ctrl alone; Ctrl+Shift+F or Ctrl+Alt+F do not match.
                if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    SettingsSearchBox.Focus();
                    SettingsSearchBox.SelectAll();
                    // Marking the event handled stops the focused control from also receiving the
                    // F key.
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Returns null when IsChecked has no binding, and also when the binding locates its source
        /// some other way than by ElementName.
        /// </summary>
        private static string? BindingSource(WpfRadioButton entry)
            => BindingOperations.GetBinding(entry, ToggleButton.IsCheckedProperty)?.ElementName;
    }
}
