/*
 * Modal progress window that runs a supplied transfer delegate once it has loaded, and closes
 * itself when that delegate completes or throws. The delegate receives the dialog, calls BeginFile
 * before each file and reads CurrentToken for that file, then calls Report to update the bars,
 * sizes, speed and times. The Cancel, Skip and Background buttons and the window's close box each
 * set a request flag and cancel only the current file's token. The runner can read these flags to
 * decide what to do next. Closing is blocked until the runner finishes.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TerminalManager.Controls;
using TerminalManager.Localization;

namespace TerminalManager.Views;

public partial class SftpTransferProgressDialog : Window
{
    private readonly bool _upload;
    /// <summary>
    /// Started at construction, so the elapsed time also counts the time before Loaded fires.
    /// </summary>
    private readonly Stopwatch _elapsed = Stopwatch.StartNew();
    /// <summary>
    /// Replaced in BeginFile for each file. This first instance covers cancel requests made before
    /// any file begins.
    /// </summary>
    private CancellationTokenSource _currentCancellation = new();
    /// <summary>
    /// Set only in the Loaded handler's finally block, so every close attempt made earlier is
    /// turned into a cancel-all request.
    /// </summary>
    private bool _allowClose;

    public bool CancelAllRequested { get; private set; }
    public bool SkipRequested { get; private set; }
    public bool BackgroundRequested { get; private set; }
    public CancellationToken CurrentToken => _currentCancellation.Token;
    public Func<SftpTransferProgressDialog, Task>? TransferRunner { get; set; }

    public SftpTransferProgressDialog(bool upload)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        _upload = upload;
        DirectionIcon.SetResourceReference(TerminalManager.Controls.Icon.DataProperty, upload ? "Icon.up" : "Icon.down");
        // Exceptions from the runner are logged and shown here rather than escaping the async void
        // handler. The finally block then allows the window to close.
        Loaded += async (_, _) =>
        {
            LocalizationService.Instance.ApplyTo(this);
            CancelButton.ToolTip = LocalizationService.T("Cancel operation");
            SkipButton.ToolTip = LocalizationService.T("Skip this file");
            BackgroundButton.ToolTip = LocalizationService.T("Move to background");
            if (TransferRunner == null)
                return;
            try { await TransferRunner(this); }
            catch (Exception ex)
            {
                App.LogCrash("SFTP transfer", ex);
                AppDialog.Show(LocalizationService.T("Transfer failed:\n{0}", ex.Message), LocalizationService.T("Transfer Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _allowClose = true;
                if (IsVisible)
                    Close();
            }
        };
    }

    public void BeginFile(string source, string destination, long completedBytes, long totalBytes)
    {
        // A fresh source keeps a skip of the previous file from cancelling this one. SkipRequested
        // is reset and the buttons disabled by RequestCurrentCancellation are re-enabled.
        // CancelAllRequested and BackgroundRequested stay set.
        _currentCancellation.Dispose();
        _currentCancellation = new();
        SkipRequested = false;
        CancelButton.IsEnabled = true;
        SkipButton.IsEnabled = true;
        BackgroundButton.IsEnabled = true;
        FileText.Text = source;
        TargetText.Text = destination;
        FileProgress.Value = 0;
        // Example: 250 of 1000 bytes already done gives a title of "25%". A totalBytes of 0 shows
        // 0%.
        UpdateTitle(totalBytes > 0 ? completedBytes * 100.0 / totalBytes : 0);
    }

    public void Report(long transferred, long speed, TimeSpan? remaining,
        double filePercent, long completedBytes, long totalBytes)
    {
        FileProgress.Value = filePercent;
        // Example: completedBytes 600, transferred 300 and totalBytes 1000 give 90. The value is
        // capped at 100, and it falls back to filePercent when the total is unknown.
        double overall = totalBytes > 0
            ? Math.Min(100, (completedBytes + transferred) * 100.0 / totalBytes)
            : filePercent;
        OverallProgress.Value = overall;
        BytesText.Text = FormatSize(completedBytes + transferred);
        // A speed of zero or less shows nothing.
        SpeedText.Text = speed > 0 ? FormatSize(speed) + "/s" : "";
        // A null estimate shows the localized "Calculating" text.
        TimeLeftText.Text = remaining is { } r ? FormatTime(r) : LocalizationService.T("Calculating");
        ElapsedText.Text = FormatTime(_elapsed.Elapsed);
        UpdateTitle(overall);
    }

    private void UpdateTitle(double percent)
        => Title = $"{percent:0}% {LocalizationService.T(_upload ? "Uploading" : "Downloading")}";

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        CancelAllRequested = true;
        RequestCurrentCancellation();
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        SkipRequested = true;
        RequestCurrentCancellation();
    }

    private void Background_Click(object sender, RoutedEventArgs e)
    {
        BackgroundRequested = true;
        RequestCurrentCancellation();
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_allowClose)
            return;
        // Cancelling the close keeps the window up while the runner winds down. The Loaded
        // handler's finally block closes it later.
        e.Cancel = true;
        CancelAllRequested = true;
        RequestCurrentCancellation();
    }

    private void RequestCurrentCancellation()
    {
        // The buttons are disabled so that only one request is made per file, until BeginFile
        // enables them again.
        CancelButton.IsEnabled = false;
        SkipButton.IsEnabled = false;
        BackgroundButton.IsEnabled = false;
        // CancellationTokenSource.Cancel throws ObjectDisposedException on a disposed source, and
        // that case is ignored.
        try { _currentCancellation.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private static string FormatTime(TimeSpan value)
        => value.TotalHours >= 1 ? value.ToString(@"h\:mm\:ss") : value.ToString(@"m\:ss");

    private static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        // Divides by 1024 until the number is below 1024 or the unit reaches TB. Examples: 1536
        // gives "1.5 KB", and 500 gives "500 B" using the raw byte count.
        double number = Math.Max(0, bytes);
        int i = 0;
        while (number >= 1024 && i < units.Length - 1)
        {
            number /= 1024;
            i++;
        }
        return i == 0 ? $"{bytes} B" : $"{number:0.#} {units[i]}";
    }
}
