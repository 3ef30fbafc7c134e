/*
 * Shows one row per target server while KeyInstallRun installs a key on each. As each result
 * arrives through a callback, the row, a progress bar and a count are updated. The run starts
 * once, after the window first renders. Stop, or a close attempt during a run, cancels a shared
 * token instead of closing the window. If targets were installed and nothing was stopped, an
 * optional follow-up step runs with the same token, and then the Stop button gives way to Close.
 * Row holds only display state and raises change notifications for the list's bindings.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Views;

/// <summary>
/// Progress window for installing a key on several servers, one row per server.
/// Stop aborts the remaining ones.
/// </summary>
public partial class SshKeyInstallWindow : Window
{
    private readonly ObservableCollection<Row> _rows;
    // Installs the key on one server.
    private readonly Func<Client, CancellationToken, Task<KeyInstallOutcome>> _installOne;
    // When set, runs once with the installed targets after the run, in the same window;
    // see KeyInstallLink.
    private readonly Func<IReadOnlyList<KeyInstallLink.Target>, CancellationToken, Task>? _afterRun;
    /// <summary>
    /// Shared by the install run and the follow-up step. It is cancelled by Stop, by a close
    /// attempt while running, and on Closed, where it is also disposed.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private bool _running;
    private bool _started;
    /// <summary>
    /// Count of rows that have reached a final state; Waiting and Working do not count.
    /// </summary>
    private int _done;

    public bool Stopped => _stop.IsCancellationRequested;

    public SshKeyInstallWindow(string recordName, string lineAsInstalled,
        IReadOnlyList<Client> targets,
        Func<Client, CancellationToken, Task<KeyInstallOutcome>> installOne,
        Func<IReadOnlyList<KeyInstallLink.Target>, CancellationToken, Task>? afterRun = null)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        Title = LocalizationService.T("Install on a server");
        TitleText.Text = string.IsNullOrWhiteSpace(recordName) ? Title : recordName;
        SubtitleText.Text = Summary(lineAsInstalled);
        _installOne = installOne;
        _afterRun = afterRun;
        _rows = new ObservableCollection<Row>(targets.Select(c => new Row { Client = c }));
        Rows.ItemsSource = _rows;
        ShowProgress();

        ContentRendered += async (_, _) =>
        {
            // The flag keeps the run to one start even if ContentRendered fires again.
            if (_started) return;
            _started = true;
            await RunAsync();
        };
        // Closing the window while running aborts the run just like Stop.
        Closing += (_, e) =>
        {
            if (!_running) return;
            e.Cancel = true;
            _stop.Cancel();
        };
        Closed += (_, _) => { try { _stop.Cancel(); } finally { _stop.Dispose(); } };
    }

    /// <summary>A line for the header: "ssh-ed25519 SHA256:… Comment".</summary>
    internal static string Summary(string line)
    {
        // Splits into at most three parts, so a comment containing spaces stays whole in p[2]. The
        // fingerprint is the unpadded Base64 of the SHA-256 of the decoded key blob. A line with
        // only one part, or whose second part is not Base64, comes back unchanged.
        string[] p = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (p.Length < 2) return line;
        string fp;
        try { fp = "SHA256:" + Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(Convert.FromBase64String(p[1]))).TrimEnd('='); }
        catch (FormatException) { return line; }
        return p.Length > 2 ? $"{p[0]} {fp} {p[2]}" : $"{p[0]} {fp}";
    }

    private void ShowProgress()
    {
        // Maximum stays at least 1 so an empty target list still gives a valid bar. With 3 targets
        // and one finished, the text reads 1 of 3.
        Bar.Maximum = Math.Max(1, _rows.Count);
        Bar.Value = Math.Min(_done, _rows.Count);
        CountText.Text = LocalizationService.T("Connections: {0} of {1}", _done, _rows.Count);
    }

    private async Task RunAsync()
    {
        _running = true;
        IReadOnlyList<KeyInstallLink.Target> installed = [];
        try
        {
            installed = await KeyInstallRun.RunAsync(
                _rows.Select(r => r.Client).ToList(), _installOne,
                (i, state, detail) =>
                {
                    // i indexes the client list built above, which has the same order as _rows.
                    _rows[i].Set(state, detail);
                    if (state is not (KeyInstallState.Waiting or KeyInstallState.Working)) _done++;
                    ShowProgress();
                }, _stop.Token);
        }
        finally
        {
            _running = false;
            StopButton.IsEnabled = false;
        }

        // Follow-up step on the installed targets, cancellable with the same Stop button.
        if (!_stop.IsCancellationRequested && _afterRun != null && installed.Count > 0)
        {
            _running = true;
            StopButton.IsEnabled = true;
            try { await _afterRun(installed, _stop.Token); }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
            finally { _running = false; StopButton.IsEnabled = false; }
        }

        StopButton.Visibility = Visibility.Collapsed;
        CloseButton.Visibility = Visibility.Visible;
        CloseButton.Focus();
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        StopButton.IsEnabled = false;
        _stop.Cancel();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>One host. Presentation only — no UI object in the install logic.</summary>
    public sealed class Row : INotifyPropertyChanged
    {
        public required Client Client { get; init; }
        public string Name => Client.Name;
        /// <summary>
        /// The port is shown only when it is positive and not 22, for example host:2222; otherwise
        /// only the host is shown.
        /// </summary>
        public string Host => Client.Port is > 0 and not 22 ? $"{Client.Host}:{Client.Port}" : Client.Host;
        public KeyInstallState State { get; private set; }
        public string Status { get; private set; } = LocalizationService.T("Waiting");
        public string? Detail { get; private set; }
        public Brush? Dot { get; private set; } = Resource(KeyInstallRun.DotBrushKey(KeyInstallState.Waiting));
        public Visibility DetailVisibility =>
            string.IsNullOrEmpty(Detail) ? Visibility.Collapsed : Visibility.Visible;

        public void Set(KeyInstallState state, string detail)
        {
            State = state;
            var (status, d) = KeyInstallRun.Describe(state, detail);
            Status = status;
            Detail = d;
            Dot = Resource(KeyInstallRun.DotBrushKey(state));
            // DetailVisibility is derived from Detail, so it is notified by name along with the
            // stored properties.
            foreach (string p in new[] { nameof(State), nameof(Status), nameof(Detail), nameof(DetailVisibility), nameof(Dot) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        // The brush as a resource, not a hardcoded colour. Outside the application
        // they resolve to null.
        private static Brush? Resource(string key) =>
            System.Windows.Application.Current?.TryFindResource(key) as Brush;

        public override string ToString() => Name;
    }
}
