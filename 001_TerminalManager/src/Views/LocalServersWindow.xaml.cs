/*
 * Shows the servers a LocalServerManager runs, one row per kind, each with a start/stop button,
 * port and folder details, a login line while running and a free-port offer when a port fails. It
 * also shows a copyable example command and the newest part of the manager's log. Manager events
 * pass through ScheduleRefresh, which merges a burst into one background Refresh. Refresh rebuilds
 * every row and the log from scratch, reading the window's own _busy, _revealed and _offers sets.
 * Click handlers mark a kind busy and redraw, await the manager, then clear the mark and the
 * cached offer and redraw again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Services.LocalServers;

namespace TerminalManager.Views;

public partial class LocalServersWindow : Window
{
    /// <summary>
    /// Refresh stops reading the log after this many entries, so with 500 entries logged only the
    /// 200 newest become lines.
    /// </summary>
    private const int LogLines = 200;  // the tail shown

    /// <summary>
    /// Read again on every Refresh for statuses, the log and passwords, so nothing about the
    /// servers is cached here except the port offers.
    /// </summary>
    private readonly LocalServerManager _manager;
    /// <summary>
    /// Kinds with a start or stop in flight: a failed Add turns a second click into a no-op, and
    /// rows of these kinds are built with CanAct false.
    /// </summary>
    private readonly HashSet<LocalServerKind> _busy = new();
    // Show reveals the password in this window only; the hidden value is never rendered at all.
    private readonly HashSet<LocalServerKind> _revealed = new();
    // The suggested free port per kind, fixed until the settings change: re-asking the OS on
    // every Refresh would move the button out from under the pointer.
    private readonly Dictionary<LocalServerKind, (LocalServerOptions Options, int? Port)> _offers = new();
    /// <summary>
    /// Holds 0 or 1 and is only changed through Interlocked.Exchange, so a check and a set cannot
    /// interleave.
    /// </summary>
    private int _refreshQueued;                            // Changed + Logged
                                                           // must not release several refreshes in a row
    private readonly Action<LocalServerStatus> _onChanged;
    /// <summary>
    /// The handlers are kept in fields so Closed can remove the same delegate instances; a new
    /// lambda would not match and the removal would do nothing.
    /// </summary>
    private readonly Action<LocalServerEvent> _onLogged;

    /// <summary>
    /// Subscribes to the manager, language and theme sources, then fills the window once so it
    /// opens complete rather than waiting for the first event.
    /// </summary>
    public LocalServersWindow(LocalServerManager manager)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        OwnerStaysForward.Attach(this);
        _manager = manager;
        // Both handlers ignore their payload: any change redraws the whole window instead of
        // patching one row.
        _onChanged = _ => ScheduleRefresh();
        _onLogged = _ => ScheduleRefresh();
        _manager.Changed += _onChanged;
        _manager.Logged += _onLogged;
        LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
        ThemeManager.ThemeChanged += OnThemeChanged;
        Activated += (_, _) => RefreshAddresses();   // the address list moves with the network
        Closed += (_, _) =>
        {
            // Each subscription made above is dropped, so none of these sources keeps calling into
            // a closed window.
            _manager.Changed -= _onChanged;
            _manager.Logged -= _onLogged;
            LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
            ThemeManager.ThemeChanged -= OnThemeChanged;
        };
        // Localize sets the fixed labels before Refresh builds rows, which pick up their own
        // translated text.
        Localize();
        RefreshAddresses();
        Refresh();
    }

    /// <summary>
    /// Row texts are translated when each ServerRow is built, so Refresh must run after Localize
    /// for them to change as well.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e) =>
        Dispatcher.InvokeAsync(() => { Localize(); Refresh(); });

    /// <summary>
    /// Row brushes are looked up when rows are built, so a theme switch needs a full rebuild to
    /// recolour them.
    /// </summary>
    private void OnThemeChanged() => Dispatcher.InvokeAsync(Refresh);

    /// <summary>
    /// Covers only the fixed labels; every per-row text is set in ServerRow.
    /// </summary>
    private void Localize()
    {
        Title = LocalizationService.T("Local servers");
        ThisPcLabel.Text = LocalizationService.T("This PC:");
        CopyAddressesBtn.Content = LocalizationService.T("Copy");
        ExampleLabel.Text = LocalizationService.T("Example:");
        LogTitle.Text = LocalizationService.T("Log");
        LogEmpty.Text = LocalizationService.T("No activity yet");
        FirewallText.Text = LocalizationService.T("Windows Firewall may ask once whether to allow FenneNex.");
        CloseBtn.Content = LocalizationService.T("Close");
    }

    // Changed and each Logged event come as separate dispatcher messages; under load a burst
    // could otherwise queue several refreshes in a row.
    private void ScheduleRefresh()
    {
        // Exchange stores 1 and returns the previous value, so only the call that found 0 posts a
        // refresh. One Changed followed by three Logged before the dispatcher runs gives a single
        // Refresh.
        if (Interlocked.Exchange(ref _refreshQueued, 1) == 1) return;
        try
        {
            // Background priority lets input and rendering run before the redraw.
            Dispatcher.InvokeAsync(() =>
            {
                // The flag is cleared before Refresh runs, so an event arriving during the redraw
                // queues another pass instead of being lost.
                Interlocked.Exchange(ref _refreshQueued, 0);
                Refresh();
            }, DispatcherPriority.Background);
        }
        catch (Exception)
        {
            // The window is closing and its dispatcher is gone — nothing left to redraw.
        }
    }

    // A missing theme key falls back to gray.
    private Brush BrushOf(string key) =>
        TryFindResource(key) is Brush b ? b : Brushes.Gray;

    // ---- data ----------------------------------------------------------

    private void RefreshAddresses()
    {
        var ips = LocalAddresses.List();
        // With no address the text shows "-" and Copy is disabled, so an empty string never
        // reaches the clipboard.
        AddressesText.Text = ips.Count > 0 ? string.Join(" · ", ips) : "-";
        CopyAddressesBtn.IsEnabled = ips.Count > 0;
    }

    private void Refresh()
    {
        // The status list is read once and used for both the rows and the example line, so the two
        // always agree.
        var statuses = _manager.List();
        // A new list replaces ItemsSource on every call; rows are snapshots and never update in
        // place.
        Rows.ItemsSource = statuses.Select(s => new ServerRow(s, _busy.Contains(s.Kind),
                _revealed.Contains(s.Kind), OfferFor(s), BrushOf)).ToList();
        ExampleBox.Text = ExampleLine(statuses, LocalAddresses.List());

        // Only the last LogLines entries are shown, newest first, so stop as soon as that many
        // lines exist instead of brushing them all.
        var log = _manager.RecentLog();
        // Capacity is the number of lines that will actually be added.
        var shown = new List<LogLine>(Math.Min(log.Count, LogLines));
        // Reads from the end of the log backwards: with three entries the indexes run 2, 1, 0.
        for (int i = log.Count - 1; i >= 0 && shown.Count < LogLines; i--)
            shown.Add(new LogLine(LocalServerEventText.FormatLine(log[i]),
                log[i].Code is LocalServerEventCode.Denied or LocalServerEventCode.LoginFailed
                            or LocalServerEventCode.LockedOut or LocalServerEventCode.Error
                    ? BrushOf("Brush.DangerTonalFg") : BrushOf("Brush.TextPrimary")));
        // Denied, failed logins, lockouts and errors get the danger colour; every other code uses
        // the primary text colour.
        LogList.ItemsSource = shown;
        // The placeholder text shows only when there are no lines at all.
        LogEmpty.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // The free-port offer hangs off whichever of this window's rows is failing, and only then:
    // a healthy server has no port to suggest.
    private int? OfferFor(LocalServerStatus s) => Offer(s, _offers);

    // Static + a caller-owned cache so the reuse decision is testable in isolation.
    internal static int? Offer(LocalServerStatus s, IDictionary<LocalServerKind, (LocalServerOptions Options, int? Port)> offers)
    {
        // Only PortBusy and NeedsPrivilege get an offer; any other state drops the cached one, so
        // a later failure asks the OS again.
        if (s.State is not (LocalServerState.PortBusy or LocalServerState.NeedsPrivilege))
        {
            offers.Remove(s.Kind);
            return null;
        }
        // Reuse the answer until the options change - asking the OS on every Refresh would
        // move the button out from under the pointer.
        if (offers.TryGetValue(s.Kind, out var prev) && prev.Options == s.Options) return prev.Port;
        // SuggestFree may return null, and that null is cached too, so a search that found nothing
        // is not repeated until the options change.
        int? port = LocalServerPorts.SuggestFree(s.Options);
        offers[s.Kind] = (s.Options, port);
        return port;
    }

    // The first running server, phrased the way a device beside this one would type it. No
    // running server yields "".
    internal static string ExampleLine(IReadOnlyList<LocalServerStatus> statuses, IReadOnlyList<string> addresses)
    {
        // Only the first Running status in the manager's list order is used; later running servers
        // get no example.
        var s = statuses.FirstOrDefault(x => x.State == LocalServerState.Running);
        if (s is null) return "";
        var o = s.Options;
        // A concrete bind address becomes the host. A wildcard or unparseable address falls back
        // to the first local address, then to loopback.
        bool bound = IPAddress.TryParse(o.BindAddress, out var ip) && !ip.Equals(IPAddress.Any) && !ip.Equals(IPAddress.IPv6Any);
        string host = bound ? o.BindAddress : (addresses.Count > 0 ? addresses[0] : "127.0.0.1");
        if (host.Contains(':')) host = "[" + host + "]";  // a v6 literal on its own is unreadable as a URL
        int port = o.Port;
        // Default ports are left out for TFTP 69, FTP 21 and SFTP 22, while HTTP always shows the
        // port. SFTP on 2222 gives "sftp -P 2222 user@host".
        return s.Kind switch
        {
            LocalServerKind.Tftp => $"copy running-config tftp://{host}{(port == 69 ? "" : ":" + port)}/sw01.cfg",
            LocalServerKind.Ftp => $"ftp://{(o.AllowAnonymous ? "" : o.User + "@")}{host}{(port == 21 ? "" : ":" + port)}/",
            LocalServerKind.Sftp => port == 22 ? $"sftp {o.User}@{host}" : $"sftp -P {port} {o.User}@{host}",
            _ => $"http://{host}:{port}/",
        };
    }

    /// <summary>
    /// Only TFTP is labelled UDP. TFTP on 69 with a wildcard bind gives "UDP 69"; a concrete bind
    /// address is appended after a dot.
    /// </summary>
    internal static string PortText(LocalServerOptions o)
    {
        string proto = o.Kind == LocalServerKind.Tftp ? "UDP " : "TCP ";
        bool bound = IPAddress.TryParse(o.BindAddress, out var ip) && !ip.Equals(IPAddress.Any) && !ip.Equals(IPAddress.IPv6Any);
        return proto + o.Port + (bound ? " · " + o.BindAddress : "");
    }

    // Keep the start and the end of a path; the end is the part users recognise.
    internal static string TrimMiddle(string path, int max = 40) =>
        path.Length <= max ? path : path[..((max - 1) / 3)] + "…" + path[^(max - 1 - (max - 1) / 3)..];

    /// <summary>
    /// Buttons carry their kind in Tag; a Tag of any other type makes the cast throw
    /// InvalidCastException.
    /// </summary>
    private static LocalServerKind KindOf(object sender) => (LocalServerKind)((FrameworkElement)sender).Tag!;

    // ---- actions -------------------------------------------------------

    private async void Action_Click(object sender, RoutedEventArgs e)
    {
        var kind = KindOf(sender);
        // A second click on a busy kind returns here before anything is awaited.
        if (!_busy.Add(kind)) return;
        // Redraws at once, so the row's button is disabled before the await.
        Refresh();
        try
        {
            // The state is read from the manager at click time, not from the row that was clicked.
            var st = _manager.List().First(s => s.Kind == kind);
            // A running server stops with no prompt; a start goes ahead only if the clear-text
            // dialog is confirmed for the configured port.
            if (st.State == LocalServerState.Running)
                await _manager.StopAsync(kind);
            else if (LocalServerClearTextDialog.Confirm(this, kind, _manager.List().First(s => s.Kind == kind).Options.Port))
                await _manager.StartAsync(kind);
        }
        catch (Exception ex)
        {
            // async void: an exception escaping here would crash the app.
            AppLog.Write("LocalServers", $"{kind} start/stop failed unexpectedly ({ex.GetType().Name}).");
        }
        finally
        {
            // Runs on success, cancel or exception: the kind is freed and its offer dropped, so
            // the next Refresh asks the OS afresh.
            _busy.Remove(kind);
            _offers.Remove(kind);
            Refresh();
        }
    }

    // The offer button: start on the port shown right now, so the value checked is exactly the value used.
    private async void UsePort_Click(object sender, RoutedEventArgs e)
    {
        // Reads the row bound to the button rather than its Tag; an OfferPort of 0 means the row
        // had no offer.
        if (((FrameworkElement)sender).DataContext is not ServerRow row || row.OfferPort <= 0) return;
        var kind = row.Kind;
        if (!_busy.Add(kind)) return;
        Refresh();
        try
        {
            // The dialog and StartAsync get the same port value.
            if (LocalServerClearTextDialog.Confirm(this, kind, row.OfferPort))
                await _manager.StartAsync(kind, row.OfferPort);
        }
        catch (Exception ex)
        {
            AppLog.Write("LocalServers", $"{kind} start on the offered port failed unexpectedly ({ex.GetType().Name}).");
        }
        finally
        {
            _busy.Remove(kind);
            _offers.Remove(kind);
            Refresh();
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var kind = KindOf(sender);
        // Opens the folder from the current options, not the trimmed text shown in the row.
        try { LocalServersUi.OpenFolder(_manager.List().First(s => s.Kind == kind).Options.Folder); }
        catch (Exception ex)
        {
            AppLog.Write("LocalServers", $"{kind} folder could not be opened ({ex.GetType().Name}).");
            // The exception message is shown to the user; the log line records only the type name.
            AppDialog.Show(ex.Message, LocalizationService.T("Local servers"), MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the dialog closes; the Refresh after it shows changed options,
        // and Offer sees them differ from its cached entry.
        new LocalServerSettingsDialog(_manager, KindOf(sender)) { Owner = this }.ShowDialog();
        Refresh();
    }

    private void Reveal_Click(object sender, RoutedEventArgs e)
    {
        var kind = KindOf(sender);
        // A failed Add means the kind was already revealed, so the click hides it again.
        if (!_revealed.Add(kind)) _revealed.Remove(kind);
        Refresh();
    }

    private void CopyPassword_Click(object sender, RoutedEventArgs e)
    {
        var kind = KindOf(sender);
        // The real password comes from the manager at click time, never from the masked row text;
        // nothing is copied when there is none.
        var password = _manager.List().FirstOrDefault(s => s.Kind == kind)?.Password;
        if (string.IsNullOrEmpty(password)) return;
        // The button flashes only when the clipboard write succeeds.
        if (ClipboardHelper.SetSecret(password)) Flash((Button)sender);
    }

    private void CopyAddresses_Click(object sender, RoutedEventArgs e)
    {
        var ips = LocalAddresses.List();
        // Copied addresses are joined with a plain space, unlike the dot separator on screen.
        if (ips.Count > 0 && ClipboardHelper.SetText(string.Join(" ", ips)))
            Flash((Button)sender);
    }

    // A 1.5 s label swap confirms the copy right on the button.
    private static void Flash(Button button)
    {
        // The label is captured so the tick can put it back.
        var before = button.Content;
        button.Content = LocalizationService.T("Copied");
        // DispatcherTimer raises Tick on the UI thread, and the timer stops on its first tick, so
        // it acts once.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        timer.Tick += (_, _) => { timer.Stop(); button.Content = before; };
        timer.Start();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    // ---- view models ---------------------------------------------------

    private sealed class ServerRow
    {
        /// <summary>
        /// Every value is computed once in the constructor and there is no change notification, so
        /// any update comes from Refresh building a new row.
        /// </summary>
        public ServerRow(LocalServerStatus s, bool busy, bool revealed, int? offer, Func<string, Brush> brush)
        {
            var o = s.Options;
            Kind = s.Kind;
            KindName = LocalServerEventText.KindName(s.Kind);
            PortText = LocalServersWindow.PortText(o);
            CanAct = !busy;
            ActionText = s.State == LocalServerState.Running
                ? LocalizationService.T("Stop server") : LocalizationService.T("Start server");
            SettingsTip = LocalizationService.T("Settings");
            OpenFolderTip = LocalizationService.T("Open folder");

            // Running uses the success brush, Stopped the hint brush, and every other state the
            // danger brush.
            DotBrush = brush(s.State switch
            {
                LocalServerState.Running => "Brush.Success",
                LocalServerState.Stopped => "Brush.TextHint",
                _ => "Brush.Danger",
            });
            StateText = s.State switch
            {
                LocalServerState.Running => LocalizationService.T("Running"),
                LocalServerState.Stopped => LocalizationService.T("Stopped"),
                _ => LocalizationService.T("Error"),
            };

            // TriedPort is shown when set, so a failure reports the port actually tried, such as
            // an offered one passed to StartAsync.
            int shownPort = s.TriedPort ?? o.Port;
            (InfoText, InfoTip, InfoBrush) = s.State switch
            {
                LocalServerState.PortBusy => (LocalizationService.T("Port {0} is used by another program", shownPort),
                                              LocalizationService.T("Port {0} is used by another program", shownPort),
                                              brush("Brush.DangerTonalFg")),
                LocalServerState.NeedsPrivilege => (LocalizationService.T("Port {0} needs a privilege: reinstall the package or pick a port above 1024", shownPort),
                                              LocalizationService.T("Port {0} needs a privilege: reinstall the package or pick a port above 1024", shownPort),
                                              brush("Brush.DangerTonalFg")),
                LocalServerState.Failed => (LocalizationService.T("The server stopped: {0}", s.Error ?? ""),
                                              LocalizationService.T("The server stopped: {0}", s.Error ?? ""),
                                              brush("Brush.DangerTonalFg")),
                // The value column shows the folder trimmed in the middle; the tooltip holds the full path.
                _ => (TrimMiddle(o.Folder), o.Folder, brush("Brush.TextMuted")),
            };
            // Only the two long port messages wrap; failure text and the trimmed folder stay on
            // one line.
            InfoWrapping = s.State is LocalServerState.PortBusy or LocalServerState.NeedsPrivilege
                ? TextWrapping.Wrap : TextWrapping.NoWrap;

            // The login line needs a kind that has a login, a running server and a known password;
            // otherwise every login text is empty and the line is collapsed.
            bool login = LocalServerDefaults.HasLogin(s.Kind) && s.State == LocalServerState.Running && s.Password is not null;
            LoginVisibility = login ? Visibility.Visible : Visibility.Collapsed;
            LoginText = login ? LocalizationService.T("User") + " " + o.User + "  ·  " + LocalizationService.T("Password") : "";
            // The hidden form is always eight bullets, so it does not give away the password's
            // length.
            PasswordShown = login ? (revealed ? s.Password! : new string('•', 8)) : "";
            RevealText = revealed ? LocalizationService.T("Hide") : LocalizationService.T("Show");
            CopyPasswordText = LocalizationService.T("Copy");

            // With no offer, OfferPort is 0, which UsePort_Click rejects.
            OfferVisibility = offer is null ? Visibility.Collapsed : Visibility.Visible;
            OfferPort = offer ?? 0;
            OfferText = offer is null ? "" : LocalizationService.T("Use port {0}", offer.Value);
        }

        public LocalServerKind Kind { get; }
        public string KindName { get; }
        public string PortText { get; }
        public string InfoText { get; }
        public string InfoTip { get; }
        public Brush InfoBrush { get; }
        public TextWrapping InfoWrapping { get; }
        public Brush DotBrush { get; }
        public string StateText { get; }
        public string ActionText { get; }
        public bool CanAct { get; }
        public string SettingsTip { get; }
        public string OpenFolderTip { get; }
        public Visibility LoginVisibility { get; }
        public string LoginText { get; }
        public string PasswordShown { get; }
        public string RevealText { get; }
        public string CopyPasswordText { get; }
        public Visibility OfferVisibility { get; }
        public string OfferText { get; }
        public int OfferPort { get; }

        public override string ToString() => $"{KindName}, {PortText}, {StateText}";
    }

    private sealed record LogLine(string Text, Brush Brush)
    {
        public override string ToString() => Text;
    }
}
