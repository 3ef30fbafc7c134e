/*
 * Collects a key type and comment, generates the key pair off the UI thread, and returns it
 * through Result when the dialog closes with DialogResult true. Every edit to the comment box is
 * run back through SanitizeComment, and a busy flag blocks closing while generation is in
 * progress.
 */
using System.Windows;
using System.Windows.Input;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Views;

/// <summary>Modal to generate an SSH key pair.</summary>
public partial class SshKeyGenerateDialog : Window
{
    /// <summary>
    /// Null until generation succeeds. It is set just before DialogResult closes the dialog, so a
    /// caller should read it only after a true result.
    /// </summary>
    public GeneratedSshKey? Result { get; private set; }

    public SshKeyGenerateDialog(string recordName, string defaultComment, bool replacing)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        Title = LocalizationService.T("Generate an SSH key");
        TitleText.Text = Title;
        SubtitleText.Text = recordName;
        SubtitleText.Visibility = string.IsNullOrWhiteSpace(recordName) ? Visibility.Collapsed : Visibility.Visible;
        CommentBox.Text = SshKeyGenerator.SanitizeComment(defaultComment);
        ReplaceWarning.Visibility = replacing ? Visibility.Visible : Visibility.Collapsed;
        Loaded += (_, _) => { CommentBox.Focus(); CommentBox.CaretIndex = CommentBox.Text.Length; };
        // While a key is being generated, every close attempt is cancelled, including the title
        // bar button.
        Closing += (_, e) => { if (_busy) e.Cancel = true; };
    }

    public SshKeyKind Kind => KindRsa.IsChecked == true ? SshKeyKind.Rsa4096 : SshKeyKind.Ed25519;

    private bool _busy;
    private bool _sanitizing;

    /// <summary>
    /// Keeps the caret at the same logical spot. The new caret is the length of the sanitized text
    /// before the old caret, capped at the cleaned length, so each character removed ahead of the
    /// caret moves it back by one.
    /// </summary>
    internal static (string Text, int Caret) Sanitized(string text, int caret)
    {
        string clean = SshKeyGenerator.SanitizeComment(text);
        if (clean == text) return (text, caret);
        string head = SshKeyGenerator.SanitizeComment(text[..Math.Clamp(caret, 0, text.Length)]);
        return (clean, Math.Min(head.Length, clean.Length));
    }

    private void CommentBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_sanitizing) return;
        var (clean, caret) = Sanitized(CommentBox.Text, CommentBox.CaretIndex);
        if (clean == CommentBox.Text) return;
        // Setting Text raises TextChanged again, and the flag makes that nested call return at
        // once.
        _sanitizing = true;
        try { CommentBox.Text = clean; CommentBox.CaretIndex = caret; }
        finally { _sanitizing = false; }
    }

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        // Kind and the comment are read on the UI thread before Task.Run, because the worker
        // cannot touch the controls.
        var kind = Kind;
        string comment = CommentBox.Text;
        GenerateButton.IsEnabled = CancelButton.IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        _busy = true;
        GeneratedSshKey key;
        try { key = await Task.Run(() => SshKeyGenerator.Generate(kind, comment)); }
        catch (Exception ex)
        {
            _busy = false;
            Mouse.OverrideCursor = null;
            GenerateButton.IsEnabled = CancelButton.IsEnabled = true;
            AppDialog.Show(ex.Message, LocalizationService.T("Generate an SSH key"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // _busy must be cleared before DialogResult is set, or the Closing handler would cancel
        // the close.
        _busy = false;
        Mouse.OverrideCursor = null;
        Result = key;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
