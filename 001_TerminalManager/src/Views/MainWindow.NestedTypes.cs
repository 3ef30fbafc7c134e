using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using TerminalManager.Controls;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.Ai;
using TerminalManager.Services.BraromexLink;
using TerminalManager.Services.PamGateway;
using TerminalManager.Services.WinRm;
using TerminalManager.ViewModels;

namespace TerminalManager.Views;

public partial class MainWindow : Window
{
    private void AddDot(Client c, SessionDot dot, ref Dictionary<int, SessionDot> dots)
    {
        // A non-positive id is looked up through DuplicateSourceOf so its dot is filed under that
        // client's key. When the lookup returns null, the id itself is the key, so the method
        // never ends up with a missing key.
        var keyId = c.Id > 0 ? c.Id : _vm.DuplicateSourceOf(c.Id) ?? c.Id;
        // When two clients share a key, the dot already stored is not simply overwritten.
        // SessionDots.Best picks between the current dot and the new one, so the order clients are
        // added in does not decide the result.
        dots[keyId] = dots.TryGetValue(keyId, out var current) ? SessionDots.Best(current, dot) : dot;
    }

    /// <summary>A palette icon geometry for code-behind callers.</summary>
    internal static Geometry IconGeometry(string name)
    {
        // Resource keys carry an "Icon." prefix: a name of "Close" looks up "Icon.Close".
        return PaletteResource<Geometry>("Icon." + name);
    }

    private static T FindInGrid<T>(string name, FrameworkElement grid) where T : class
    {
        // The cast is unchecked: a name that resolves to another type throws InvalidCastException
        // rather than returning null. A name that is not found gives null.
        return (T)grid.FindName(name);
    }

    /// <summary>Reads a typed web address, assuming https when no scheme is given. Null when it
    /// is blank or not a valid absolute address.</summary>
    internal static Uri? ParseWebAddress(string value)
    {
        // Blank or whitespace-only input never reaches Uri.TryCreate.
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var text = value.Contains("://", StringComparison.Ordinal) ? value : "https://" + value;
        // Anything that still fails to parse as an absolute address gives null instead of
        // throwing.
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }

    /// <summary>True when <paramref name="src"/> is <paramref name="root"/> or lies inside it.</summary>
    private static bool IsWithin(DependencyObject? root, DependencyObject? src)
    {
        // A null on either side counts as not within, even when both are null.
        if (root == null || src == null)
            return false;
        // Identity is tested first, so an element counts as within itself even when it is not a
        // Visual.
        if (root == src)
            return true;
        // IsAncestorOf only works between Visuals. A non-Visual source that is not the root itself
        // is reported as outside.
        return root is Visual visual && src is Visual && visual.IsAncestorOf(src);
    }

    #region BraromexLink

    /// <summary>
    /// A single dial attempt is allowed two minutes before the watchdog steps in.
    /// </summary>
    private static readonly TimeSpan AttemptWatchdog = TimeSpan.FromSeconds(120);

    /// <summary>The hub side of the reverse channel, built once per app.</summary>
    private static readonly Lazy<BraromexLinkSession> AppLinkSession = new(() => new BraromexLinkSession(
        new BraromexLinkNative(), CurrentLinkAccount, new SettingsSecretStore(), Environment.MachineName));

    /// <summary>Per-dial state for the connecting card. Async-local, so a dial on another async
    /// chain reads its own slot and never borrows this one's.</summary>
    private static readonly AsyncLocal<ConnectingPlaceholder> DialPlaceholder = new();

    /// <summary>
    /// Async-local for the same reason as DialPlaceholder: each dial chain sees only the window it
    /// set.
    /// </summary>
    private static readonly AsyncLocal<SessionWindow> DialWindow = new();

    #endregion BraromexLink

    /// <summary>Everything one connection tab holds: its client, its views and its session.</summary>
    private sealed class ConnectionTabState
    {
        public required Client Client { get; set; }

        public required TabItem TabItem { get; init; }

        public TerminalControl? Terminal { get; set; }

        public AutoReconnectEntry? AutoReconnect { get; set; }

        /// <summary>
        /// Set while an automatic reconnect is swapping a fresh tab in for this one.
        /// </summary>
        public bool AutoReplacing { get; set; }

        public string? EndedReason { get; set; }

        public LinkEndpoint? Link { get; set; }

        public LinkEndpoint? MediaLink { get; set; }

        public StageCard? ConnectingCard { get; set; }

        public bool ConnectingHidBody { get; set; }

        /// <summary>This tab's settings window, open or not. Null while the tab still owns the
        /// terminal itself; set once the session is detached into a window that owns it.</summary>
        public SessionWindow? Window { get; set; }

        /// <summary>True while a session window holds this tab's terminal rather than the tab.
        /// A second use checks this first, so nothing lands two views on one terminal.</summary>
        public bool IsDetached => Window?.Session != null;

        /// <summary>The tab's title label while it is shown, or the session window's while it is
        /// detached. The Client button's click reaches whichever one is there.</summary>
        public TextBlock? TitleText { get; set; }

        /// <summary>True while the remote shell runs under tmux. Set from the click that attaches
        /// or detaches, and cleared once the shell dies, so kill-session and attaching to a finished
        /// session are caught instead of leaving a view parked on nothing.</summary>
        public bool TmuxActive { get; set; }
        public System.Nullable<Guid> PamAccountId { get; set; }
        public string? PamAccountName { get; set; }
        public string? PamAppName { get; set; }

        public PamFilePolicy PamFiles { get; set; }
        public bool PamAccessCheck { get; set; }

        public Button? PamFilesButton { get; set; }
        public bool CommandControl { get; set; }

        /// <summary>The tab-strip chip naming who holds this tab's screen and kept it, or null when
        /// no account owns the session. Held by reference because holding lands there, not here.</summary>
        public Border? PamCommandControlChip { get; set; }

        /// <summary>This window's chip for this tab, beside the Files and Fullscreen buttons, or
        /// null in a window that has none. Held by reference, the way the tab-strip chip is, so one
        /// taken back clears both.</summary>
        public Border? PamViewOnlyChip { get; set; }

        /// <summary>True when this tab's session was dialled out of a Welcome page grid (or any
        /// place other than a plain sidebar row), so reconnect keeps it there instead of activating
        /// its normal leaf-level home. See <c>Session.FromPage</c>.</summary>
        public bool FromPage { get; set; }

        /// <summary>The host view behind <see cref="StatusDot"/>, for the surfaces that need the
        /// whole of it: a remote display's RDP/VNC control, a device's vendor web page. A web tab
        /// holds one inline; an RDP, HPE AFC, or VNC tab borrows the tab's.</summary>
        public IRemoteDisplaySession? RdpSession { get; set; }

        /// <summary>The toolbar Fullscreen button moves to the overflow popup while its host is
        /// narrow, so a session window holds this reference to the one actually in the tree.</summary>
        public Button? FullscreenButton { get; set; }

        /// <summary>The twin of <see cref="FullscreenButton"/> in the overflow popup. A window
        /// borrows whichever one is in the tree, the way it borrows the toggle buttons.</summary>
        public Button? ExtraFullscreenButton { get; set; }

        public Button? MinimizeButton { get; set; }
        public Button? CloseWindowButton { get; set; }

        /// <summary>A session window's own toolbar, while one holds this tab. Null on the tab;
        /// set once the session is detached into a window that owns it.</summary>
        public Border? Toolbar { get; set; }

        /// <summary>A session window's Files toggle. A window borrows the toggle buttons, the way
        /// it borrows the terminal: on attach it reads which panels are already up and colours its
        /// own; on detach it hands them back. Null on the tab.</summary>
        public ToggleButton? FilesButton { get; set; }

        /// <summary>A session window's Broadcast toggle, borrowed the way
        /// <see cref="FilesButton"/> is. Null on the tab.</summary>
        public ToggleButton? BroadcastButton { get; set; }

        /// <summary>A session window's AI toggle, borrowed the way
        /// <see cref="FilesButton"/> is. Null on the tab.</summary>
        public ToggleButton? AiButton { get; set; }

        /// <summary>True once an RDP tab's connection failed before it reached live. The banner over
        /// it says what happened; the Files and AI toggles only went on opening panels that close
        /// when the connection goes, so they come off for good. The toolbar stays, for Close and
        /// Fullscreen.</summary>
        public bool AiButtonSuppressed { get; set; }

        /// <summary>This tab's AI conversation panel. Null until it is first built.</summary>
        public AiChatPanel? AiPanel { get; set; }

        public ColumnDefinition? AiColumn { get; set; }

        public GridSplitter? AiColumnSplitter { get; set; }

        /// <summary>The agent <see cref="AiPanel"/> submits through, reading <see cref="Tap"/>. Null
        /// until the panel is built.</summary>
        public AiTerminalAgent? AiAgent { get; set; }

        public RdpAiAgent? RdpAiAgent { get; set; }

        /// <summary>A live session changed the CLI form its conversation runs under, so this tab's
        /// agent must be rebuilt once it is no longer streaming.</summary>
        public bool AiRebuildPending { get; set; }

        public bool RdpAiRebuildPending { get; set; }

        /// <summary>The saved conversations this tab shares across its detach and reattach. Null until
        /// the first build; every instance of this tab's panel points at the same one.</summary>
        public AiChatCollection? AiChats { get; set; }

        /// <summary>The conversation this tab's session had selected, kept as an id because the
        /// collection it names is rebuilt each load. Null when the session had none.</summary>
        public string? AiChatId { get; set; }

        /// <summary>Key a saved conversation belongs to (<see cref="TerminalManager.Services.Ai.AiChatCollection.AccountKey"/>). Set at first panel build from <see cref="CurrentLinkAccount"/>; rebuild after that does not change an existing tab.</summary>
        public string AiChatAccountKey { get; set; } = "";

        /// <summary>Relay connection uid when the session is a BraromexLink tunnel (<see cref="TerminalManager.Services.Ai.AiChatCollection.LinkConnectionUid"/>). Same first-build-only rule as <see cref="AiChatAccountKey"/>.</summary>
        public string AiChatConnectionUid { get; set; } = "";

        public TerminalTap? Tap { get; set; }

        /// <summary>What this tab's AI panel reads to do its work. Every transport wires one.</summary>
        public ICommandTerminal? AiTerminal { get; set; }

        public SshTerminalService? SshSession { get; set; }

        public SftpPanel? SftpPanel { get; set; }

        /// <summary>The one file panel an SFTP client's tab holds, once <see cref="BuildSftpTab"/>
        /// has built it. Null until that build. SFTP has no terminal, so nothing else in a tab's
        /// state reaches it; detach and reattach reach it through here.</summary>
        public SftpFilePanel? SftpFileTab { get; set; }

        public TelnetTerminalService? TelnetSession { get; set; }

        public SerialTerminalService? SerialSession { get; set; }

        public IWinRmTerminalSession? WinRmSession { get; set; }

        /// <summary>The send closure a PowerShell tab's AI panel shares with its broadcast row.</summary>
        public Action<string>? WinRmInput { get; set; }

        /// <summary>This tab's web view, once BuildWebTab has created it. Null until the tab has
        /// been opened. Detach and reattach reach the same view through here, the way the terminal
        /// reaches <see cref="Terminal"/>.</summary>
        public WebTabControl? WebTab { get; set; }

        public VncControl? VncTab { get; set; }

        public ArdControl? ArdTab { get; set; }

        /// <summary>The tab's debug log toggle. Borrowed by a session window the way the other
        /// toggle buttons are.</summary>
        public ToggleButton? ArdDebugButton { get; set; }

        public Action<string>? InputHandler { get; set; }

        public Action<uint, uint>? ResizeHandler { get; set; }

        public SessionLogService? SessionLog { get; set; }

        public bool IsPinned { get; set; }

        public Icon? PinIcon { get; set; }

        /// <summary>The tab context menu's Pin/Unpin item, so it can be kept current if
        /// pinning and unpinning ever happen without going through <see cref="TogglePin"/>.</summary>
        public MenuItem? PinMenuItem { get; set; }

        public Ellipse? StatusDot { get; set; }

        /// <summary>The label's left-edge accent bar, kept in step with
        /// <see cref="ToolbarTitle"/> on a detached session window.</summary>
        public Rectangle? LabelStripe { get; set; }

        /// <summary>The overlay shown while this tab's session is down.</summary>
        public Border? ReconnectOverlay { get; set; }

        /// <summary>The lost-connection card while <see cref="ReconnectOverlay"/> is showing. Its
        /// host tells the card as well as swapping the parts, because its Reconnect and Close need
        /// to know the attempt is over, and they live up here.</summary>
        public LostConnectionCard? LostCard { get; set; }

        /// <summary>The label text block in this tab's own toolbar.</summary>
        public TextBlock? ToolbarTitle { get; set; }

        /// <summary>The glyph or BraromexLink mark next to <see cref="ToolbarTitle"/>, kept with it
        /// so the tab and window titles both show the client kind while a window holds the
        /// session.</summary>
        public FrameworkElement? TitleIcon { get; set; }

        public ConnectionMark? TitleMark { get; set; }

        /// <summary>How much of the shell-integration command has been sent.</summary>
        public int ShellIntegrationSent { get; set; }

        /// <summary>Restores the terminal's input handling when the filter ends.</summary>
        public ShellIntegrationEchoFilter? EchoFilter { get; set; }

        /// <summary>True when this session's shell is bash, false when it is another shell, null
        /// when it has not reported.</summary>
        public bool? ShellIntegrationUsesBash { get; set; }

        /// <summary>The last CWD the broadcast row showed for this session.</summary>
        public string? LastCwd { get; set; }

        /// <summary>When <see cref="LastCwd"/> was last read, so a value from a
        /// session that has since dropped back to plain replies expires.</summary>
        public DateTime LastCwdUtc { get; set; }

        /// <summary>Holds whatever this tab shows today: the terminal, SFTP panel, web view,
        /// VNC control, ARD control, or RDP host. Kept opaque
        /// rather than spelled out because splitting turns the tab into a column holding several of
        /// these plus the second pane, and everything that puts the session somewhere (attach,
        /// pin out, fullscreen, close) takes this one element rather than naming its child.</summary>
        public FrameworkElement? Body { get; set; }

        /// <summary>The column holding the split, once the tab is split. Null while unsplit, which
        /// is almost all the time.</summary>
        public Grid? SplitHost { get; set; }

        /// <summary>The second pane, once the tab is split. Null while unsplit.</summary>
        public SecondPane? Second { get; set; }

        /// <summary>The dot's current state.</summary>
        public TabStatus BarStatus { get; set; }

        /// <summary>When the session came up, for the About connection detail.
        /// Null while still connecting.</summary>
        public DateTime? ConnectedAtUtc { get; set; }

        /// <summary>When the session went down, for the same detail. Null while it is up.</summary>
        public DateTime? EndedAtUtc { get; set; }

        /// <summary>
        /// The terminal size last known for this tab, in character cells.
        /// </summary>
        public int Columns { get; set; }

        public int Rows { get; set; }

        public bool VaultEnabled { get; set; }

        /// <summary>When this tab's session last produced output, kept current without
        /// walking the terminal. Drives <see cref="RefreshStatusDots"/>'s yellow/red transition
        /// and stays meaningful on an RDP tab, which has no terminal.</summary>
        public DateTime LastOutputUtc { get; set; } = DateTime.UtcNow;
    }

    /// <summary>One client this window still has to reconnect, by the attempt behind the tab
    /// or pane it is shown on.</summary>
    private sealed class AutoReconnectEntry
    {
        /// <summary>
        /// The tab the client was on when it dropped. It stays the old tab until NewTab replaces
        /// it.
        /// </summary>
        public required ConnectionTabState Tab { get; set; }

        /// <summary>What the client is called, kept so the watchdog can still
        /// recognise it after the dial that could have named it is forgotten.</summary>
        public required string Label { get; set; }

        public AutoReconnectAttempt? Attempt { get; set; }

        /// <summary>The tab this single attempt built, fresh on every retry.
        /// <see cref="Tab"/> stays the old tab until this one is swapped in.</summary>
        public ConnectionTabState? NewTab { get; set; }

        /// <summary>What the last attempt put on show, so a retry starts where the client was,
        /// not on whatever the click last landed.</summary>
        public object? SelectionToRestore { get; set; }

        public IInputElement? FocusToRestore { get; set; }
        public AutoReconnectMachine Machine { get; } = new(3);
        public DispatcherTimer? Watchdog { get; set; }
        /// <summary>
        /// Records whether this attempt created a tab of its own, as distinct from reusing Tab.
        /// </summary>
        public bool AttemptOpenedTab { get; set; }

        /// <summary>A split pane that died, by the client it was showing, instead of whole
        /// tab through <see cref="Tab"/>. Null for a tab.</summary>
        public Client? PaneClient { get; set; }

        /// <summary>
        /// The dead pane's orientation, kept so a rebuilt pane can be split the same way.
        /// </summary>
        public bool PaneHorizontal { get; set; }

        public SecondPane? Pane { get; set; }

        public bool IsPane => PaneClient != null;
        public bool QuestionWaiting { get; set; }

        public bool AskPending { get; set; }

        public bool ParkedBesidePane { get; set; }
    }

    /// <summary>What to show in place of a tab while its connection is not yet live: typically
    /// "Connecting..." or an error.</summary>
    private sealed class ConnectingPlaceholder
    {
        /// <summary>
        /// The client is fixed at construction. Everything else on the placeholder changes as the
        /// dial goes on.
        /// </summary>
        public ConnectingPlaceholder(Client client) => Client = client;

        /// <summary>The client this dial is for.</summary>
        public Client Client { get; }

        public TabItem? TabItem { get; set; }

        public DispatcherTimer? Delay { get; set; }
        /// <summary>
        /// Set once the placeholder has been taken down, so later callbacks for this dial can tell
        /// it is gone.
        /// </summary>
        public bool Closed { get; set; }

        /// <summary>True once the worker has handed the terminal to the connection, whether by
        /// taking this tab or by leaving it to open its own detached window. Distinct from
        /// <see cref="TabItem"/> having been cleared, because the detached path leaves that null
        /// and never swaps the placeholder out for a real tab.</summary>
        public bool Taken { get; set; }

        public bool Automatic { get; init; }

        /// <summary>What was on screen before the placeholder went in.</summary>
        public object? SelectedBefore { get; set; }

        /// <summary>The window whose top strip was told to show Connecting.... Null on the tab
        /// path.</summary>
        public SessionWindow? Window { get; set; }

        /// <summary>
        /// True once the window has been told to show Connecting..., so the same message is not
        /// sent to it twice.
        /// </summary>
        public bool WindowTold { get; set; }

        public Border? Toolbar { get; set; }

        /// <summary>The window's own Fullscreen button, kept the way
        /// <see cref="Toolbar"/> is.</summary>
        public Button? FullscreenButton { get; set; }

        public Button? MinimizeButton { get; set; }
    }

    /// <summary>Runs its release once, on the first dispose.</summary>
    private sealed class PlaceholderHold : IDisposable
    {
        private Action? _release;

        public PlaceholderHold(Action release) => _release = release;

        public void Dispose()
        {
            // The release runs before the field is cleared.
            _release?.Invoke();
            // Clearing the field makes every later Dispose a no-op, so the release runs at most
            // once however many owners dispose the hold.
            _release = null;
        }
    }

    /// <summary>One dial sent to an already-open window, waiting on its answer.</summary>
    private sealed class WaitingWindow
    {
        public bool WasPinned { get; init; }

        /// <summary>Set once this window opens the connection.</summary>
        public bool Claimed { get; set; }

        /// <summary>How many times the dial has been sent to the window.</summary>
        public int Dials { get; set; }
    }

    /// <summary>One pointer gesture on a tab. The drag rules live in <see cref="TabDragGesture"/>;
    /// this is only the render-side state around them.</summary>
    private sealed class TabDrag
    {
        public required ConnectionTabState State { get; init; }
        public required TabDragGesture Rules { get; init; }
        public ScreenRect? WindowRect { get; init; }

        public SessionWindow? SnapFrom { get; set; }

        /// <summary>Where the tab sat the last time the preview changed, so a frame that landed on
        /// the same slot does nothing.</summary>
        public int SnapAt { get; set; }
        /// <summary>
        /// The pane placement as it stood before the drag began.
        /// </summary>
        public (string Kind, bool Horizontal)? PlacementBefore { get; init; }
    }

    private sealed record RestorableSession(Client Client, string Mode);

    /// <summary>
    /// On a SplitHost, the second pane: dialled independently of the tab's own session and torn
    /// down with the split.
    /// </summary>
    private sealed class SecondPane
    {
        public required Client Client { get; init; }
        public required TerminalControl Terminal { get; init; }
        public SshTerminalService? Ssh { get; set; }
        public IWinRmTerminalSession? WinRm { get; set; }

        /// <summary>The send closure the pane's broadcast panel gave its terminal. A pane over a
        /// PowerShell device has no <see cref="Ssh"/> behind it, so the send closure is kept here.</summary>
        public Action<string>? WinRmInput { get; set; }

        /// <summary>The local line editor of the pane's WinRM shell, which typed keys pass through.</summary>
        public WinRmLineEditor? LineEditor { get; set; }

        /// <summary>Whether the pane's own connection is still up.</summary>
        public bool IsConnected => Ssh?.IsConnected == true || WinRm?.IsConnected == true;

        public Action<string>? InputHandler { get; set; }

        public Action<uint, uint>? ResizeHandler { get; set; }

        public Ellipse? StatusDot { get; set; }
        public TabStatus Status { get; set; }
        public GridSplitter? Splitter { get; set; }

        /// <summary>Holds <see cref="Terminal"/> alone, in a one-cell grid, so the lost-connection
        /// card below can cover it without taking over the terminal's own grid.</summary>
        public Border? Container { get; set; }

        /// <summary>The card parked over <see cref="Container"/> while the pane's own connection is
        /// down.</summary>
        public Border? LostOverlay { get; set; }

        /// <summary>The card's own controls, the way the tab's own
        /// <see cref="ConnectionTabState.LostCard"/> is.</summary>
        public LostConnectionCard? LostCard { get; set; }

        /// <summary>
        /// Set while the pane is closing itself after its shell exited.
        /// </summary>
        public bool ClosingAfterExit { get; set; }

        /// <summary>
        /// Set once the pane's own session has ended.
        /// </summary>
        public bool Ended { get; set; }

        /// <summary>The split's orientation.</summary>
        public bool Horizontal { get; set; }

        /// <summary>True once the pane has shown live output.</summary>
        public bool WasUp { get; set; }

        public DateTime LastOutputUtc { get; set; } = DateTime.UtcNow;

        /// <summary>The attempt behind this pane while Auto-Reconnect is watching it, or null
        /// for a pane the user opened themselves.</summary>
        public AutoReconnectEntry? AutoReconnect { get; set; }

        public LinkEndpoint? Link { get; set; }
    }

    /// <summary>Picks OSC 7 working-directory reports out of a terminal's output stream.</summary>
    private sealed class CwdOscParser
    {
        /// <summary>
        /// The limit on one report's payload in characters. A longer report is dropped whole rather
        /// than buffered without end.
        /// </summary>
        private const int MaxOscPayload = 8192;

        /// <summary>
        /// Outside a report this holds only the last four characters seen, to spot the opener.
        /// Inside one it holds the payload.
        /// </summary>
        private readonly StringBuilder _buf = new();
        private bool _inSeq;

        /// <summary>Scans one chunk of output and returns the last directory reported in it,
        /// or null when it held none. A report split across chunks is carried over.</summary>
        public string? Feed(string data)
        {
            // Only the last complete report in the chunk is returned, so several directory changes
            // in one chunk collapse to the final one.
            string? cwd = null;
            foreach (var ch in data)
            {
                if (!_inSeq)
                {
                    _buf.Append(ch);
                    // A four-character sliding window: the opener ESC ] 7 ; can straddle two
                    // chunks and still be found, because the window lives across Feed calls.
                    if (_buf.Length > 4)
                        _buf.Remove(0, _buf.Length - 4);
                    // Only OSC 7 is recognised. Other OSC numbers fall through and never enter a
                    // report.
                    if (_buf.Length == 4 && _buf[0] == '\u001b' && _buf[1] == ']' && _buf[2] == '7' && _buf[3] == ';')
                    {
                        _inSeq = true;
                        // The opener's own characters are dropped, so the payload starts right
                        // after the semicolon.
                        _buf.Clear();
                    }
                }
                else if (_buf.Length > MaxOscPayload)
                {
                    _buf.Clear();
                    _inSeq = false;
                }
                else if (ch == '\a' || ch == '\u001b')
                {
                    var payload = _buf.ToString();
                    _buf.Clear();
                    _inSeq = false;
                    var parsed = CwdFromReport(payload);
                    // A report that does not parse leaves any earlier directory from this chunk in
                    // place.
                    if (parsed != null)
                        cwd = parsed;
                }
                else
                {
                    _buf.Append(ch);
                }
            }
            return cwd;
        }

        /// <summary>The path in one report, either a file:// URL or a bare absolute path, or null
        /// when it is neither or holds control characters.</summary>
        internal static string? CwdFromReport(string data)
        {
            var match = Regex.Match(data, @"^file://[^/]*(/[^\n\r\u2028\u2029]*)\z");
            // A payload that is not a file URL is still taken when it is a bare absolute path.
            // Anything else, such as a relative path, gives null.
            var path = match.Success ? match.Groups[1].Value : data.StartsWith('/') ? data : null;
            if (path == null)
                return null;
            // A malformed escape keeps the raw path rather than dropping the report, so
            // "/tmp/100%" comes back unchanged.
            var decoded = DecodeLikeDecodeUriComponent(path) ?? path;
            // Control characters are checked after decoding, so an escaped one such as %0A is
            // caught as well.
            return decoded.Any(char.IsControl) ? null : decoded;
        }

        /// <summary>Percent-decodes as UTF-8, returning null on a malformed escape or invalid bytes.</summary>
        private static string? DecodeLikeDecodeUriComponent(string s)
        {
            // A path with no '%' comes back as it is, with no copying.
            if (s.IndexOf('%') < 0)
                return s;

            // throwOnInvalidBytes is set, so an invalid UTF-8 sequence throws
            // DecoderFallbackException. The catch below turns that into null instead of letting a
            // replacement character in.
            var utf8 = new UTF8Encoding(false, true);
            var sb = new StringBuilder(s.Length);
            var bytes = new List<byte>();
            var i = 0;
            while (i < s.Length)
            {
                if (s[i] != '%')
                {
                    sb.Append(s[i]);
                    i++;
                    continue;
                }

                bytes.Clear();
                // A run of consecutive escapes is gathered into one byte buffer before decoding. A
                // multi-byte character spread over several escapes, as in "%C3%A9", then decodes
                // as the single character it encodes, not as broken halves.
                while (i < s.Length && s[i] == '%')
                {
                    // Every '%' needs two hex digits after it. A '%' at or near the end, or
                    // followed by a non-hex character, fails the whole decode.
                    if (i + 2 >= s.Length || !Uri.IsHexDigit(s[i + 1]) || !Uri.IsHexDigit(s[i + 2]))
                        return null;
                    // Each escape takes three characters: the '%' and two hex digits giving one
                    // byte.
                    bytes.Add(Convert.ToByte(s.Substring(i + 1, 2), 16));
                    i += 3;
                }

                try
                {
                    sb.Append(utf8.GetString(bytes.ToArray()));
                }
                catch (DecoderFallbackException)
                {
                    return null;
                }
            }
            return sb.ToString();
        }
    }

    public readonly record struct SyncStripeButtons(SyncStripeAction Action, bool Close);
}
