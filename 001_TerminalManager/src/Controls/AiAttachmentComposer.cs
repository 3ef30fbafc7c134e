/*
 * Collects the attachments for one prompt from three sources: clipboard images, files picked in a
 * dialog, and pasted file lists. Clipboard images are encoded to PNG in memory right away. File
 * paths are loaded on a background task, and the results come back on the synchronization context
 * that was current when AddFiles was called. Every candidate goes through Add, which enforces a
 * limit of 6 items and 25 MB in total. Refresh then rebuilds the chip panel from _items and
 * collapses the tray area when it is empty. Take gives the staged list to the caller and empties
 * the tray.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TerminalManager.Services.Ai;
using L = TerminalManager.Localization.LocalizationService;

namespace TerminalManager.Controls
{
    // Owns one prompt's attachment tray: staging newly added attachments
    // (clipboard image / file pick / pasted file list) and keeping the visible
    // chips in step with _items.
    internal sealed class AiAttachmentComposer
    {
        private readonly TextBox _input;
        private readonly Border _area;
        private readonly Panel _panel;
        /// <summary>
        /// Receives a message and a flag, and every call in this class passes true along with a
        /// failure or limit message.
        /// </summary>
        private readonly Action<string, bool> _note;
        /// <summary>
        /// Checked before any clipboard attachment is taken; when omitted it always allows.
        /// </summary>
        private readonly Func<bool> _canUse;
        private readonly List<AiPromptAttachment> _items = new List<AiPromptAttachment>();

        public AiAttachmentComposer(TextBox input, Border area, Panel panel, Action<string, bool> note,
            Func<bool> canUse = null)
        {
            _input = input;
            _area = area;
            _panel = panel;
            _note = note;
            _canUse = canUse ?? (() => true);
            // PasteExecuted marks the command handled, so the TextBox's built-in paste does not
            // run and that handler inserts plain text itself.
            input.CommandBindings.Add(new CommandBinding(
                ApplicationCommands.Paste, PasteExecuted, PasteCanExecute));
        }

        public int Count => _items.Count;

        /// <summary>Hand over the staged attachments and empty the tray.</summary>
        public IReadOnlyList<AiPromptAttachment> Take()
        {
            // ToList makes a separate copy first, so the Clear below does not empty the list being
            // returned.
            var taken = _items.ToList();
            Clear();
            return taken;
        }

        public void Clear()
        {
            _items.Clear();
            Refresh();
        }

        /// <summary>Handle Ctrl+V as an attachment paste before a TextBox sees it.</summary>
        public bool HandlePasteShortcut(KeyEventArgs e)
            => e.Key == Key.V
               && (Keyboard.Modifiers & ModifierKeys.Control) != 0
               && TryPasteAttachment();

        /// <summary>Also catch keyboard-independent paste paths such as menu invocation.</summary>
        public void HandlePasting(DataObjectPastingEventArgs e)
        {
            // The command is cancelled only when an attachment was consumed, so an ordinary text
            // paste still goes ahead.
            if (TryPasteAttachment())
                e.CancelCommand();
        }

        /// <summary>Open the native multi-file picker.</summary>
        public void ChooseFiles()
        {
            var dialog = new OpenFileDialog
            {
                Title = L.T("Attach files to the AI chat"),
                Filter = L.T("Supported files|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.pdf;*.docx;*.txt;*.log;*.conf;*.config;*.cfg;*.ini;*.json;*.xml;*.yaml;*.yml;*.toml;*.env;*.properties;*.csv;*.md;*.sh;*.bash;*.zsh;*.ps1;*.psm1;*.bat;*.cmd;*.sql;*.service;*.socket;*.timer;*.htaccess;*.cs;*.csproj;*.ts;*.tsx;*.js;*.jsx;*.py;*.php;*.go;*.rs;*.java;*.kt;*.swift;*.html;*.css;*.rtf|All files (*.*)|*.*"),
                Multiselect = true,
                RestoreDirectory = true,
            };
            if (dialog.ShowDialog() == true)
                AddFiles(dialog.FileNames);
        }

        private void PasteCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Only the enabled state is checked here, not _canUse, so text paste keeps working
            // when attachments are disallowed; TryPasteAttachment then returns false and the text
            // branch runs.
            e.CanExecute = _input.IsEnabled;
            e.Handled = true;
        }

        private void PasteExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            if (TryPasteAttachment())
                return;
            try
            {
                if (!Clipboard.ContainsText()) return;
                string text = Clipboard.GetText();
                // The selection is replaced and the caret moves past the inserted text; with the
                // caret at 4 and "abc" pasted, the caret ends at 7 with nothing selected.
                int index = _input.SelectionStart;
                _input.SelectedText = text;
                _input.SelectionStart = index + text.Length;
                _input.SelectionLength = 0;
            }
            catch (Exception ex)
            {
                Error("Could not read the clipboard: {0}", ex.Message);
            }
        }

        private bool TryPasteAttachment()
        {
            if (!_input.IsEnabled || !_canUse())
                return false;
            try
            {
                // Images are checked before file lists, so a clipboard holding both attaches only
                // the image.
                if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } bitmap)
                {
                    AddBitmap(bitmap);
                    return true;
                }
                if (Clipboard.ContainsFileDropList())
                {
                    AddFiles(Clipboard.GetFileDropList().Cast<string>());
                    return true;
                }
            }
            catch (Exception ex)
            {
                Error("Could not read the clipboard: {0}", ex.Message);
                // Returning true after a failure makes callers treat the paste as consumed:
                // PasteExecuted does not fall back to text and HandlePasting cancels the command.
                return true;
            }
            return false;
        }

        private void AddBitmap(BitmapSource bitmap)
        {
            try
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using var stream = new MemoryStream();
                encoder.Save(stream);
                // The name is stamped with local time to the second and the bytes are the
                // PNG-encoded image; the last argument is passed as null.
                Add(new AiPromptAttachment(
                    "clipboard-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png",
                    "image/png", stream.ToArray(), null));
            }
            catch (Exception ex)
            {
                Error("Could not attach the clipboard image: {0}", L.T(ex.Message));
            }
        }

        private void AddFiles(IEnumerable<string> paths)
        {
            // The paths are materialized on the calling thread before Task.Run, so a clipboard
            // collection is not enumerated from the worker.
            var files = paths.ToArray();
            // Captured on the calling thread; the continuation runs there, so Add and Refresh
            // touch the controls on the thread that owns them, and it runs only if the task ran to
            // completion.
            var ui = TaskScheduler.FromCurrentSynchronizationContext();
            Task.Run(() => files.Select(LoadOne).ToArray()).ContinueWith(done =>
            {
                foreach (var (path, attachment, error) in done.Result)
                {
                    if (attachment is not null) Add(attachment);
                    else _note(L.T("Could not attach {0}: {1}", Path.GetFileName(path), L.T(error ?? "")), true);
                }
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, ui);
        }

        private static (string Path, AiPromptAttachment Attachment, string Error) LoadOne(string path)
        {
            // Each exception becomes an error tuple, so one unreadable file does not fault the
            // whole batch and the rest are still added.
            try { return (path, AiPromptAttachmentLoader.Load(path), null); }
            catch (Exception ex) { return (path, null, ex.Message); }
        }

        private void Add(AiPromptAttachment attachment)
        {
            // Limits are checked per attachment, so in a batch the earlier files are kept and the
            // later ones are refused one by one, each with its own note.
            if (_items.Count >= 6)
            {
                _note(L.N("You can attach up to {0} file to one message.|You can attach up to {0} files to one message.",
                    6L), true);
                return;
            }
            // With 20 MB staged, a 6 MB file gives 26 MB and is refused, while a 5 MB file reaches
            // exactly 25 MB and is accepted.
            if (_items.Sum(a => a.Size) + attachment.Size > 25L * 1024 * 1024)
            {
                _note(L.T("The total attachment size cannot exceed {0} MB.",
                    25L), true);
                return;
            }
            _items.Add(attachment);
            Refresh();
        }

        private void Refresh()
        {
            // The whole panel is rebuilt from _items each time, so chips never drift from the
            // list.
            _panel.Children.Clear();
            foreach (var attachment in _items)
            {
                var content = new StackPanel { Orientation = Orientation.Horizontal };
                var icon = new Icon
                {
                    Size = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0)
                };
                // Images use the "Icon.archive" resource and all other files use "Icon.file",
                // resolved by resource reference so theme changes apply.
                icon.SetResourceReference(Icon.DataProperty, attachment.IsImage ? "Icon.archive" : "Icon.file");
                icon.SetResourceReference(Icon.ForegroundProperty, "Brush.TextMuted");
                content.Children.Add(icon);
                content.Children.Add(new TextBlock
                {
                    Text = attachment.Name + "  (" + FormatSize(attachment.Size) + ")",
                    Foreground = Res("Brush.TextPrimary"),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 235
                });
                var remove = new Button
                {
                    Content = "×",
                    Tag = attachment,
                    ToolTip = L.T("Remove attachment"),
                    Style = (Style)Application.Current.FindResource("SecondaryBtn"),
                    Padding = new Thickness(5, 0, 5, 1),
                    MinWidth = 0,
                    Margin = new Thickness(5, 0, 0, 0)
                };
                // The handler captures this chip's attachment, removes it from _items, and
                // rebuilds the panel.
                remove.Click += (_, _) => { _items.Remove(attachment); Refresh(); };
                content.Children.Add(remove);
                _panel.Children.Add(new Border
                {
                    BorderBrush = Res("Brush.Border"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = ThemeResource.ControlRadius,
                    Background = Res("Brush.Surface"),
                    Padding = new Thickness(6, 3, 4, 3),
                    Margin = new Thickness(0, 0, 5, 4),
                    Child = content
                });
            }
            // The surrounding area is collapsed when nothing is staged, so an empty tray takes no
            // space.
            _area.Visibility = _items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Error(string key, object value)
            => _note(L.T(key, value), true);

        // Megabytes from 1 MB up, otherwise kilobytes (at least 1 KB).
        private static string FormatSize(long bytes)
        {
            // For example, 3,145,728 bytes gives "3 MB", 1,536 bytes gives "1.5 KB", and 200 bytes
            // is raised to "1 KB".
            if (bytes >= 1024 * 1024)
                return $"{bytes / 1024d / 1024d:0.#} MB";
            return $"{Math.Max(1d, bytes / 1024d):0.#} KB";
        }

        private static Brush Res(string key) => ThemeResource.Brush(key);
    }
}
