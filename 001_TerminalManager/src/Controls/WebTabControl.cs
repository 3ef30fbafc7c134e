/*
 * Hosts one embedded WebView2 browser tab in two modes: an ordinary tab for a device address, and
 * a gateway tab built from a PamWebSession. InitializeAsync starts the engine once. The ordinary
 * path configures it through ConfigureCore; the session path goes through InitializePamAsync and
 * ConfigurePamCoreAsync, which lock settings down, filter navigations, refuse permissions and
 * downloads, and let the session's relay answer proxy authentication. Certificate, basic-auth and
 * permission events are held open with deferrals and answered by dialogs run on the dispatcher,
 * while per-tab sets remember the answers. Engine events drive the toolbar, find bar, zoom, crash
 * and blocked panels, and Dispose tears everything down; for session tabs that includes deleting
 * the per-session profile once the browser process has exited.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Services.BraromexLink;
using TerminalManager.Services.PamGateway;
using TerminalManager.Services.PamWeb;
using static TerminalManager.Services.WebTabRules;
using TerminalManager.Views;

namespace TerminalManager.Controls;

public partial class WebTabControl : UserControl
{
    /// <summary>
    /// Set only by the session constructor. A non-null _pam switches the shared methods (menu,
    /// keys, Run, Enter in the field, Dispose) onto the gateway behaviour.
    /// </summary>
    private readonly PamWebSession? _pam;
    private readonly PamProxyAnswer? _pamProxy;
    private readonly PamCredentialPanelModel? _pamCredentials;
    private readonly PamCredentialPanel? _pamPanel;
    private readonly PamWebTopBar? _pamBar;
    /// <summary>
    /// Maps a navigation id to its address and the Stopwatch timestamp when it first started.
    /// Redirects reuse the id and keep the original timestamp, and NavigationCompleted removes the
    /// entry, so only failures of tracked navigations are looked up.
    /// </summary>
    private readonly Dictionary<ulong, (string Uri, long Started)> _pamNavigations = new();
    /// <summary>
    /// The gateway CA loaded from session.CaDer. It is checked against the session's SPKI hash
    /// before any browser starts and is disposed when profile deletion ends.
    /// </summary>
    private System.Security.Cryptography.X509Certificates.X509Certificate2? _pamCa;
    private CoreWebView2EnvironmentOptions? _pamOptions;
    private CoreWebView2Environment? _pamEnvironment;
    private string? _pamFolder;
    /// <summary>
    /// A sentence chosen before the session's Ended event arrives; OnPamEnded prefers it over the
    /// end's own sentence.
    /// </summary>
    private string? _pamEndText;
    /// <summary>
    /// Set when the browser process exited, so teardown resolves _pamBrowserExited itself because
    /// no exit event can follow.
    /// </summary>
    private bool _pamBrowserGone;
    /// <summary>
    /// Completed by the environment's BrowserProcessExited event or by teardown;
    /// DeletePamProfileAsync waits on it before deleting the profile folder.
    /// </summary>
    private readonly TaskCompletionSource _pamBrowserExited =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed once the profile deletion attempt ends, whether or not the folder was removed.
    /// </summary>
    private readonly TaskCompletionSource _pamProfileGone =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// 0 while running, 1 once torn down. OnPamEnded and DisposePam both flip it with
    /// Interlocked.Exchange, so only the first of them runs, and every await during setup re-reads
    /// it.
    /// </summary>
    private int _pamTeardown;
    /// <summary>
    /// Id of the latest navigation that passed the filter; a refusal lookup for an older id stops
    /// early.
    /// </summary>
    private ulong _pamLastNavigation;
    private Window? _pamWindow;
    /// <summary>
    /// Counters of what the gateway handlers refused, readable from inside the assembly.
    /// </summary>
    internal int PamPermissionsDenied, PamDownloadsCancelled, PamNavigationsRefused;
    /// <summary>
    /// One entry per certificate error the gateway handler judged, with its request address and the
    /// verdict.
    /// </summary>
    internal readonly List<(string Uri, bool Genuine)> PamCertificateVerdicts = new();
    /// <summary>
    /// Counts finished refusal lookups per exact address, keyed ordinally; concurrent because
    /// lookups finish after awaits.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int>
        _pamRefusalLookups = new(StringComparer.Ordinal);

    /// <summary>
    /// Reads every value under one policy key into a case-insensitive map. Returns null when the
    /// key exists in no view and nothing failed. Machine keys are read from the 64-bit view and
    /// then the 32-bit view. A non-empty value overwrites, while an empty one only fills a missing
    /// name, so 64-bit X="" plus 32-bit X="1" yields "1".
    /// </summary>
    private static IReadOnlyDictionary<string, string?>? ReadWebView2Policy(string path)
    {
        var machine = path.StartsWith(@"HKLM\", StringComparison.Ordinal);
        var hive = machine ? Microsoft.Win32.RegistryHive.LocalMachine
                           : Microsoft.Win32.RegistryHive.CurrentUser;
        // Drops the five-character hive prefix, such as HKLM\, to leave the subkey path.
        var sub = path[5..];
        Dictionary<string, string?>? values = null;
        foreach (var view in machine
            ? new[] { Microsoft.Win32.RegistryView.Registry64,
                      Microsoft.Win32.RegistryView.Registry32 }
            : new[] { Microsoft.Win32.RegistryView.Default })
        {
            try
            {
                using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
                using var key = root.OpenSubKey(sub);
                if (key is null) continue;
                // Created lazily so a key missing from every view keeps the result null.
                values ??= new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                foreach (var name in key.GetValueNames())
                {
                    var text = key.GetValue(name)?.ToString();
                    if (!string.IsNullOrEmpty(text) || !values.ContainsKey(name))
                        values[name] = text;
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException
                                        or UnauthorizedAccessException or IOException)
            {
                // One of the two branches may be unreadable; the other still gets read.
                values ??= new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                // A "*" entry marks that some view could not be read, so an unreadable policy can
                // be told apart from an absent one.
                values["*"] = "unreadable";
            }
        }
        return values;
    }
    /// <summary>
    /// Fingerprints accepted during this tab's life. This set and the rejected set below are both
    /// cleared once WebCertExceptions.Generation moves past _certGeneration.
    /// </summary>
    private readonly HashSet<string> _sessionTrustedFps =
        new(StringComparer.OrdinalIgnoreCase);
    private int _certGeneration = WebCertExceptions.Generation;
    private readonly HashSet<string> _sessionRejectedFps =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Origins already given the stored credentials. A second challenge from the same origin is
    /// left untouched until a successful non-401 navigation clears the set.
    /// </summary>
    private readonly HashSet<string> _basicAuthAnswered =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Open permission questions keyed by page, origin and permission id. Each list holds the
    /// request arguments and deferrals that the single dialog answer completes.
    /// </summary>
    private readonly Dictionary<(object Page, string Origin, string Kind),
        List<(CoreWebView2PermissionRequestedEventArgs Args, CoreWebView2Deferral Deferral)>>
        _openQuestions = new();
    /// <summary>
    /// Cached by InitializeAsync so repeated calls share one start; RestartBrowserAsync clears it
    /// so a new start happens.
    /// </summary>
    private Task? _initTask;
    private readonly string _initialUrl;
    private readonly bool _ignoreCertErrors;
    /// <summary>
    /// Stored credentials, offered only to the device origin; empty strings when none were given.
    /// </summary>
    private readonly string _username;
    private readonly string _password;
    private readonly string _trustedHost;            // the device; "" when the input wasn't parseable
    private readonly string? _linkAgent;
    private readonly int _trustedPort;               // -1 when the host is unknown
    private readonly string _trustedScheme;          // "" when the host is unknown
    private readonly List<WebPopupWindow> _popups = new();
    /// <summary>
    /// Static and shared by every tab, so together with the per-tab list it caps popups at 5 per
    /// tab and 10 in the process.
    /// </summary>
    private static int _allPopups;
    private readonly BraromexLinkWebProxyRule? _proxy;
    /// <summary>
    /// Not readonly: InitializeCoreAsync moves to an alternate folder when the profile is still
    /// held by a browser started with other arguments.
    /// </summary>
    private string _profileFolder;
    private string? _browserArguments;
    private bool _loading;
    private string? _lastUrl;
    /// <summary>
    /// Set by RestartBrowserAsync so a restarted engine reopens the last page instead of the start
    /// address.
    /// </summary>
    private string? _restartUrl;
    private bool _browserGone;
    private readonly TabBudget _tabBudget = new(10, 10d);
    /// <summary>
    /// Certificate pins are stored under this identity host, derived from the device host and link
    /// agent, rather than under _trustedHost directly.
    /// </summary>
    private string PinHost => LinkEndpointResolver.IdentityHost(_trustedHost, _linkAgent);
    internal string? LinkBrowserArguments => _browserArguments;
    /// <summary>
    /// Test hooks that replace the permission and certificate dialogs, observe popup creation, add
    /// browser arguments and capture the address error; when a hook is null the real UI runs.
    /// </summary>
    internal static Func<string, string?, (bool Decided, bool Allowed, bool Remember)>?
        AnswerPermissionForTests;
    internal static Func<HostKeyPromptInfo, HostKeyDecision>? AnswerCertificateForTests;
    internal static Action<WebPopupWindow>? PopupCreatedForTests;
    internal static string? ExtraBrowserArgumentsForTests;
    internal static Action<string>? AddressRefusedForTests;

    public WebTabControl(string url, bool ignoreCertErrors, string username = "", string password = "",
        BraromexLinkWebProxyRule? proxy = null, string? linkProfile = null, string? linkAgent = null)
    {
        _proxy = proxy;
        _linkAgent = linkAgent;
        // Link tabs get a profile folder per link profile, separate from the shared default
        // profile.
        _profileFolder = proxy is null ? "WebView2" : "WebView2-link-" + linkProfile;
        InitializeComponent();
        IndeterminateBar.PauseWhileMinimized(LoadingBar);
        Loaded += (_, _) => LocalizationService.Instance.ApplyTo(this);
        // Closes the full-screen notice when the tab leaves the tree, so the popup does not stay
        // on screen without its page.
        Unloaded += (_, _) => ShowFullScreenNotice(null);
        // Centres the notice horizontally over the target, 24 pixels from its top; for an 800-wide
        // target and a 300-wide popup, x = 250.
        FullScreenNotice.CustomPopupPlacementCallback = (popup, target, _) =>
            new[] { new CustomPopupPlacement(new Point((target.Width - popup.Width) / 2, 24),
                                             PopupPrimaryAxis.Horizontal) };
        _initialUrl = NormalizeUrl(url);
        _ignoreCertErrors = ignoreCertErrors;
        _username = username ?? "";
        _password = password ?? "";
        // The normalized start address defines the trusted origin. Scheme, host and port must all
        // match later before credentials are sent or a certificate is accepted; an address that
        // does not parse leaves the host empty, and then IsTrustedOrigin is false for everything.
        if (Uri.TryCreate(_initialUrl, UriKind.Absolute, out var first))
        {
            _trustedHost = WebTabRules.BrowserHost(first); _trustedPort = first.Port;
            _trustedScheme = first.Scheme;
        }
        else { _trustedHost = ""; _trustedPort = -1; _trustedScheme = ""; }
        // The field and the lock icon reflect the start address before any engine exists.
        ShowInField(_initialUrl);
        UpdateLock(_initialUrl);
    }

    /// <summary>
    /// A web application reached through the access gateway: the page goes through the session's
    /// relay, with the gateway's bar on top and the account panel on the side.
    /// </summary>
    public WebTabControl(PamWebSession session) : this(session.StartUrl, ignoreCertErrors: false)
    {
        _pam = session;
        // The proxy answer is bound to the session's relay port; it decides which challenges get
        // the relay password.
        _pamProxy = new PamProxyAnswer(session.RelayPort);
        // The credential model receives ScheduleOnUi, so its delayed steps run on this tab's
        // dispatcher.
        _pamCredentials = new PamCredentialPanelModel(session.Username, session.AccountName,
            session.RequestCredentialAsync, new PamClipboard(), ScheduleOnUi);
        _pamPanel = new PamCredentialPanel(_pamCredentials);
        _pamBar = new PamWebTopBar(session.ServerName, session.AccountName, session.Notice,
            session.FilesHint, session.ClipboardHint, () => session.Elapsed, session.MaxLength,
            new PamWebLimitNotices(session));
        // Toggles the account panel; closing it also tells the model to hide any revealed value.
        _pamBar.AccountToggled += () =>
        {
            bool open = PamPanelHost.Visibility != Visibility.Visible;
            PamPanelHost.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            if (!open) _pamCredentials.Hide();
        };
        PamBarHost.Content = _pamBar;
        PamBarHost.Visibility = Visibility.Visible;
        PamPanelHost.Content = _pamPanel;
        ApplyPamTexts();
        // The session ends on its own thread; the tab is torn down on its own.
        session.Ended += end => Dispatcher.BeginInvoke(new Action(() => OnPamEnded(end)));
        // A revealed password is hidden again as soon as the window loses the focus.
        Loaded += (_, _) =>
        {
            // Loaded can fire again when the tab is re-hosted, so the window's Deactivated is
            // subscribed only once, and never after teardown; DisposePam removes it.
            if (_pamWindow is not null || Volatile.Read(ref _pamTeardown) != 0) return;
            _pamWindow = Window.GetWindow(this);
            if (_pamWindow is not null) _pamWindow.Deactivated += OnPamWindowDeactivated;
        };
    }

    /// <summary>Runs <paramref name="action"/> once on this tab's thread after <paramref name="delay"/>.</summary>
    private IDisposable ScheduleOnUi(TimeSpan delay, Action action)
    {
        // One-shot: the tick stops the timer before running the action. Disposing the returned
        // handle before the interval elapses cancels the action, and disposing it afterwards has
        // no effect.
        var timer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher) { Interval = delay };
        timer.Tick += (_, _) => { timer.Stop(); action(); };
        timer.Start();
        return new ScheduledTick(timer);
    }

    private sealed class ScheduledTick(DispatcherTimer timer) : IDisposable
    {
        public void Dispose() => timer.Stop();
    }

    /// <summary>
    /// Runs for every Deactivated of the host window while the tab is alive.
    /// </summary>
    private void OnPamWindowDeactivated(object? sender, EventArgs e)
        => _pamCredentials?.FocusLost();

    /// <summary>
    /// Labels of the blocked and ended panels, set once when the session tab is built.
    /// </summary>
    private void ApplyPamTexts()
    {
        BlockedTitle.Text = LocalizationService.T("Blocked by the gateway");
        BlockedBackBtn.Content = LocalizationService.T("Go back");
        EndedTitle.Text = LocalizationService.T("The web session has ended.");
    }

    internal PamWebSession? Pam => _pam;
    internal string? PamBrowserArguments => _pamOptions?.AdditionalBrowserArguments;
    internal CoreWebView2EnvironmentOptions? PamEnvironmentOptions => _pamOptions;
    internal string? PamProfileFolder => _pamFolder;
    internal PamCredentialPanelModel? PamCredentials => _pamCredentials;
    internal PamCredentialPanel? PamPanel => _pamPanel;
    internal PamWebTopBar? PamTopBar => _pamBar;
    internal PamProxyAnswer? PamProxy => _pamProxy;
    internal Task PamProfileGone => _pamProfileGone.Task;
    public event Action<PamWebEnd>? PamEnded;

    /// <summary>
    /// Builds the session browser step by step, and an early step can refuse it. An ended session,
    /// an overriding WebView2 setting or a CA whose SPKI hash differs from the session's all throw
    /// before any browser starts. After each await the teardown flag is read again, because the tab
    /// can close while the engine starts; in that case the browser is torn down instead of
    /// configured.
    /// </summary>
    private async Task InitializePamAsync()
    {
        var session = _pam!;
        if (Volatile.Read(ref _pamTeardown) != 0 || session.HasEnded)
            throw new InvalidOperationException(LocalizationService.T("The web session has ended."));
        var exe = System.IO.Path.GetFileName(Environment.ProcessPath ?? "FenneNex.exe");
        // Looks for WebView2 settings for this executable in environment variables or in registry
        // policy read by ReadWebView2Policy; any setting reported as overriding refuses the
        // session with its sentence.
        var overriding = PamWebTabRules.OverridingSetting(
            Environment.GetEnvironmentVariable, ReadWebView2Policy, [exe]);
        if (overriding is not null)
            throw new InvalidOperationException(PamWebTabRules.RefusalSentence(overriding));
        _pamCa = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(session.CaDer);
        // A CA that does not match the hash the session announced ends the session. The protocol
        // error text is kept in _pamEndText so the ended panel shows it.
        if (!string.Equals(PamWebTabRules.SpkiSha256(_pamCa), session.CaSpkiSha256,
            StringComparison.OrdinalIgnoreCase))
        {
            _pamEndText = PamErrorText.WebSessionProtocol();
            session.CloseAsync();
            throw new InvalidOperationException(_pamEndText);
        }
        // Each session gets its own profile folder, marked live before the stale sweep so the
        // sweep leaves it alone.
        string folder = PamWebProfiles.FolderFor(session.SessionId);
        PamWebProfiles.MarkLive(folder);
        _pamFolder = folder;
        PamWebProfiles.SweepStaleOnce();
        // The browser arguments route the engine through the session's relay port; test extras are
        // appended after a space.
        _pamOptions = new CoreWebView2EnvironmentOptions(
            PamWebTabArguments.For(session.RelayPort) +
            (ExtraBrowserArgumentsForTests is { Length: > 0 } x ? " " + x : ""));
        var environment = await CoreWebView2Environment.CreateAsync(
            null, RealProfileGuard.Check(folder), _pamOptions);
        _pamEnvironment = environment;
        // Subscribed before the teardown check, so an exit during teardown still completes the
        // wait used by profile deletion.
        environment.BrowserProcessExited += (_, _) => _pamBrowserExited.TrySetResult();
        // Closed while the environment was created: no engine will attach, so the exit wait is
        // resolved here.
        if (Volatile.Read(ref _pamTeardown) != 0) { _pamBrowserExited.TrySetResult(); return; }
        var options = environment.CreateCoreWebView2ControllerOptions();
        // InPrivate mode keeps the session's browsing data out of persistent profile storage.
        options.IsInPrivateModeEnabled = true;
        await WebView.EnsureCoreWebView2Async(environment, options);
        // Closed while the control started: the browser is torn down right away.
        if (Volatile.Read(ref _pamTeardown) != 0) { TearDownPamBrowser(); return; }
        var core = WebView.CoreWebView2;
        _browser = core;
        // ConfigurePamCoreAsync subscribes its navigation filter first, so a navigation it
        // cancelled reaches the handler below with Cancel set and is skipped.
        await ConfigurePamCoreAsync(core);
        core.SourceChanged += (_, _) => SyncAddress();
        core.HistoryChanged += (_, _) =>
        {
            BackBtn.IsEnabled = core.CanGoBack;
            ForwardBtn.IsEnabled = core.CanGoForward;
        };
        // Records the navigation and keeps the first start time across redirects, which share the
        // id. The loading bar starts only for the first leg, and a blocked panel left from an
        // earlier page is removed.
        core.NavigationStarting += (_, e) =>
        {
            if (e.Cancel) return;
            _pamLastNavigation = e.NavigationId;
            _pamNavigations[e.NavigationId] = (e.Uri, _pamNavigations.TryGetValue(
                e.NavigationId, out var started) ? started.Started : Stopwatch.GetTimestamp());
            if (!e.IsRedirected) SetLoading(true);
            HideBlocked();
        };
        core.DocumentTitleChanged += (_, _) => TitleChanged?.Invoke(core.DocumentTitle);
        // Full screen hides the toolbar, gateway bar, find bar and account panel, and hides
        // revealed credentials; the notice names the page's host.
        core.ContainsFullScreenElementChanged += (_, _) =>
        {
            var entering = core.ContainsFullScreenElement;
            Toolbar.Visibility = entering ? Visibility.Collapsed : Visibility.Visible;
            PamBarHost.Visibility = entering ? Visibility.Collapsed : Visibility.Visible;
            if (entering)
            {
                FindBar.Visibility = Visibility.Collapsed;
                PamPanelHost.Visibility = Visibility.Collapsed;
                _pamCredentials?.Hide();
            }
            ShowFullScreenNotice(entering ? WebTabRules.PageFullScreenHost(core.Source) : null);
            FullScreenChanged?.Invoke(entering);
        };
        core.Find.MatchCountChanged += (_, _) => UpdateFindCount();
        core.Find.ActiveMatchIndexChanged += (_, _) => UpdateFindCount();
        WebView.ZoomFactorChanged += (_, _) => UpdateZoomText();
        // A proxy-auth challenge ends with ValidProxyAuthenticationRequired and is not treated as
        // a refusal. Other failures, except cancellations, of navigations this tab tracked ask the
        // gateway whether it refused the address.
        core.NavigationCompleted += (_, e) =>
        {
            SetLoading(false);
            SyncAddress();
            bool correlated = _pamNavigations.Remove(e.NavigationId, out var started);
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.ValidProxyAuthenticationRequired)
                return;
            if ((!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                && correlated)
                _ = ShowBlockedIfRefusedAsync(started.Uri, e.NavigationId, started.Started);
        };
        // Setting Source starts the first navigation only after every handler is attached.
        WebView.Source = new Uri(session.StartUrl);
    }

    /// <summary>
    /// Applies the gateway restrictions to one engine; it is internal, so other engines can receive
    /// the same set. Settings and handlers are in place before the document scripts are added, and
    /// those scripts run in every new document from then on.
    /// </summary>
    internal async Task ConfigurePamCoreAsync(CoreWebView2 core)
    {
        var session = _pam!;
        var settings = core.Settings;
        // DevTools, an inspectable host object bridge and anything fetching the
        // device directly are the surfaces that would make the credential panel
        // unable to promise that the machine is the only audience.
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = true;
        settings.IsStatusBarEnabled = true;
        settings.AreDefaultScriptDialogsEnabled = true;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        // Reputation checking is off and the engine's own error page stays on;
        // ShowBlockedIfRefusedAsync can cover that page with the blocked panel.
        settings.IsReputationCheckingRequired = false;
        settings.AreHostObjectsAllowed = false;
        settings.IsWebMessageEnabled = false;
        settings.IsBuiltInErrorPageEnabled = true;
        core.ServerCertificateErrorDetected += OnPamCertificate;
        core.BasicAuthenticationRequested += OnPamAuthentication;
        // Top-level and frame navigations are both checked; refused ones are cancelled and
        // counted.
        core.NavigationStarting += (_, e) =>
        {
            if (PamWebTabRules.IsAllowedNavigation(e.Uri, frame: false)) return;
            e.Cancel = true;
            PamNavigationsRefused++;
        };
        core.FrameNavigationStarting += (_, e) =>
        {
            if (PamWebTabRules.IsAllowedNavigation(e.Uri, frame: true)) return;
            e.Cancel = true;
            PamNavigationsRefused++;
        };
        // No external protocol handler is ever launched from a session page.
        core.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
        core.PermissionRequested += (_, e) =>
        {
            // Not remembered in the profile, and refused outright: the per-device
            // decision store does not apply.
            e.SavesInProfile = false;
            e.State = CoreWebView2PermissionState.Deny;
            PamPermissionsDenied++;
        };
        core.NewWindowRequested += OnPamNewWindowRequested;
        // The tab always takes over the download UI. When FilesHint does not allow files, the
        // download is cancelled and counted; otherwise it is tracked like an ordinary download.
        core.DownloadStarting += (_, e) =>
        {
            e.Handled = true;
            if (!PamWebTabRules.DownloadsAllowed(session.FilesHint))
            {
                e.Cancel = true; PamDownloadsCancelled++; return;
            }
            WebDownloads.Track(e.DownloadOperation, core);
        };
        // Removes every item the clipboard hint does not keep, going from last to first so the
        // indices stay valid; an emptied menu is marked handled so nothing opens.
        core.ContextMenuRequested += (_, e) =>
        {
            var items = e.MenuItems;
            for (int i = items.Count - 1; i >= 0; i--)
                if (!PamWebTabRules.KeepsMenuItem(items[i].Name, session.ClipboardHint))
                    items.RemoveAt(i);
            if (items.Count == 0) e.Handled = true;
        };
        core.ProcessFailed += OnPamProcessFailed;
        // In every document, replaces the WebRTC constructors with undefined values that cannot be
        // rewritten or reconfigured. It also wraps window.open so that windows it opens get the
        // same treatment; each step ignores its own errors.
        await core.AddScriptToExecuteOnDocumentCreatedAsync("(()=>{const dp=Object.defineProperty,ap=Reflect.apply;const K=[\"RTCPeerConnection\",\"webkitRTCPeerConnection\",\"RTCDataChannel\",\"RTCIceCandidate\",\"RTCSessionDescription\"];const guard=w=>{for (let i=0;i<K.length;i++) { try { dp(w,K[i],{value:undefined,configurable:false,writable:false}); } catch(e){} } try { const open=w.open; if (typeof open===\"function\") dp(w,\"open\",{value:function(){ const r=ap(open,this,arguments); if (r) { try { guard(r); } catch(e){} } return r; },configurable:false,writable:false}); } catch(e){} };guard(window);})();");
        // The clipboard guard is added only when ClipboardGuardOrNull returns a script for the cut
        // and paste rules.
        var (cut, paste) = PamWebTabRules.Clipboard(session.ClipboardHint);
        string? clipboard = PamWebTabScripts.ClipboardGuardOrNull(cut, paste);
        if (clipboard is not null)
            await core.AddScriptToExecuteOnDocumentCreatedAsync(clipboard);
        // With downloads forbidden, window.print becomes a no-op, matching PamAllows, which
        // refuses the Print action.
        if (!PamWebTabRules.DownloadsAllowed(session.FilesHint))
            await core.AddScriptToExecuteOnDocumentCreatedAsync("(()=>{try{Object.defineProperty(window,'print',{value:function(){},configurable:false,writable:false});}catch(e){}})();");
    }

    /// <summary>
    /// Gives a verdict on every certificate error in a session tab. The leaf is accepted only if
    /// the session CA is loaded and CertificateAccepted passes it for the request address with the
    /// session's SPKI hash. Parsing or crypto failures count as not genuine, and anything not
    /// genuine is cancelled rather than left to the engine.
    /// </summary>
    private void OnPamCertificate(object? sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
    {
        bool genuine = false;
        try
        {
            using var leaf = System.Security.Cryptography.X509Certificates.X509Certificate2
                .CreateFromPem(e.ServerCertificate.ToPemEncoding());
            genuine = _pamCa is not null && PamWebTabRules.CertificateAccepted(
                leaf, _pamCa, _pam!.CaSpkiSha256, e.RequestUri);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
            or ArgumentException or InvalidOperationException) { genuine = false; }
        e.Action = genuine ? CoreWebView2ServerCertificateErrorAction.AlwaysAllow
                           : CoreWebView2ServerCertificateErrorAction.Cancel;
        PamCertificateVerdicts.Add((e.RequestUri, genuine));
    }

    /// <summary>
    /// Answers a proxy challenge with a fixed user name and the session's proxy password only when
    /// the answer object says so. If the session has ended, reading the password throws and the
    /// request is cancelled; any other verdict leaves the request untouched.
    /// </summary>
    private void OnPamAuthentication(object? sender, CoreWebView2BasicAuthenticationRequestedEventArgs e)
    {
        var answer = _pamProxy!;
        switch (answer.Decide(e.Uri))
        {
            case PamProxyAnswer.Verdict.Answer:
                try
                {
                    e.Response.UserName = "braromex";
                    e.Response.Password = _pam!.ProxyPassword();
                }
                catch (InvalidOperationException) { e.Cancel = true; } // session ended: cancel
                break;
            case PamProxyAnswer.Verdict.Cancel:
                e.Cancel = true;
                break;
        }
    }

    /// <summary>
    /// Refuses the popup when the tab is torn down, the environment is missing, the sender is not
    /// an engine, a non-empty address fails the navigation filter, or a popup limit is reached.
    /// Otherwise a popup window attaches to the same environment while a deferral keeps the request
    /// open. On any failure the request is marked handled and the partial window is closed.
    /// </summary>
    private async void OnPamNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // The popup inherits the environment: same profile, same tunnel, same
        // certificate rule.
        if (Volatile.Read(ref _pamTeardown) != 0 || _pamEnvironment is null ||
            sender is not CoreWebView2 { } ||
            (!string.IsNullOrEmpty(e.Uri) &&
             !PamWebTabRules.IsAllowedNavigation(e.Uri, frame: false)) ||
            _popups.Count >= 5 || _allPopups >= 10) { e.Handled = true; return; }
        // Completed in finally whatever happens, so the engine never waits for an answer that
        // cannot come.
        var deferral = e.GetDeferral();
        WebPopupWindow? shown = null;
        try
        {
            shown = new WebPopupWindow(this, e.WindowFeatures)
            { Owner = Window.GetWindow(this) };
            PopupCreatedForTests?.Invoke(shown);
            _popups.Add(shown);
            _allPopups++;
            // The Closed handler keeps both counts exact; teardown copies the list before closing
            // because this handler removes entries.
            shown.Closed += (_, _) => { _popups.Remove(shown!); _allPopups--; };
            shown.Show();
            var popup = await shown.AttachPamAsync(_pamEnvironment!);
            // A tab torn down during the attach must not hand its new window to the page; throwing
            // here closes the popup in the catch.
            if (Volatile.Read(ref _pamTeardown) != 0) throw new OperationCanceledException();
            e.NewWindow = popup;
            e.Handled = true;
        }
        catch
        {
            try { e.Handled = true; } catch { }
            try { shown?.Close(); } catch { }             // dispose a partial one
        }
        finally { try { deferral.Complete(); } catch { } }
    }

    /// <summary>
    /// Only browser and render process exits end the session; other failure kinds are ignored. The
    /// end text is set only if none was chosen earlier, and closing the session leads back to
    /// OnPamEnded through Ended.
    /// </summary>
    private void OnPamProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited &&
            e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited)
            return;
        // Remembered so teardown does not wait for an exit event that cannot come.
        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            _pamBrowserGone = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (Volatile.Read(ref _pamTeardown) != 0) return;
            _pamEndText ??= LocalizationService.T(
                "The browser of this tab stopped. The web session has ended.");
            _pam?.CloseAsync();
        }));
    }

    /// <summary>
    /// Looks up a refusal for a failed navigation. If one is found while this is still the latest
    /// navigation, the blocked panel covers the page with the sentence and the target as host:port,
    /// with the port formatted in the invariant culture.
    /// </summary>
    private async Task ShowBlockedIfRefusedAsync(string uri, ulong navigation, long started)
    {
        try
        {
            var sentence = await PamRefusalSentenceAsync(uri, started,
                () => navigation == _pamLastNavigation);
            if (sentence is null || !Uri.TryCreate(uri, UriKind.Absolute, out var blocked)) return;
            BlockedText.Text = sentence;
            BlockedAddress.Text = blocked.Host + ":" +
                blocked.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Replace the page under the panel so its error shows nothing of a device.
            WebView.Visibility = Visibility.Collapsed;
            BlockedPanel.Visibility = Visibility.Visible;
        }
        finally
        {
            // Counted in finally, so each lookup is seen to finish, including lookups that found
            // nothing or failed.
            _pamRefusalLookups.AddOrUpdate(uri, 1, (_, n) => n + 1);
        }
    }

    internal int PamRefusalLookupsFinished(string uri) =>
        _pamRefusalLookups.TryGetValue(uri, out int n) ? n : 0;

    // The gateway's last refusal for this exact target.
    // Tries immediately, then after 250 and 750 ms. A later or different
    // navigation ends the attempt.
    internal async Task<string?> PamRefusalSentenceAsync(string uri, long started,
        Func<bool> current)
    {
        // Only absolute http and https addresses are looked up; anything else returns null at
        // once.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var target) ||
            (target.Scheme != "http" && target.Scheme != "https")) return null;
        // Makes three attempts, after waits of 0, 250 and 750 ms, so the last runs about one
        // second after the failure. Each attempt stops if the tab is torn down or a newer
        // navigation has started.
        foreach (var wait in new[] { 0, 250, 750 })
        {
            if (wait > 0) await Task.Delay(wait);
            if (Volatile.Read(ref _pamTeardown) != 0) return null;
            if (!current()) return null;
            // Asks the session about the host, port and time elapsed since this navigation
            // started. A reason found becomes a sentence, falling back to a generic one when
            // BlockedSentence returns null.
            var reason = _pam!.RefusalFor(target.DnsSafeHost, target.Port,
                Stopwatch.GetElapsedTime(started));
            if (reason is not null)
                return PamWebTabRules.BlockedSentence(reason)
                    ?? LocalizationService.T("The gateway blocked this address: it is not in the server's list.");
        }
        return null;
    }
    /// <summary>
    /// Brings the page back only while the session runs; after teardown the ended panel stays in
    /// front.
    /// </summary>
    private void HideBlocked()
    {
        if (BlockedPanel.Visibility != Visibility.Visible) return;
        BlockedPanel.Visibility = Visibility.Collapsed;
        if (Volatile.Read(ref _pamTeardown) == 0)
            WebView.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Leaves the blocked panel, steps back in history when possible and returns focus to the page;
    /// engine errors are ignored.
    /// </summary>
    private void BlockedBack_Click(object sender, RoutedEventArgs e)
    {
        HideBlocked();
        try { var core = Core; if (core is not null && core.CanGoBack) core.GoBack(); } catch { }
        FocusPage();
    }

    /// <summary>
    /// The gateway rule for toolbar, menu and key actions: printing only when files are allowed,
    /// developer tools never, and everything else as usual.
    /// </summary>
    private bool PamAllows(WebTabRules.KeyAction action) =>
        action switch
        {
            WebTabRules.KeyAction.Print => PamWebTabRules.DownloadsAllowed(_pam!.FilesHint),
            WebTabRules.KeyAction.DevTools => false,
            _ => true
        };

    /// <summary>
    /// The reduced menu for session tabs, without print, copy, system browser or developer tools.
    /// Every item is disabled until the engine exists, and "Actual size" is enabled only when the
    /// zoom differs from 1.0 by more than 0.001.
    /// </summary>
    private ContextMenu PamMenu()
    {
        bool ready = Core is not null;
        var menu = new ContextMenu { PlacementTarget = MenuBtn, Placement = PlacementMode.Bottom };
        void Add(string text, string? gesture, WebTabRules.KeyAction action, bool enabled = true)
        {
            var item = new MenuItem
            {
                Header = LocalizationService.T(text),
                InputGestureText = gesture,
                IsEnabled = enabled && ready,
            };
            item.Click += (_, _) => Run(action);
            menu.Items.Add(item);
        }

        Add("Zoom in", "Ctrl++", WebTabRules.KeyAction.ZoomIn);
        Add("Zoom out", "Ctrl+−", WebTabRules.KeyAction.ZoomOut);
        Add("Actual size", "Ctrl+0", WebTabRules.KeyAction.ZoomReset,
            Math.Abs(WebView.ZoomFactor - 1.0) > 0.001);
        menu.Items.Add(new Separator());
        Add("Find on page…", "Ctrl+F", WebTabRules.KeyAction.Find);
        Add("Reload ignoring cache", "Ctrl+Shift+R", WebTabRules.KeyAction.HardReload);
        return menu;
    }
    /// <summary>
    /// The header texts of the session menu, in order, for inspection.
    /// </summary>
    internal IReadOnlyList<string> PamMenuItems() =>
        PamMenu().Items.OfType<MenuItem>().Select(i => (string)i.Header).ToList();

    /// <summary>
    /// Runs once per tab, on the dispatcher, when the session ends. The sentence is _pamEndText if
    /// set, else the end's own sentence, else empty for reason "closed" (the text line is then
    /// hidden), else a generic one. Every panel except the ended panel is hidden, the toolbar
    /// buttons are disabled, the toolbar returns if full screen had hidden it, and subscribers are
    /// told before teardown.
    /// </summary>
    private void OnPamEnded(PamWebEnd end)
    {
        if (Interlocked.Exchange(ref _pamTeardown, 1) == 1) return;
        var sentence = _pamEndText ??
            (end.Sentence.Length > 0 ? end.Sentence
             : end.Reason == "closed" ? ""
             : LocalizationService.T("The web session has ended."));
        _pamBar?.Stop();
        _pamCredentials?.Close();
        PamPanelHost.Visibility = Visibility.Collapsed;
        BlockedPanel.Visibility = Visibility.Collapsed;
        CrashPanel.Visibility = Visibility.Collapsed;
        WebView.Visibility = Visibility.Collapsed;
        SetLoading(false);
        EndedText.Text = sentence;
        EndedText.Visibility = sentence.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        EndedPanel.Visibility = Visibility.Visible;
        BackBtn.IsEnabled = ForwardBtn.IsEnabled = ReloadBtn.IsEnabled =
            HomeBtn.IsEnabled = MenuBtn.IsEnabled = false;
        if (Toolbar.Visibility != Visibility.Visible)
        {
            Toolbar.Visibility = Visibility.Visible;
            FullScreenChanged?.Invoke(false);
        }
        // A failing subscriber is logged by exception type only and does not stop the teardown.
        try { PamEnded?.Invoke(end); }
        catch (Exception ex) { AppLog.Write("pam", "web tab: the end handler failed: " + ex.GetType().Name); }
        TearDownPamBrowser();
        // Disposal of the session runs in the background after the browser is torn down.
        _ = _pam!.DisposeAsync().AsTask();
    }

    /// <summary>
    /// Closes popups, resolves the browser-exit wait when no exit event can come, detaches
    /// downloads, disposes the control and starts profile deletion. Called from OnPamEnded,
    /// DisposePam and the setup steps that find the tab torn down.
    /// </summary>
    private void TearDownPamBrowser()
    {
        foreach (var popup in _popups.ToList())
        {
            try { popup.Close(); } catch { }
        }
        // No browser process means no event will arrive; answer from here
        // rather than only from the event.
        if (_pamEnvironment is null || _pamBrowserGone) _pamBrowserExited.TrySetResult();
        var core = _browser;
        if (core != null) WebDownloads.OwnerClosed(core);
        try { WebView.Dispose(); } catch { }
        _ = DeletePamProfileAsync();
    }

    /// <summary>
    /// Waits up to 15 s for the browser to exit. It then tries deletion up to 40 times, 250 ms
    /// apart, so about 10 s more. The live mark is dropped either way, and finally releases the
    /// environment and CA and completes PamProfileGone even when something throws.
    /// </summary>
    private async Task DeletePamProfileAsync()
    {
        try
        {
            string? folder = _pamFolder;
            if (folder is null) return;
            await Task.WhenAny(_pamBrowserExited.Task, Task.Delay(TimeSpan.FromSeconds(15)));
            for (int i = 0; i < 40; i++)
            {
                if (PamWebProfiles.TryDelete(folder)) break;
                await Task.Delay(250);
            }
            PamWebProfiles.Unmark(folder);
        }
        finally
        {
            _pamEnvironment = null;
            _pamCa?.Dispose();
            _pamProfileGone.TrySetResult();
        }
    }

    /// <summary>
    /// Closes a session tab. _disposed is set before the guard, so pending prompts see the tab as
    /// gone even on a repeated call. Closing and disposing the session run on the thread pool, with
    /// disposal in finally so it follows even a failed close.
    /// </summary>
    private void DisposePam()
    {
        _disposed = true;
        // Every teardown may arrive more than once: close, then the window, then
        // Unloaded. None may restart anything or dispose twice.
        if (Interlocked.Exchange(ref _pamTeardown, 1) == 1) return;
        _pamBar?.Stop();
        _pamCredentials?.Close();
        if (_pamWindow is not null)
        {
            _pamWindow.Deactivated -= OnPamWindowDeactivated;
            _pamWindow = null;
        }
        ShowFullScreenNotice(null);
        TearDownPamBrowser();
        var session = _pam;
        _ = Task.Run(async () =>
        {
            try { await session!.CloseAsync().ConfigureAwait(false); }   // idempotent
            finally { await session!.DisposeAsync().ConfigureAwait(false); } // release
        });
        // WebView disposal can detach downloads; refresh the visible list.
        Dispatcher.BeginInvoke(new Action(WebDownloads.RefreshActive),
            DispatcherPriority.Background);
    }
    /// <summary>
    /// The engine this tab navigates. It stays null until init finishes and is cleared while the
    /// control is being replaced.
    /// </summary>
    private CoreWebView2? _browser;
    /// <summary>
    /// Certificate state per engine, weakly keyed so each entry goes away with its engine; the box
    /// lets handlers update the value in place.
    /// </summary>
    private readonly ConditionalWeakTable<CoreWebView2, StrongBox<EngineCertState>> _engineCert = new();
    internal event Action<CoreWebView2>? EngineCertStateChanged;

    /// <summary>
    /// Returns the control's engine, or null when the getter throws InvalidOperationException.
    /// </summary>
    internal static CoreWebView2? LiveCore(WebView2 view)
    {
        try { return view.CoreWebView2; }
        catch (InvalidOperationException) { return null; }
    }

    private CoreWebView2? Core => LiveCore(WebView);

    /// <summary>
    /// True when the page is the device, or when nothing is committed yet, the page is empty or
    /// about:blank, and the pending top-level address is the device. For example, with source
    /// about:blank, not committed and a pending device address, the result is true; the same page
    /// after commit gives false.
    /// </summary>
    private bool PageIsTheDevice(string? source, string? pendingTop, bool committed)
    {
        if (IsTrustedOrigin(source)) return true;
        if (!committed &&
            (string.IsNullOrEmpty(source) || source.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase)))
            return IsTrustedOrigin(pendingTop);
        return false;
    }

    /// <summary>
    /// Exact origin match on scheme, browser host and port. Uri fills in default ports, so https
    /// without a port equals https with :443, while http to the same host and port fails on the
    /// scheme.
    /// </summary>
    private bool IsTrustedOrigin(string? requestUri) => _trustedHost.Length > 0
        && Uri.TryCreate(requestUri, UriKind.Absolute, out var u)
        && string.Equals(u.Scheme, _trustedScheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(WebTabRules.BrowserHost(u), _trustedHost, StringComparison.OrdinalIgnoreCase)
        && u.Port == _trustedPort;

    public bool IgnoreCertErrors => _ignoreCertErrors;
    public string StoredUsername => _username;
    public string StoredPassword => _password;

    /// <summary>
    /// Starts the engine on the first call and returns the same task afterwards, including a
    /// faulted one, until RestartBrowserAsync clears it.
    /// </summary>
    public Task InitializeAsync() => _initTask ??= InitializeCoreAsync();

    /// <summary>
    /// Session tabs go to InitializePamAsync. Link tabs get proxy arguments and wait for earlier
    /// browsers on their profile before creating the environment; if the profile is still held with
    /// different arguments, they move to an alternate folder. All handlers are attached before
    /// Source is set, so the first page already sees them.
    /// </summary>
    private async Task InitializeCoreAsync()
    {
        if (_pam is not null)
        {
            await InitializePamAsync();
            return;
        }
        string? arguments = _proxy is not null
            ? BraromexLinkWebTabArguments.For(_proxy) +
              (ExtraBrowserArgumentsForTests is { Length: > 0 } extra ? " " + extra : "")
            : null;
        var options = arguments is null ? null : new CoreWebView2EnvironmentOptions(arguments);
        if (arguments is null)
        {
            var environment = await CoreWebView2Environment.CreateAsync(
                null, RealProfileGuard.Check(ProfilePaths.In(_profileFolder)), options);
            await WebView.EnsureCoreWebView2Async(environment);
        }
        else
        {
            // Waits at most 10 s for browsers that used this profile to exit, passing the
            // arguments this tab will start with.
            await WebProfileExits.WaitAsync(_profileFolder, TimeSpan.FromSeconds(10), arguments);
            try
            {
                var environment = await CoreWebView2Environment.CreateAsync(
                    null, RealProfileGuard.Check(ProfilePaths.In(_profileFolder)), options);
                await WebView.EnsureCoreWebView2Async(environment);
            }
            catch (Exception ex) when (WebProfileExits.IsArgumentsConflict(ex))
            {
                // The profile is still held by a browser started with other arguments.
                _profileFolder = WebProfileExits.AlternateFolder(_profileFolder, arguments);
                var environment = await CoreWebView2Environment.CreateAsync(
                    null, RealProfileGuard.Check(ProfilePaths.In(_profileFolder)), options);
                await WebView.EnsureCoreWebView2Async(environment);
            }
            // Recorded so Dispose and RestartBrowserAsync can release the profile claim that
            // Opened makes.
            _browserArguments = arguments;
            WebProfileExits.Opened(_profileFolder);
        }
        var core = WebView.CoreWebView2;
        _browser = core;
        // Any pending data clearing runs before a page loads in this engine.
        await WebBrowserData.ApplyPendingClearAsync(core);
        ConfigureCore(core, true);
        // Added before the first navigation so the first document already runs the guard.
        await InstallLinkRtcGuardAsync(core);
        WebBrowserData.Register(core);
        core.SourceChanged += (_, _) => SyncAddress();
        core.HistoryChanged += (_, _) =>
        {
            BackBtn.IsEnabled = core.CanGoBack;
            ForwardBtn.IsEnabled = core.CanGoForward;
        };
        // Redirects and cancelled navigations do not restart the loading bar.
        core.NavigationStarting += (_, e) =>
        {
            if (e.IsRedirected || e.Cancel) return;
            SetLoading(true);
        };
        core.DocumentTitleChanged += (_, _) => TitleChanged?.Invoke(core.DocumentTitle);
        core.ContainsFullScreenElementChanged += (_, _) =>
        {
            Toolbar.Visibility = core.ContainsFullScreenElement ? Visibility.Collapsed : Visibility.Visible;
            if (core.ContainsFullScreenElement) FindBar.Visibility = Visibility.Collapsed;
            ShowFullScreenNotice(core.ContainsFullScreenElement
                ? WebTabRules.PageFullScreenHost(core.Source) : null);
            FullScreenChanged?.Invoke(core.ContainsFullScreenElement);
        };
        core.ProcessFailed += OnProcessFailed;
        core.Find.MatchCountChanged += (_, _) => UpdateFindCount();
        core.Find.ActiveMatchIndexChanged += (_, _) => UpdateFindCount();
        WebView.ZoomFactorChanged += (_, _) => UpdateZoomText();
        core.NavigationCompleted += (_, e) =>
        {
            SetLoading(false);
            SyncAddress();
            // A page that got past the login forgets which origins were answered.
            if (e.IsSuccess && e.HttpStatusCode != 401) _basicAuthAnswered.Clear();
            // PageLoaded fires once per tab, on the first successful navigation.
            if (_pageLoaded || !e.IsSuccess) return;
            _pageLoaded = true;
            PageLoaded?.Invoke();
        };
        // Starts from the last page after a restart, otherwise from the start address, in the
        // strict browser form.
        WebView.Source = new Uri(WebTabRules.ForBrowserStrict(_restartUrl ?? _initialUrl));
    }

    /// <summary>
    /// Only link proxies that carry all traffic get the WebRTC guard, the same script the session
    /// tab installs.
    /// </summary>
    internal async Task InstallLinkRtcGuardAsync(CoreWebView2 core)
    {
        if (_proxy is { ProxyEverything: true })
            await core.AddScriptToExecuteOnDocumentCreatedAsync("(()=>{const dp=Object.defineProperty,ap=Reflect.apply;const K=[\"RTCPeerConnection\",\"webkitRTCPeerConnection\",\"RTCDataChannel\",\"RTCIceCandidate\",\"RTCSessionDescription\"];const guard=w=>{for (let i=0;i<K.length;i++) { try { dp(w,K[i],{value:undefined,configurable:false,writable:false}); } catch(e){} } try { const open=w.open; if (typeof open===\"function\") dp(w,\"open\",{value:function(){ const r=ap(open,this,arguments); if (r) { try { guard(r); } catch(e){} } return r; },configurable:false,writable:false}); } catch(e){} };guard(window);})();");
    }

    /// <summary>
    /// Configuration shared by the tab's own engine and, being internal, by other engines;
    /// answerBasicAuth lets a caller skip credential answering. File addresses are always
    /// cancelled, developer tools stay on, and the lenient certificate handler is attached only
    /// when certificate errors are to be ignored.
    /// </summary>
    internal void ConfigureCore(CoreWebView2 core, bool answerBasicAuth = true)
    {
        core.NavigationStarting += (_, e) =>
        {
            if (WebTabRules.IsFileAddress(e.Uri)) e.Cancel = true;
        };
        var settings = core.Settings;
        settings.AreDefaultContextMenusEnabled = true;
        settings.IsStatusBarEnabled = true;
        settings.AreDevToolsEnabled = true;
        settings.AreDefaultScriptDialogsEnabled = true;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        if (_ignoreCertErrors)
            core.ServerCertificateErrorDetected += OnServerCertificateError;
        // Every configured engine's certificate state is watched so the lock icon can follow the
        // engine's verdict.
        WatchEngineCertificateState(core);
        core.NewWindowRequested += OnNewWindowRequested;
        if (answerBasicAuth && (_username.Length > 0 || _password.Length > 0))
        {
            // The stored credentials go to the device only, and once per origin.
            string? pendingTop = null;
            // Tracks the latest top-level address being started, used while nothing is committed
            // yet.
            core.NavigationStarting += (_, e) => pendingTop = e.Uri;
            bool committed = false;
            // Once the engine shows a page whose security state is not None, the pending address
            // no longer counts for PageIsTheDevice.
            core.SourceChanged += (_, _) =>
            {
                if (WebTabRules.SecurityOf(core.Source, false) != Security.None) committed = true;
            };
            // Answers only when the challenge comes from the device origin, the page is the
            // device, and the origin was not answered since the last successful page; otherwise
            // the request is left as it is.
            core.BasicAuthenticationRequested += (_, e) =>
            {
                if (!IsTrustedOrigin(e.Uri) || !PageIsTheDevice(core.Source, pendingTop, committed)) return;
                var origin = WebPermissionStore.OriginOf(e.Uri) ?? e.Uri;
                if (!_basicAuthAnswered.Add(origin)) return;
                e.Response.UserName = _username;
                e.Response.Password = _password;
            };
        }
        core.PermissionRequested += OnPermissionRequested;
        // Downloads are always tracked by the tab's own list instead of the engine's UI.
        core.DownloadStarting += (_, e) =>
        {
            e.Handled = true;
            WebDownloads.Track(e.DownloadOperation, core);
        };
    }

    /// <summary>
    /// Maps each permission kind the tab asks about to a stable id, used as the stored key, and a
    /// phrase for the dialog; unlisted kinds return null and stay with the engine.
    /// </summary>
    internal static (string Id, string Text)? PermissionText(CoreWebView2PermissionKind kind) => kind switch
    {
        CoreWebView2PermissionKind.Camera => ("camera", LocalizationService.T("use your camera")),
        CoreWebView2PermissionKind.Microphone => ("microphone", LocalizationService.T("use your microphone")),
        CoreWebView2PermissionKind.Geolocation => ("geolocation", LocalizationService.T("know your location")),
        CoreWebView2PermissionKind.Notifications => ("notifications", LocalizationService.T("show notifications")),
        CoreWebView2PermissionKind.ClipboardRead => ("clipboard-read", LocalizationService.T("read the clipboard")),
        CoreWebView2PermissionKind.OtherSensors => ("sensors", LocalizationService.T("use your device's sensors")),
        CoreWebView2PermissionKind.LocalFonts => ("local-fonts", LocalizationService.T("use the fonts on this computer")),
        CoreWebView2PermissionKind.WindowManagement => ("window-management", LocalizationService.T("manage windows on your screens")),
        CoreWebView2PermissionKind.FileReadWrite => ("file-read-write", LocalizationService.T("read and write files on this computer")),
        CoreWebView2PermissionKind.MultipleAutomaticDownloads => ("automatic-downloads", LocalizationService.T("download multiple files")),
        _ => null
    };

    /// <summary>
    /// Decides a permission in this order: no origin denies, a stored answer wins, an embargo
    /// denies, and otherwise one dialog per page, origin and permission is shown later on the
    /// dispatcher. Repeated requests join the open question, and a page with three open questions
    /// already gets denied at once. The answer is never saved in the engine profile.
    /// </summary>
    private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        if (PermissionText(e.PermissionKind) is not { } text) return; // the engine decides
        string? origin = WebPermissionStore.OriginOf(e.Uri);
        if (origin is null)
        {
            e.State = CoreWebView2PermissionState.Deny;
            return;
        }
        e.SavesInProfile = false;
        if (WebPermissionStore.Get(_profileFolder, origin, text.Id) is bool stored)
        {
            e.State = stored ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            return;
        }
        if (PermissionRefusals.Embargoed(_profileFolder, origin, text.Id))
        {
            e.State = CoreWebView2PermissionState.Deny;
            return;
        }
        object page = sender ?? this;
        var question = (page, origin, text.Id);
        // The same question from the same page waits for the one already asked.
        if (_openQuestions.TryGetValue(question, out var queued))
        {
            queued.Add((e, e.GetDeferral()));
            return;
        }
        // Counts the distinct questions open for this page; a fourth one is denied and logged.
        if (_openQuestions.Keys.Count(q => q.Page == page) >= 3)
        {
            AppLog.Write("web", $"web question refused: 3 already open on this page ({origin} {text.Id})");
            e.State = CoreWebView2PermissionState.Deny;
            return;
        }
        // The first request's deferral holds the engine until the dialog answers.
        var waiting = new List<(CoreWebView2PermissionRequestedEventArgs Args, CoreWebView2Deferral Deferral)>
            { (e, e.GetDeferral()) };
        _openQuestions[question] = waiting;
        Dispatcher.BeginInvoke(new Action(() => Prompts.Run(() =>
        {
            bool allowed = false;
            try
            {
                // Another dialog may have stored an answer meanwhile; returning here still runs
                // finally, which applies that answer to every waiting request.
                if (WebPermissionStore.Get(_profileFolder, origin, text.Id) is bool now)
                {
                    allowed = now;
                    return;
                }
                var owner = Window.GetWindow(this);
                // With no window to ask in, or the tab disposed, allowed stays false and every
                // waiting request is denied.
                if (DialQuestion.NobodyToAsk(owner, () => _disposed)) return;
                bool decided, remember;
                var answer = AnswerPermissionForTests;
                if (answer is not null)
                    (decided, allowed, remember) = answer(origin, text.Id);
                else
                {
                    var dialog = new WebPermissionDialog(origin, text.Text) { Owner = owner };
                    dialog.ShowDialog();
                    decided = dialog.Decided;
                    allowed = dialog.Allowed;
                    remember = dialog.Remember;
                }
                // Only an answer that is both decided and remembered is stored; every answer,
                // stored or not, is reported to PermissionRefusals.
                if (decided && remember)
                    WebPermissionStore.Set(_profileFolder, origin, text.Id, allowed);
                PermissionRefusals.Answered(_profileFolder, origin, text.Id, allowed);
            }
            catch { allowed = false; }
            finally
            {
                // The question is removed before completion so a later request starts a new
                // dialog. Each completion is tried on its own, so one failing deferral does not
                // block the rest.
                _openQuestions.Remove(question);
                foreach (var (args, deferral) in waiting)
                {
                    try
                    {
                        args.State = allowed ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                        deferral.Complete();
                    }
                    catch { }
                }
            }
        }, next => Dispatcher.BeginInvoke(next))));
    }

    /// <summary>
    /// Runs only when certificate errors are to be ignored, and even then accepts only the device
    /// origin. Fingerprints already judged in this generation are answered at once, a matching pin
    /// is trusted without asking, and anything else is deferred to a prompt. Other origins,
    /// unreadable certificates and earlier rejections get the engine's default action.
    /// </summary>
    private void OnServerCertificateError(object? sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
    {
        // Only the device itself may be accepted; everything else gets the engine's own verdict.
        if (!IsTrustedOrigin(e.RequestUri))
        {
            e.Action = CoreWebView2ServerCertificateErrorAction.Default;
            return;
        }
        string fp;
        try { fp = CertFingerprint(e.ServerCertificate); }
        catch
        {
            e.Action = CoreWebView2ServerCertificateErrorAction.Default;
            return;
        }
        // A changed global generation empties both session sets, so earlier answers are asked
        // again.
        if (_certGeneration != WebCertExceptions.Generation)
        {
            _certGeneration = WebCertExceptions.Generation;
            _sessionTrustedFps.Clear();
            _sessionRejectedFps.Clear();
        }
        if (_sessionTrustedFps.Contains(fp))
        {
            WebCertExceptions.Accepted(_profileFolder, _trustedHost);
            e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
            return;
        }
        if (_sessionRejectedFps.Contains(fp))
        {
            e.Action = CoreWebView2ServerCertificateErrorAction.Default;
            return;
        }
        // A pinned fingerprint equal to this one needs no prompt.
        string? stored = WebCertPinService.GetFingerprint(PinHost, _trustedPort);
        if (string.Equals(stored, fp, StringComparison.OrdinalIgnoreCase))
        {
            _sessionTrustedFps.Add(fp);
            WebCertExceptions.Accepted(_profileFolder, _trustedHost);
            e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
            UpdateLock(Core?.Source);
            return;
        }
        // The deferral keeps the request open across the dispatcher hop and the dialog; finally
        // completes it.
        var deferral = e.GetDeferral();
        Dispatcher.BeginInvoke(new Action(() => Prompts.Run(() =>
        {
            try
            {
                // Another prompt may have answered for this fingerprint meanwhile.
                if (_sessionTrustedFps.Contains(fp))
                {
                    WebCertExceptions.Accepted(_profileFolder, _trustedHost);
                    e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
                    return;
                }
                if (_sessionRejectedFps.Contains(fp))
                {
                    // An earlier rejection reached inside the prompt path cancels, while the
                    // immediate path above returns the default.
                    e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
                    return;
                }
                string? pinned = WebCertPinService.GetFingerprint(PinHost, _trustedPort);
                if (pinned is not null && string.Equals(pinned, fp, StringComparison.OrdinalIgnoreCase))
                {
                    _sessionTrustedFps.Add(fp);
                    WebCertExceptions.Accepted(_profileFolder, _trustedHost);
                    e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
                    return;
                }
                // The prompt shows the display host, the port and the new fingerprint, plus the
                // stored pin when one exists, which on this path differs from fp.
                var info = new HostKeyPromptInfo(WebTabRules.ShownHost(_trustedHost), _trustedPort, fp,
                    LocalizationService.T("TLS certificate"), 0,
                    stored is { Length: > 0 } ? stored : null);
                var owner = Window.GetWindow(this);
                if (DialQuestion.NobodyToAsk(owner, () => _disposed))
                {
                    e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
                    return;
                }
                HostKeyDecision decision;
                bool accepted;
                var answer = AnswerCertificateForTests;
                if (answer is not null)
                {
                    decision = answer(info);
                    // In the test hook any decision other than Reject counts as accepted,
                    // mirroring the dialog path.
                    accepted = decision != HostKeyDecision.Reject;
                }
                else
                {
                    var dialog = new HostKeyPromptDialog(info, true, false, false, null, null) { Owner = owner };
                    accepted = dialog.ShowDialog() == true && dialog.Decision != HostKeyDecision.Reject;
                    decision = dialog.Decision;
                }
                // An acceptance that arrives after the tab closed or lost its owner is not
                // applied, and the fingerprint is recorded as rejected.
                if (accepted && !DialQuestion.AnsweredTooLate(owner, () => _disposed))
                {
                    // Only TrustAndRemember writes a pin; other accepting decisions last for this
                    // tab only.
                    if (decision == HostKeyDecision.TrustAndRemember)
                        WebCertPinService.Trust(PinHost, _trustedPort, fp);
                    _sessionTrustedFps.Add(fp);
                    WebCertExceptions.Accepted(_profileFolder, _trustedHost);
                    e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
                    return;
                }
                _sessionRejectedFps.Add(fp);
                e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
            }
            catch
            {
                try { e.Action = CoreWebView2ServerCertificateErrorAction.Cancel; } catch { }
            }
            finally
            {
                // Completing and refreshing the lock are tried even after failures, and their own
                // errors are swallowed.
                try
                {
                    deferral.Complete();
                    UpdateLock(Core?.Source);
                }
                catch { }
            }
        }, next => Dispatcher.BeginInvoke(next))));
    }

    /// <summary>
    /// Hashes the DER certificate with SHA-256 and writes it as upper-case hex byte pairs joined by
    /// colons: 32 bytes give 64 digits and 32 pairs, such as "AB:01:...". Comparisons elsewhere
    /// ignore case.
    /// </summary>
    private static string CertFingerprint(CoreWebView2Certificate cert)
    {
        using var x509 = System.Security.Cryptography.X509Certificates.X509Certificate2
            .CreateFromPem(cert.ToPemEncoding());
        string hex = Convert.ToHexString(
            x509.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256));
        return string.Join(":", Enumerable.Range(0, hex.Length / 2).Select(i => hex.Substring(i * 2, 2)));
    }

    /// <summary>
    /// Keeps one EngineCertState per engine, fed by the DevTools
    /// Security.visibleSecurityStateChanged event and, for engines other than the tab's own, by a
    /// NavigationCompleted fallback. set ignores repeated values, refreshes the lock only for the
    /// tab's engine and raises EngineCertStateChanged.
    /// </summary>
    private void WatchEngineCertificateState(CoreWebView2 core)
    {
        var state = _engineCert.GetOrCreateValue(core);
        void set(EngineCertState now)
        {
            if (state.Value == now) return;
            state.Value = now;
            if (core == _browser) UpdateLock(Core?.Source);
            EngineCertStateChanged?.Invoke(core);
        }
        string? errorPageHost = null;
        try
        {
            core.GetDevToolsProtocolEventReceiver("Security.visibleSecurityStateChanged").DevToolsProtocolEventReceived +=
                (_, e) => set(WebTabRules.EngineCertStateOf(e.ParameterObjectAsJson));
            // Once per CoreWebView2. The outcome is not stored: the navigation
            // handler below is the fallback for a browser-level error page.
            _ = EnableSecurityEventsAsync(core);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        { /* observation only */ }
        // A certificate failure remembers the host and reports ErrorPage. A later success on that
        // same host means the error page was passed, so an exception is recorded for the host and
        // the state becomes Passed; any other success resets it to Clean.
        core.NavigationCompleted += (_, e) =>
        {
            if (core == _browser) return;
            string? host = Uri.TryCreate(core.Source, UriKind.Absolute, out var u) ?
                WebTabRules.BrowserHost(u) : null;
            if (!e.IsSuccess && IsCertificateFailure(e.WebErrorStatus))
            {
                errorPageHost = host;
                set(EngineCertState.ErrorPage);
            }
            else if (e.IsSuccess && errorPageHost != null &&
                string.Equals(host, errorPageHost, StringComparison.OrdinalIgnoreCase))
            {
                WebCertExceptions.Accepted(_profileFolder, errorPageHost);
                set(EngineCertState.Passed);
            }
            else if (e.IsSuccess) { errorPageHost = null; set(EngineCertState.Clean); }
        };
    }

    /// <summary>
    /// Tests the range in one unsigned comparison: the status minus the lower member, cast to uint,
    /// must not exceed the distance to the upper member. A status below the range gives a negative
    /// difference that wraps to a huge value, so it fails as well.
    /// </summary>
    private static bool IsCertificateFailure(CoreWebView2WebErrorStatus status) =>
        (uint)(status - CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect)
        <= CoreWebView2WebErrorStatus.CertificateIsInvalid
            - CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect;

    /// <summary>
    /// Enables the DevTools Security domain so the state events start; a failure leaves the state
    /// unobserved.
    /// </summary>
    private static async Task EnableSecurityEventsAsync(CoreWebView2 core)
    {
        try { await core.CallDevToolsProtocolMethodAsync("Security.enable", "{}"); }
        catch (Exception ex) when (ex is InvalidOperationException
            or System.Runtime.InteropServices.COMException or ArgumentException)
        { /* observation only: no lock state rather than a lock for unverified TLS */ }
    }

    /// <summary>
    /// The address that is shown or copied: the engine's source, else the last http(s) address,
    /// else the start address.
    /// </summary>
    internal string FullAddress
    {
        get { var s = Core?.Source; return s ?? _lastUrl ?? _initialUrl; }
    }

    /// <summary>
    /// Combines the address, any certificate exception recorded for it and the engine's observed
    /// state; an engine that was never watched counts as Unobserved.
    /// </summary>
    internal Security LockStateOf(CoreWebView2? core, string? url) =>
        WebTabRules.SecurityOf(url, HasCertificateException(url),
            core is not null && _engineCert.TryGetValue(core, out var box) ? box.Value : EngineCertState.Unobserved);

    internal bool HasCertificateException(string? url) =>
        WebCertExceptions.Has(_profileFolder, url);

    /// <summary>
    /// Keeps the field, lock and _lastUrl in step with the engine. Only addresses starting with
    /// http are remembered, and the field is left alone while the user is typing in it.
    /// </summary>
    private void SyncAddress()
    {
        var url = Core?.Source;
        if (url is null) return;
        if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) _lastUrl = url;
        _pageShown = WebTabRules.ShownAddressOf(url);
        if (!AddressBox.IsKeyboardFocusWithin) AddressBox.Text = _pageShown.Text;
        UpdateLock(url);
    }

    /// <summary>
    /// Picks icon, brush and tooltip from the security state. A missing brush resource falls back
    /// to Brush.TextMuted, and an empty tooltip removes the tooltip.
    /// </summary>
    private void UpdateLock(string? url)
    {
        Security state = LockStateOf(_browser, url);
        var (icon, brush, tip) = state switch
        {
            Security.Secure => ("lock", "Brush.TextMuted",
                LocalizationService.T("Connection is secure")),
            Security.CertificateException => ("warning", "Brush.WarningTonalFg",
                LocalizationService.T("Certificate not trusted — accepted for this connection")),
            Security.NotSecure => ("unlock", "Brush.Danger",
                LocalizationService.T("Not secure")),
            _ => ("lock", "Brush.TextHint", "")
        };
        if (Application.Current?.TryFindResource("Icon." + icon) is Geometry g)
            LockIcon.Data = g;
        LockIcon.SetResourceReference(Icon.ForegroundProperty,
            Application.Current?.TryFindResource(brush) != null ? brush : "Brush.TextMuted");
        LockIcon.ToolTip = tip.Length == 0 ? null : tip;
    }

    /// <summary>
    /// The reload button doubles as stop while a page loads; Reload_Click reads _loading to choose.
    /// </summary>
    private void SetLoading(bool loading)
    {
        _loading = loading;
        LoadingBar.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        if (Application.Current?.TryFindResource(loading ? "Icon.close" : "Icon.refresh") is
            Geometry g) ReloadIcon.Data = g;
        ReloadBtn.ToolTip = LocalizationService.T(loading ? "Stop" : "Reload");
    }

    /// <summary>
    /// Ignored until the engine has started. The text is normalized and then strictly checked; a
    /// rejected address puts the current page back in the field and reports the error instead of
    /// navigating.
    /// </summary>
    private void Navigate(string url)
    {
        if (_initTask is not { IsCompleted: true }) return;
        string target;
        // The browsable form first, then the strict wire check; Navigate never
        // sees the raw text.
        try { target = WebTabRules.ForBrowserStrict(NormalizeUrl(url)); }
        catch (UriFormatException ex)
        {
            ShowInField(Core?.Source ?? _initialUrl); // back to the last good address
            string message = LocalizationService.T("Could not open the web page:\n{0}", ex.Message);
            var refused = AddressRefusedForTests;
            if (refused is not null) refused.Invoke(message);
            else AppDialog.Show(message, LocalizationService.T("Connection Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        try { Core?.Navigate(target); }
        catch { }
    }

    private void Address_KeyDown(object sender, KeyEventArgs e)
    {
        // Session tabs never navigate from the field: Enter only returns focus to the page.
        if (e.Key == Key.Enter && _pam is not null) { FocusPage(); e.Handled = true; return; }
        if (e.Key == Key.Enter)
        {
            // A field holding exactly what was shown never navigates:
            // the page is reloaded instead.
            if (WebTabRules.EnterAction(AddressBox.Text, _shownAtFocus, _pageShown) == WebTabRules.EnterKind.Reload)
                ReloadFromField();
            else
                Navigate(AddressBox.Text);
            FocusPage();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape discards the edit by showing the current page's address again.
            ShowInField(Core?.Source ?? _initialUrl); // discard the edit
            FocusPage();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Handling the click prevents the caret from being placed, so the select-all done in
    /// Address_GotFocus survives the first click.
    /// </summary>
    private void Address_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // First click goes to the field (and thus focuses it), not the page.
        if (AddressBox.IsKeyboardFocusWithin) return;
        AddressBox.Focus();
        e.Handled = true;
    }

    private void Address_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // The address the page displays right now and whether this field is
        // holding it untouched at the moment of entering the field.
        _shownAtFocus = WebTabRules.ShownAtFocusStep(_shownAtFocus, AddressBox.Text, _pageShown);
        AddressBox.SelectAll();
    }

    // What the address field is showing and what it refers to.
    private WebTabRules.ShownAddress _pageShown;
    private WebTabRules.ShownAddress? _shownAtFocus;
    /// <summary>
    /// Sets the field text and its meaning together, so EnterAction can compare the typed text with
    /// what was shown.
    /// </summary>
    private void ShowInField(string full)
    {
        _pageShown = WebTabRules.ShownAddressOf(full);
        AddressBox.Text = _pageShown.Text;
    }
    /// <summary>
    /// Reloads only after the engine has started, and goes through Run so the session rules apply.
    /// </summary>
    private void ReloadFromField()
    {
        if (_initTask is not { IsCompleted: true }) return;
        Run(WebTabRules.KeyAction.Reload);
    }

    private void Back_Click(object sender, RoutedEventArgs e) => Run(WebTabRules.KeyAction.Back);
    private void Forward_Click(object sender, RoutedEventArgs e) => Run(WebTabRules.KeyAction.Forward);
    /// <summary>
    /// The same button stops a load in progress and reloads otherwise.
    /// </summary>
    private void Reload_Click(object sender, RoutedEventArgs e) =>
        Run(_loading ? WebTabRules.KeyAction.Stop : WebTabRules.KeyAction.Reload);
    private void Home_Click(object sender, RoutedEventArgs e)
    {
        // Home returns to the normalized start address.
        Navigate(_initialUrl);
        FocusPage();
    }
    private void Copy_Click(object sender, RoutedEventArgs e) => CopyAddress();
    private void External_Click(object sender, RoutedEventArgs e)
    {
        var url = Core?.Source ?? _lastUrl ?? _initialUrl;
        OpenExternal(url);
    }
    private void Downloads_Click(object sender, RoutedEventArgs e) =>
        DownloadsWindow.ShowFor(Window.GetWindow(this));
    /// <summary>
    /// Clipboard failures are ignored.
    /// </summary>
    private void CopyAddress()
    {
        var s = FullAddress;
        try { Clipboard.SetText(s); } catch { }
    }

    /// <summary>
    /// Passes the canonical AbsoluteUri to the shell after the scheme check; a failure to start is
    /// ignored.
    /// </summary>
    internal static void OpenExternal(string url)
    {
        // Defence in depth: only http/https ever reaches the shell, whatever called this.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) ||
            (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) return;
        try { System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
    }
    /// <summary>
    /// Session tabs get the reduced menu. Otherwise the menu is rebuilt on each click so the
    /// enabled states and the zoom percentage are current; a zoom of 1.25 shows "Actual size  (125
    /// %)".
    /// </summary>
    private void Menu_Click(object sender, RoutedEventArgs e)
    {
        if (_pam is not null) { PamMenu().IsOpen = true; return; }
        bool ready = Core is not null;
        double zoom = WebView.ZoomFactor;
        var menu = new ContextMenu
        {
            PlacementTarget = MenuBtn,
            Placement = PlacementMode.Bottom,
            Items =
            {
                Item("Zoom in", "Ctrl++", (_, _) => Run(WebTabRules.KeyAction.ZoomIn), enabled: ready),
                Item("Zoom out", "Ctrl+−", (_, _) => Run(WebTabRules.KeyAction.ZoomOut), enabled: ready),
            }
        };
        menu.Items.Add(new MenuItem
        {
            Header = LocalizationService.T("Actual size") + $"  ({Math.Round(zoom * 100)} %)",
            InputGestureText = "Ctrl+0",
            IsEnabled = ready && Math.Abs(zoom - 1.0) > 0.001,
        });
        ((MenuItem)menu.Items[menu.Items.Count-1]).Click += (_, _) => Run(WebTabRules.KeyAction.ZoomReset);
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Find on page…", "Ctrl+F", (_, _) => Run(WebTabRules.KeyAction.Find), enabled: ready));
        menu.Items.Add(Item("Print…", "Ctrl+P", (_, _) => Run(WebTabRules.KeyAction.Print), enabled: ready));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Copy address", null, (_, _) => CopyAddress()));
        menu.Items.Add(Item("Open in system browser", null,
            (_, _) => OpenExternal(Core?.Source ?? _lastUrl ?? _initialUrl)));
        menu.Items.Add(Item("Reload ignoring cache", "Ctrl+Shift+R", (_, _) => Run(WebTabRules.KeyAction.HardReload), enabled: ready));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Developer tools", "F12", (_, _) => Run(WebTabRules.KeyAction.DevTools), enabled: ready));
        menu.IsOpen = true;
    }

    /// <summary>
    /// Builds a localized menu item; a null gesture becomes an empty string.
    /// </summary>
    internal static MenuItem Item(string text, string? gesture, RoutedEventHandler click, bool enabled = true)
    {
        var item = new MenuItem
        {
            Header = LocalizationService.T(text),
            InputGestureText = gesture ?? "",
            IsEnabled = enabled,
        };
        item.Click += click;
        return item;
    }

    // Click the percentage to set it back to 100 %, plus the menu entry. Hidden
    // at 100 % so it doesn't widen the toolbar.
    private void ZoomText_Click(object sender, MouseButtonEventArgs e) =>
        Run(WebTabRules.KeyAction.ZoomReset);

    /// <summary>
    /// Shows the zoom as a rounded percentage, so 0.9 gives "90 %", and hides it within 0.001 of
    /// 1.0.
    /// </summary>
    private void UpdateZoomText()
    {
        double z = WebView.ZoomFactor;
        bool atDefault = Math.Abs(z - 1.0) < 0.001;
        ZoomText.Visibility = atDefault ? Visibility.Collapsed : Visibility.Visible;
        ZoomText.Text = $"{Math.Round(z * 100)} %";
    }

    /// <summary>
    /// Alt combinations arrive as Key.System, so the real key comes from SystemKey. Session tabs
    /// swallow developer-tools keys before anything else. Other keys map to an action that runs
    /// only if TabHandles accepts it for where the focus is: the page, a text box, or the rest of
    /// the toolbar.
    /// </summary>
    private void Root_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (_pam is not null && PamWebTabRules.IsDevToolsKey(key, Keyboard.Modifiers))
        { e.Handled = true; return; }
        var action = WebTabRules.KeyActionOf(key, Keyboard.Modifiers);
        var focus = WebView.IsKeyboardFocusWithin || ReferenceEquals(e.OriginalSource, WebView)
            ? KeyFocus.Page
            : AddressBox.IsKeyboardFocusWithin || FindBox.IsKeyboardFocusWithin
                ? KeyFocus.TextBox
                : KeyFocus.Toolbar;
        if (!WebTabRules.TabHandles(action, focus)) return;
        Run(action);
        e.Handled = true;
    }
    /// <summary>
    /// The single entry point for toolbar, menu and key actions. Session tabs drop actions
    /// PamAllows refuses. Address and Find work without an engine, all other actions need one, and
    /// engine errors are swallowed.
    /// </summary>
    public void Run(WebTabRules.KeyAction action)
    {
        if (_pam is not null && !PamAllows(action)) return;
        var core = Core;
        switch (action)
        {
            case WebTabRules.KeyAction.Address:
                AddressBox.Focus();
                AddressBox.SelectAll();
                return;
            case WebTabRules.KeyAction.Find:
                OpenFind();
                return;
        }
        if (core is null) return;
        try
        {
            switch (action)
            {
                // Reloading hides the crash panel and brings the page back in front.
                case WebTabRules.KeyAction.Reload:
                    CrashPanel.Visibility = Visibility.Collapsed;
                    WebView.Visibility = Visibility.Visible;
                    core.Reload();
                    break;
                case WebTabRules.KeyAction.HardReload:
                    CrashPanel.Visibility = Visibility.Collapsed;
                    WebView.Visibility = Visibility.Visible;
                    // Reload bypassing the cache.
                    core.CallDevToolsProtocolMethodAsync("Page.reload", "{\"ignoreCache\":true}");
                    break;
                case WebTabRules.KeyAction.Stop:
                    // The loading state is reset right away rather than waiting for
                    // NavigationCompleted.
                    core.Stop();
                    SetLoading(false);
                    break;
                case WebTabRules.KeyAction.Back:
                    if (core.CanGoBack) core.GoBack();
                    break;
                case WebTabRules.KeyAction.Forward:
                    if (core.CanGoForward) core.GoForward();
                    break;
                case WebTabRules.KeyAction.ZoomIn:
                    // NextZoom picks the next step up or down from the current factor.
                    WebView.ZoomFactor = WebTabRules.NextZoom(WebView.ZoomFactor, +1);
                    break;
                case WebTabRules.KeyAction.ZoomOut:
                    WebView.ZoomFactor = WebTabRules.NextZoom(WebView.ZoomFactor, -1);
                    break;
                case WebTabRules.KeyAction.ZoomReset:
                    WebView.ZoomFactor = 1.0;
                    break;
                case WebTabRules.KeyAction.Print:
                    core.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
                    break;
                case WebTabRules.KeyAction.DevTools:
                    core.OpenDevToolsWindow();
                    break;
            }
        }
        catch { /* the engine may no longer exist */ }
    }

    // Full screen over this page: "host is now full screen" appears under the
    // app title bar for a few seconds, then goes away on its own.
    private DispatcherTimer? _fullScreenNoticeTimer;
    /// <summary>
    /// A null or empty host closes the notice. Otherwise the notice shows the host and one shared
    /// 4-second timer is restarted, whose tick closes it, so repeated calls extend the notice
    /// instead of stacking timers.
    /// </summary>
    private void ShowFullScreenNotice(string? host)
    {
        _fullScreenNoticeTimer?.Stop();
        if (string.IsNullOrEmpty(host))
        {
            FullScreenNotice.IsOpen = false;
            return;
        }
        FullScreenNoticeText.Text = LocalizationService.T(
            "{0} is now full screen. Press and hold Esc to exit.", host);
        FullScreenNotice.IsOpen = true;
        if (_fullScreenNoticeTimer is null)
        {
            _fullScreenNoticeTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(4),
            };
            _fullScreenNoticeTimer.Tick += (_, _) => ShowFullScreenNotice(null);
        }
        _fullScreenNoticeTimer.Start();
    }
    /// <summary>
    /// Asks the page to leave full screen, only when it holds a full-screen element; the script
    /// first checks that exitFullscreen exists.
    /// </summary>
    public void ExitPageFullScreen()
    {
        var core = Core;
        if (core?.ContainsFullScreenElement != true) return;
        try { core.ExecuteScriptAsync("document.exitFullscreen && document.exitFullscreen()"); }
        catch { }
    }

    // Focus the rendering surface at Input priority so we don't preempt the
    // click that triggered navigation in the field.
    public void FocusPage()
    {
        if (WebView.Visibility != Visibility.Visible) return; // a panel is in front of the page
        Dispatcher.BeginInvoke(new Action(() => { try { WebView.Focus(); } catch { } }),
            DispatcherPriority.Input);
    }

    // find on page (engine-native, highlights all matches)
    private void OpenFind()
    {
        // Opening the bar with text already present searches again at once.
        FindBar.Visibility = Visibility.Visible;
        FindBox.Focus();
        FindBox.SelectAll();
        if (FindBox.Text.Length > 0) StartFindAsync();
    }

    /// <summary>
    /// Empty text stops the search and clears the count. Otherwise a fresh search highlights every
    /// match without the engine's own find dialog; errors from an engine that is gone are ignored.
    /// </summary>
    private async Task StartFindAsync()
    {
        var core = Core;
        if (core is null) return;
        try
        {
            if (FindBox.Text.Length == 0) { core.Find.Stop(); FindCount.Text = ""; return; }
            var options = core.Environment.CreateFindOptions();
            options.FindTerm = FindBox.Text;
            options.SuppressDefaultFindDialog = true;
            options.ShouldHighlightAllMatches = true;
            await core.Find.StartAsync(options);
            UpdateFindCount();
        }
        catch { }
    }

    /// <summary>
    /// Shows "No matches" for zero matches, otherwise the active index over the total.
    /// </summary>
    private void UpdateFindCount()
    {
        var find = Core?.Find;
        if (find is null || FindBox.Text.Length == 0) { FindCount.Text = ""; return; }
        FindCount.Text = find.MatchCount == 0 ? LocalizationService.T("No matches")
                         : $"{find.ActiveMatchIndex}/{find.MatchCount}";
    }

    /// <summary>
    /// Every change to the text starts a new search.
    /// </summary>
    private void FindBox_TextChanged(object sender, TextChangedEventArgs e) => StartFindAsync();

    /// <summary>
    /// Enter moves to the next match, Shift+Enter to the previous one, and Escape closes the bar.
    /// </summary>
    private void FindBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) FindPrev_Click(sender, e);
            else FindNext_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            FindClose_Click(sender, e);
            e.Handled = true;
        }
    }

    private void FindNext_Click(object sender, RoutedEventArgs e)
    {
        try { Core?.Find.FindNext(); } catch { }
    }

    private void FindPrev_Click(object sender, RoutedEventArgs e)
    {
        try { Core?.Find.FindPrevious(); } catch { }
    }

    /// <summary>
    /// Stops highlighting, hides the bar, clears the count and returns focus to the page.
    /// </summary>
    private void FindClose_Click(object sender, RoutedEventArgs e)
    {
        try { Core?.Find.Stop(); } catch { }
        FindBar.Visibility = Visibility.Collapsed;
        FindCount.Text = "";
        FocusPage();
    }

    // tab crash recovery (browser/render process exited, hung page)
    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited &&
            e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited &&
            e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
            return; // internal utility/sandbox restarts are recovered by the engine
        // Handled on the dispatcher. The crash panel covers the page, and _browserGone records
        // whether the whole browser exited, which makes the retry button restart instead of
        // reload.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            SetLoading(false);
            _browserGone = e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited;
            // a crash during full screen would otherwise leave the tab with no toolbar
            if (Toolbar.Visibility != Visibility.Visible)
            {
                Toolbar.Visibility = Visibility.Visible;
                FullScreenChanged?.Invoke(false);
            }
            // An unresponsive page and an exited process get different texts.
            CrashText.Text = e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive
                ? LocalizationService.T("The page is not responding.")
                : LocalizationService.T("The page's process ended unexpectedly.");
            WebView.Visibility = Visibility.Collapsed;
            CrashPanel.Visibility = Visibility.Visible;
        }));
    }

    /// <summary>
    /// A dead browser needs a new control; a dead render process or a hung page only needs a
    /// reload.
    /// </summary>
    private void CrashReload_Click(object sender, RoutedEventArgs e)
    {
        if (_browserGone) RestartBrowserAsync();
        else Run(WebTabRules.KeyAction.Reload);
    }

    // A dead browser process cannot be reloaded: a FRESH WebView2 control is
    // needed (its environment is cached on the dead instance).
    private async Task RestartBrowserAsync()
    {
        // Replaces the control at the same index in its parent panel; a parent that is not a Panel
        // stops the restart here. The old engine's registrations and downloads are detached, the
        // profile claim is released, popups close and the find bar resets before InitializeAsync
        // runs again.
        _browserGone = false;
        CrashPanel.Visibility = Visibility.Collapsed;
        var old = WebView;
        if (old.Parent is not Panel panel) return;
        int index = panel.Children.IndexOf(old);
        var gone = _browser;
        if (gone is not null)
        {
            WebBrowserData.Unregister(gone);
            WebDownloads.OwnerClosed(gone);
        }
        _browser = null;
        if (_browserArguments is not null)
        {
            // Released with a completed task, since the dead browser has no exit event to wait
            // for.
            WebProfileExits.Closing(_profileFolder, Task.CompletedTask, _browserArguments, null);
            _browserArguments = null;
        }
        panel.Children.Remove(old);
        try { old.Dispose(); } catch { }
        WebView = new WebView2();
        panel.Children.Insert(Math.Max(0, index), WebView);
        // A reloadable page is restarted at its current URL; a home URL that
        // could not load (offline during the tab's first init) restarts there.
        _restartUrl = _lastUrl ?? _initialUrl;
        foreach (var p in _popups.ToList()) { try { p.Close(); } catch { } }
        FindBar.Visibility = Visibility.Collapsed;
        FindCount.Text = "";
        _initTask = null; // a failed first init must be retried, not re-awaited
        try
        {
            await InitializeAsync();
            UpdateZoomText();
            FocusPage();
        }
        catch (Exception ex)
        {
            // A failed restart shows its message and sets _browserGone again, so the next click
            // tries another restart.
            CrashText.Text = ex.Message;
            WebView.Visibility = Visibility.Collapsed;
            CrashPanel.Visibility = Visibility.Visible;
            _browserGone = true;
        }
    }
    // parse, not prefix-match alone: "https.example.com" must not pass for https
    public static string NormalizeUrl(string? value)
    {
        var candidate = (value ?? "").Trim();
        if (candidate.Length == 0) return "about:blank";
        if (!candidate.Contains("://"))
        {
            if (WebTabRules.IsSchemeNotHost(candidate))
                return candidate.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase)
                    ? candidate : "about:blank";
            candidate = "https://" + candidate;
        }

        if (!candidate.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !candidate.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return "about:blank";

        return Uri.TryCreate(candidate, UriKind.Absolute, out _) ? candidate : "about:blank";
    }

    /// <summary>
    /// Session tabs go to DisposePam. Otherwise popups close, the engine's registrations and
    /// downloads are detached, the control is disposed and the download list is refreshed later.
    /// </summary>
    public void Dispose()
    {
        if (_pam is not null)
        {
            DisposePam();
            return;
        }
        _disposed = true;
        foreach (var popup in _popups.ToList())
        {
            try { popup.Close(); } catch { }
        }
        var core = _browser;
        if (core is not null)
        {
            WebBrowserData.Unregister(core);
            WebDownloads.OwnerClosed(core);
        }
        // The claim made in InitializeCoreAsync is handed to WebProfileExits with a task that
        // completes when the browser exits, or at once when the browser is already gone or no
        // engine remains.
        if (_browserArguments is not null)
        {
            // The profile stays claimed by these arguments until the browser process is gone.
            var environment = _browserGone ? null : Core?.Environment;
            var exited = new TaskCompletionSource();
            if (environment is null) exited.TrySetResult();
            else environment.BrowserProcessExited += (_, _) => exited.TrySetResult();
            WebProfileExits.Closing(_profileFolder, exited.Task, _browserArguments, environment);
            _browserArguments = null;
        }
        try { WebView.Dispose(); } catch { }
        Dispatcher.BeginInvoke(new Action(WebDownloads.RefreshActive),
            DispatcherPriority.Background);
    }

    private bool _disposed;
    /// <summary>
    /// Raised with an address and whether the opener is the device, so the host can open it in a
    /// new tab.
    /// </summary>
    public event Action<string, bool>? NewWindowRequested;

    /// <summary>
    /// Raised when the new-tab budget refuses a request.
    /// </summary>
    public event Action? TabsRefused;
    public event Action? PageLoaded;
    public event Action<string>? TitleChanged;
    public event Action<bool>? FullScreenChanged;
    private bool _pageLoaded;
    /// <summary>
    /// Decides whether a page's new window becomes a tab or a popup. The opener counts as the
    /// device only if both its page and the originating frame are the device origin. Tabs are
    /// limited to web addresses and by _tabBudget; popups are limited to 5 per tab and 10 overall
    /// and attach to the opener's environment under a deferral.
    /// </summary>
    private async void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        var features = e.WindowFeatures;
        string? sourceUri = null;
        // When frame info is unavailable, the opener's own source is used instead.
        try { sourceUri = e.OriginalSourceFrameInfo?.Source; } catch { }
        bool openerTrusted = sender is CoreWebView2 opener
            && IsTrustedOrigin(opener.Source) && IsTrustedOrigin(sourceUri ?? opener.Source);
        if (WebTabRules.DecidePopup(e.Uri, features.HasSize, features.HasPosition) == PopupKind.Tab)
        {
            e.Handled = true;
            var uri = e.Uri;
            if (string.IsNullOrEmpty(uri) || !WebTabRules.IsWebAddress(uri)) return;
            // Both outcomes are reported on the dispatcher after this handler returns, not from
            // inside the engine event.
            if (!_tabBudget.Take(DateTime.UtcNow))
            { Dispatcher.BeginInvoke(new Action(() => TabsRefused?.Invoke())); return; }
            Dispatcher.BeginInvoke(new Action(() =>
                NewWindowRequested?.Invoke(uri, openerTrusted)));
            return;
        }
        if (sender is not CoreWebView2 core) return; // engine already gone
        if (_popups.Count >= 5 || _allPopups >= 10) { e.Handled = true; return; } // popup spam: refuse
        var deferral = e.GetDeferral();
        WebPopupWindow? shown = null;
        try
        {
            // The host window owns the popup, so it closes with us.
            shown = new WebPopupWindow(this, features);
            shown.Owner = Window.GetWindow(this);
            PopupCreatedForTests?.Invoke(shown);
            _popups.Add(shown);
            _allPopups++;
            shown.Closed += (_, __) => { _popups.Remove(shown!); _allPopups--; };
            shown.Show();
            // The popup is attached to the opener's environment and is told whether the opener is
            // the device.
            var popup = await shown.AttachAsync(core.Environment, openerTrusted);
            e.NewWindow = popup;
            e.Handled = true;
        }
        catch
        {
            try { e.Handled = true; } catch { }      // declining a window beats leaking it
            try { shown?.Close(); } catch { }
        }
        finally { try { deferral.Complete(); } catch { } }
    }
}
