using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using TerminalManager.Localization;
using TerminalManager.Services;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using DockPanel = System.Windows.Controls.DockPanel;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using TextBox = System.Windows.Controls.TextBox;
using TextBoxBase = System.Windows.Controls.Primitives.TextBoxBase;
using UserControl = System.Windows.Controls.UserControl;

namespace TerminalManager.Controls;

/// <summary>
/// A page the engine opens in a pop-up window of its own, shown below a bar that carries
/// the page's address, its security state and a button that copies the address.
/// </summary>
public sealed class WebPopupWindow : Window
{
    private readonly Icon _lock;
    private readonly TextBox _address;
    private readonly Button _copy;
    private readonly Border _blocked = new();
    private readonly TextBlock _blockedText = new();
    private readonly TextBlock _blockedAddress = new();
    private readonly WebTabControl _tab;
    private readonly WebView2 _view = new();
    private CoreWebView2? _browser;
    private bool _closed;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _refusalLookups
        = new(StringComparer.Ordinal);

    public WebPopupWindow(WebTabControl tab, CoreWebView2WindowFeatures features)
    {
        _tab = tab;
        Icon = AppIcon.Default;
        Title = LocalizationService.T("Pop-up");
        ShowInTaskbar = true;
        SetResourceReference(BackgroundProperty, "Brush.Bg");
        // Requested sizes are clamped, so a page cannot open a tiny or huge window; with no size
        // given the window opens at 640 by 720.
        Width = features.HasSize ? Math.Clamp(features.Width, 240, 2400) : 640;
        // The 34 extra pixels make room for the address bar, so the page area keeps the height the
        // page asked for.
        Height = features.HasSize ? Math.Clamp(features.Height + 34, 200, 1600) : 720;
        if (features.HasPosition)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = (int)features.Left;
            Top = (int)features.Top;
            // With a requested position, the window is moved onto a screen as soon as its handle
            // exists, before it first appears at that position.
            SourceInitialized += (_, _) => KeepOnScreen();
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // A centred window is checked only once loaded, when its centred place is known.
            Loaded += (_, _) => KeepOnScreen();
        }
        _lock = new Icon
        {
            Size = 12,
            Margin = new Thickness(9, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _lock.SetResourceReference(Controls.Icon.ForegroundProperty, "Brush.TextMuted");
        _address = new TextBox
        {
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0, 5, 6, 5),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        _address.SetResourceReference(ForegroundProperty, "Brush.TextPrimary");
        Button copy = new()
        {
            Padding = new Thickness(9, 4, 9, 4),
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = LocalizationService.T("Copy address"),
        };
        _copy = copy;
        copy.SetResourceReference(StyleProperty, "SecondaryBtn");
        copy.Content = IconOf("copy");
        copy.Click += (_, _) =>
        {
            // The clipboard can be held by another process and throw; a failed copy is dropped
            // without a message.
            try { Clipboard.SetText(FullAddress); } catch { }
        };
        DockPanel.SetDock(copy, Dock.Right);
        Border field = new()
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
        };
        field.SetResourceReference(BackgroundProperty, "Brush.Bg");
        field.SetResourceReference(BorderBrushProperty, "Brush.Border");
        DockPanel bar = new();
        DockPanel.SetDock(_lock, Dock.Left);
        bar.Children.Add(_lock);
        bar.Children.Add(_address);
        field.Child = bar;
        DockPanel row = new();
        row.Children.Add(copy);
        row.Children.Add(field);
        Border toolbar = new()
        {
            Padding = new Thickness(6, 5, 6, 5),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = row,
        };
        toolbar.SetResourceReference(BackgroundProperty, "Brush.Surface");
        toolbar.SetResourceReference(BorderBrushProperty, "Brush.Border");
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel root = new();
        root.Children.Add(toolbar);
        Grid layers = new();
        layers.Children.Add(_view);
        layers.Children.Add(BuildBlockedPanel());
        root.Children.Add(layers);
        Content = root;
        Closed += (_, _) =>
        {
            // Set before disposal so pending refusal lookups see the window as closed and stop
            // touching it.
            _closed = true;
            if (_browser != null)
            {
                WebBrowserData.Unregister(_browser);
                WebDownloads.OwnerClosed(_browser);
            }
            // The view is disposed last, after the engine is unregistered while its handle is
            // still valid.
            try { _view.Dispose(); } catch { }
        };
    }

    private Border BuildBlockedPanel()
    {
        _blocked.Visibility = Visibility.Collapsed;
        _blocked.SetResourceReference(BackgroundProperty, "Brush.Bg");
        TextBlock message = new()
        {
            Text = LocalizationService.T("Blocked by the gateway"),
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        message.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextPrimary");
        _blockedText.TextWrapping = TextWrapping.Wrap;
        _blockedText.TextAlignment = TextAlignment.Center;
        _blockedText.FontSize = 12.5;
        _blockedText.Margin = new Thickness(0, 0, 0, 6);
        _blockedText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
        _blockedAddress.TextWrapping = TextWrapping.Wrap;
        _blockedAddress.TextAlignment = TextAlignment.Center;
        _blockedAddress.FontSize = 11.5;
        _blockedAddress.FontFamily = new System.Windows.Media.FontFamily("Consolas");
        _blockedAddress.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextHint");
        _blocked.Child = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 460,
            Margin = new Thickness(16),
            Children = { message, _blockedText, _blockedAddress },
        };
        return _blocked;
    }

    internal Border BlockedPanel => _blocked;

    internal TextBlock BlockedText => _blockedText;

    internal TextBlock BlockedAddress => _blockedAddress;

    /// <summary>Whether the window is moved and sized to fit the working area of its screen
    /// when it is shown. Off during tests, which must not move on the desktop.</summary>
    internal bool KeepOnScreenEnabled { get; set; } = true;

    private void KeepOnScreen()
    {
        if (!KeepOnScreenEnabled) return;
        try
        {
            // The screen is taken from the owner's handle when there is one, so the pop-up fits
            // the screen its tab sits on.
            System.Drawing.Rectangle screen = System.Windows.Forms.Screen
                .FromHandle(new WindowInteropHelper(Owner ?? this).Handle).WorkingArea;
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // The working area comes in device pixels; dividing by the DPI scale gives WPF units,
            // so at 150% a 1920-pixel width becomes 1280.
            Rect work = new(
                screen.Left / dpi.DpiScaleX, screen.Top / dpi.DpiScaleY,
                screen.Width / dpi.DpiScaleX, screen.Height / dpi.DpiScaleY);
            Rect kept = WebTabRules.KeepInside(
                new Rect(Left, Top, Width, Height), work);
            Left = kept.Left;
            Top = kept.Top;
            Width = kept.Width;
            Height = kept.Height;
        }
        catch { }
    }

    private static Icon IconOf(string name)
    {
        Icon icon = new() { Size = 12 };
        if (Application.Current?.TryFindResource("Icon." + name) is Geometry g) icon.Data = g;
        return icon;
    }

    public async Task<CoreWebView2> AttachAsync(CoreWebView2Environment environment,
        bool answerBasicAuth)
    {
        // The view must hold its engine before the tab configures it, and the guard is installed
        // before any page in it runs.
        await _view.EnsureCoreWebView2Async(environment);
        CoreWebView2 core = _view.CoreWebView2;
        _browser = core;
        _tab.ConfigureCore(core, answerBasicAuth);
        await _tab.InstallLinkRtcGuardAsync(core);
        _tab.EngineCertStateChanged += OnEngineCertStateChanged;
        // The tab outlives the pop-up, so the handler is detached on close or the tab would keep
        // this window alive.
        Closed += (_, _) => _tab.EngineCertStateChanged -= OnEngineCertStateChanged;
        WebBrowserData.Register(core);
        core.WindowCloseRequested += (_, _) =>
            Dispatcher.BeginInvoke(new Action(Close));
        core.DocumentTitleChanged += (_, _) =>
            Title = WebTabRules.PopupTitle(core.Source, core.DocumentTitle,
                LocalizationService.T("Pop-up"));
        core.SourceChanged += (_, _) =>
        {
            ShowAddress(core.Source);
            Title = WebTabRules.PopupTitle(core.Source, core.DocumentTitle,
                LocalizationService.T("Pop-up"));
        };
        // The address is shown again on completion because the security state known at the start
        // may have changed once the page loaded.
        core.NavigationCompleted += (_, _) => ShowAddress(core.Source);
        return core;
    }

    /// <summary>Attaches the view for a PAM session in private mode, with the address copy
    /// button hidden and the gateway's refusals shown in place of the page.</summary>
    internal async Task<CoreWebView2> AttachPamAsync(CoreWebView2Environment environment)
    {
        CoreWebView2ControllerOptions options = environment.CreateCoreWebView2ControllerOptions();
        // Private mode keeps this session's cookies and cache apart from other sessions and off
        // the disk.
        options.IsInPrivateModeEnabled = true;
        await _view.EnsureCoreWebView2Async(environment, options);
        CoreWebView2 core = _view.CoreWebView2;
        _browser = core;
        await _tab.ConfigurePamCoreAsync(core);
        _copy.Visibility = Visibility.Collapsed;
        core.WindowCloseRequested += (_, _) =>
            Dispatcher.BeginInvoke(new Action(Close));
        core.DocumentTitleChanged += (_, _) =>
            Title = WebTabRules.PopupTitle(core.Source, core.DocumentTitle,
                LocalizationService.T("Pop-up"));
        core.SourceChanged += (_, _) =>
        {
            // Here only the address text is updated; the lock icon is left unchanged.
            _address.Text = WebTabRules.ShownAddressOf(core.Source).Text;
            Title = WebTabRules.PopupTitle(core.Source, core.DocumentTitle,
                LocalizationService.T("Pop-up"));
        };
        core.NavigationCompleted += (_, _) =>
            _address.Text = WebTabRules.ShownAddressOf(core.Source).Text;
        WirePamRefusals(core);
        return core;
    }

    /// <summary>A failed navigation that the gateway refused shows its own panel in place of
    /// the view; the next navigation that starts hides the panel and shows the view again.</summary>
    private void WirePamRefusals(CoreWebView2 core)
    {
        // Navigation ids map to the address and the timestamp of the first start, so a redirect or
        // restart under the same id keeps the original start time for the refusal lookup.
        Dictionary<ulong, (string Uri, long Started)> navigations = new();
        ulong last = 0;
        core.NavigationStarting += (_, e) =>
        {
            // A navigation another handler already cancelled never loads, so it neither becomes
            // the latest nor hides a refusal on screen.
            if (e.Cancel) return;
            last = e.NavigationId;
            // A repeated start for an id already recorded keeps its earlier timestamp and takes
            // only the new address.
            navigations[e.NavigationId] =
                (e.Uri, navigations.TryGetValue(e.NavigationId, out var before)
                    ? before.Started : System.Diagnostics.Stopwatch.GetTimestamp());
            HideBlocked();
        };
        core.NavigationCompleted += (_, e) =>
        {
            bool known = navigations.Remove(e.NavigationId, out var started);
            // A proxy asking for credentials is not a refusal; it returns before the refusal check
            // so no panel appears while authentication goes on.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.ValidProxyAuthenticationRequired) return;
            // Only failures of navigations this handler saw start are looked up; a cancelled
            // navigation is usually replaced by another and is not treated as refused.
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled
                && known)
                _ = ShowBlockedIfRefusedAsync(started.Uri, started.Started,
                    () => e.NavigationId == last);
        };
    }

    private async Task ShowBlockedIfRefusedAsync(string uri, long started, Func<bool> current)
    {
        try
        {
            // The lookup is also told to stop once the window has closed, besides when a newer
            // navigation has started.
            string? sentence = await _tab.PamRefusalSentenceAsync(uri, started,
                () => current() && !_closed);
            // Null means no refusal was found or the lookup was abandoned; the window may also
            // have closed during the await, so nothing is shown then.
            if (sentence == null || _closed || !Uri.TryCreate(uri, UriKind.Absolute,
                out Uri? checkUri)) return;
            _blockedText.Text = sentence;
            // The port is written with invariant culture so the address reads the same under any
            // display language.
            _blockedAddress.Text = checkUri.Host + ":"
                + checkUri.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _view.Visibility = Visibility.Collapsed;
            _blocked.Visibility = Visibility.Visible;
        }
        finally
        {
            // Counted in finally so the count rises even when the lookup throws or returns early,
            // and only after the panel has been updated.
            _refusalLookups.AddOrUpdate(uri, 1, (_, n) => n + 1);
        }
    }

    /// <summary>How often the refusal lookup for this address has finished — counted after
    /// its own last act on it, which is what a test holding the result must wait for.</summary>
    internal int RefusalLookupsFinished(string uri)
        => _refusalLookups.TryGetValue(uri, out int n) ? n : 0;

    private void HideBlocked()
    {
        // Skipping when already hidden leaves the view's visibility alone on the many navigations
        // that follow no refusal.
        if (_blocked.Visibility != Visibility.Visible) return;
        _blocked.Visibility = Visibility.Collapsed;
        // After close the view is disposed, so it is not made visible again.
        if (!_closed) _view.Visibility = Visibility.Visible;
    }

    /// <summary>The address the view shows — kept whole, not as the toolbar shortens it.</summary>
    internal string FullAddress => WebTabControl.LiveCore(_view)?.Source ?? _lastFull;

    private string _lastFull = "";

    internal Button CopyAddressButton => _copy;

    internal CoreWebView2? Browser => _browser;

    private void OnEngineCertStateChanged(CoreWebView2 core)
    {
        // The event fires for every engine of the tab; only a change for this window's own engine
        // refreshes its lock.
        if (ReferenceEquals(core, _browser)) ShowAddress(core.Source);
    }

    private void ShowAddress(string? url)
    {
        var shown = WebTabRules.ShownAddressOf(url);
        _address.Text = shown.Text;
        _lastFull = url ?? "";
        WebTabRules.Security state = _tab.LockStateOf(_browser, url);
        string? glyph = state switch
        {
            WebTabRules.Security.NotSecure => "unlock",
            WebTabRules.Security.CertificateException => "warning",
            WebTabRules.Security.Secure => "lock",
            _ => null,
        };
        // An unknown state leaves no glyph, and a missing icon resource also shows nothing rather
        // than failing.
        _lock.Data = glyph != null ? Application.Current?.TryFindResource("Icon." + glyph) as Geometry : null;
        _lock.ToolTip = state switch
        {
            WebTabRules.Security.Secure => LocalizationService.T("Connection is secure"),
            WebTabRules.Security.NotSecure => LocalizationService.T("Not secure"),
            WebTabRules.Security.CertificateException =>
                LocalizationService.T("Certificate not trusted — accepted for this connection"),
            _ => null,
        };
    }
}
