using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Views;
using Microsoft.Web.WebView2.Core;
using WinClipboard = System.Windows.Clipboard;

namespace TerminalManager.Controls;

/// <summary>
/// xterm.js terminal control via WebView2
/// Provides Cascadia Mono rendering that WPF cannot
/// </summary>
public partial class TerminalControl : UserControl, IDisposable
{
    /// <summary>
    /// Appearance settings serialised once as the JSON object the page reads as TCFG, plus whether
    /// the surface is light. Both fields come from one read of the settings, so the backdrop and
    /// the page cannot disagree.
    /// </summary>
    readonly record struct AppearanceConfig(string Json, bool IsLight);

    /// <summary>
    /// Every string in TerminalHtml that the user can ever see, one time each: the context menu,
    /// the find bar and its tooltips. Both the page's initial load and a live language change
    /// are substituted from this one list, so the two cannot disagree about what is translated.
    /// </summary>
    internal static readonly string[] TerminalChromeStrings =
    {
        "Copy", "Paste", "Find", "Search (Ctrl+Shift+F)",
        "Previous (Shift+Enter)", "Next (Enter)", "Close (Esc)",
    };

    /// <summary>Source of the terminal page; messages from anything else are ignored.</summary>
    internal const string PageSource = "about:blank";

    /// <summary>
    /// Memoised by InitializeAsync, so repeated calls share one initialisation. Every public call
    /// that talks to the page returns early until this task has completed.
    /// </summary>
    private Task? _initTask;
    /// <summary>
    /// Rebuilt at construction, just before the page is written and on every refresh. The copy
    /// written into the page at navigation is the one the page starts from.
    /// </summary>
    private AppearanceConfig _appearance;
    /// <summary>
    /// Set just before the control's own NavigateToString and cleared by the first matching data:
    /// navigation. After that, every navigation is cancelled, including one to the same kind of
    /// URI.
    /// </summary>
    private bool _ownNavigationPending;

    // A hint written by SetGhostText stands after the cursor until the next key.
    private bool _ghostShown;

    /// <summary>Reads the user's terminal appearance settings. Called at construction, when the
    /// page is built and whenever the appearance is refreshed.</summary>
    private static AppearanceConfig BuildAppearanceConfig()
    {
        // Zero, negative or missing values fall back to the page's defaults: font size 14,
        // scrollback 8000 and the "classic" scheme. A blank scheme name counts as missing.
        var s = SettingsService.Load();
        var scheme = string.IsNullOrWhiteSpace(s.TerminalScheme) ? "classic" : s.TerminalScheme;
        // Property names here must match what the page reads from TCFG: fontFamily, fontSize,
        // scrollback, scheme, highlight and appDark. A renamed property silently falls back to the
        // page's default.
        var json = JsonSerializer.Serialize(new
        {
            fontFamily = s.TerminalFontFamily ?? "",
            fontSize = s.TerminalFontSize > 0 ? s.TerminalFontSize : 14,
            scrollback = s.TerminalScrollback > 0 ? s.TerminalScrollback : 8000,
            scheme,
            highlight = s.TerminalHighlightKeywords,
            appDark = ThemeManager.Current == AppTheme.Dark,
        });
        // Only the "light" scheme paints a light surface; every other scheme is dark.
        return new AppearanceConfig(json, scheme == "light");
    }

    /// <summary>Paints the control's surface in the scheme's light or dark tone before the page
    /// exists, so nothing of the wrong brightness shows until xterm.js paints over it.</summary>
    private void ApplyBackdrop()
    {
        // Paints the WPF surface behind the browser control.
        if (_appearance.IsLight) Background = System.Windows.Media.Brushes.White;
        else Background = System.Windows.Media.Brushes.Black;
        // The browser's own default background shows before the page paints, so it must match the
        // scheme too. Otherwise a dark scheme flashes white on first load.
        WebView.DefaultBackgroundColor = _appearance.IsLight ? System.Drawing.Color.White : System.Drawing.Color.Black;
    }

    /// <summary>Fires when the user types (produces input data).</summary>
    public event Action<string>? InputReceived;

    /// <summary>True while the InputReceived subscriber is handed a terminal REPLY (DA, CPR,
    /// DECRQM, OSC colour queries, focus or mouse reports) rather than data the user typed, so
    /// a broadcast can keep the reply to the session that asked. Main-thread only: the
    /// subscriber runs synchronously.</summary>
    internal static bool DispatchingReply { get; private set; }

    /// <summary>Fires when terminal is resized (cols, rows).</summary>
    public event Action<uint, uint>? ResizeReceived;

    /// <summary>
    /// The handlers are kept in fields so Dispose can unhook these static events. Without that, the
    /// static events would keep this control alive.
    /// </summary>
    public TerminalControl()
    {
        // Must run first, because everything below touches WebView.
        InitializeComponent();

        // The chrome is translated once the control is loaded, not at construction.
        Loaded += (_, _) => LocalizationService.Instance.ApplyTo(this);

        // Both events may be raised off the UI thread, so the work is posted to the dispatcher.
        // The posted tasks are not awaited, and a failure inside them is caught by the methods
        // themselves.
        _languageChanged = (_, _) => Dispatcher.BeginInvoke(new Func<Task>(ApplyChromeLanguageAsync));
        LocalizationService.Instance.LanguageChanged += _languageChanged;

        // Refreshing the appearance also picks up the app's dark or light theme through appDark.
        _themeChanged = () => Dispatcher.BeginInvoke(new Func<Task>(RefreshAppearanceAsync));
        ThemeManager.ThemeChanged += _themeChanged;

        // Painted before the page exists, so the first frame is already the right brightness.
        _appearance = BuildAppearanceConfig();
        ApplyBackdrop();
    }

    /// <summary>
    /// Set once in the constructor and unhooked in Dispose.
    /// </summary>
    private readonly EventHandler _languageChanged;
    private readonly Action _themeChanged;
    private bool _disposed;

    /// <summary>
    /// Dispose is idempotent: only the first call unhooks the handlers and disposes the browser
    /// control.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        LocalizationService.Instance.LanguageChanged -= _languageChanged;
        ThemeManager.ThemeChanged -= _themeChanged;
        // A browser control that is already torn down may throw while disposing. Dispose must not
        // fail, so the exception is ignored.
        try { (WebView as IDisposable)?.Dispose(); } catch { }
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Initialize the WebView2 control and load xterm.js.
    /// Must be called once before any interaction.
    /// </summary>
    public Task InitializeAsync() => _initTask ??= InitializeCoreAsync();

    /// <summary>WebView2 user-data folder, kept under the app's own profile data folder
    /// rather than left to WebView2's default next to the executable.</summary>
    internal static string BrowserDataFolder => System.IO.Path.Combine(
        TerminalManager.Services.ProfileFiles.Root, "WebView2");

    /// <summary>
    /// The order matters here. Settings, permission and navigation guards, the asset server and the
    /// message handler are all wired before NavigateToString. Anything wired later could miss the
    /// page's first fetches or its first messages.
    /// </summary>
    private async Task InitializeCoreAsync()
    {
        // Passing null as the browser folder selects the installed WebView2 runtime. The user-data
        // folder is kept under the profile's data folder.
        var env = await CoreWebView2Environment.CreateAsync(null, BrowserDataFolder);

        // CoreWebView2 is null until this completes, so every use of WebView.CoreWebView2 below
        // depends on it.
        await WebView.EnsureCoreWebView2Async(env);

        // Re-read the appearance just before the page is written, so settings changed since
        // construction are picked up.
        _appearance = BuildAppearanceConfig();
        // The surface is repainted with the settings just re-read, so it matches the page about to
        // be written.
        ApplyBackdrop();

        // Disabling script dialogs also makes confirm() return false inside the page.
        var settings = WebView.CoreWebView2.Settings;
        // Web messages are the only channel from the page back to C#, carrying input, resize, copy
        // and paste requests.
        settings.IsWebMessageEnabled = true;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.IsStatusBarEnabled = false;

        // Clipboard read is granted to the terminal page only.
        WebView.CoreWebView2.PermissionRequested += (s, args) =>
        {
            // Only the clipboard-read permission is decided here. Every other permission kind
            // keeps WebView2's default handling.
            if (args.PermissionKind == CoreWebView2PermissionKind.ClipboardRead)
                args.State = args.Uri == PageSource
                    ? CoreWebView2PermissionState.Allow
                    : CoreWebView2PermissionState.Deny;
        };
        // Stops a file dropped onto the terminal from navigating the view away from the page.
        WebView.AllowExternalDrop = false;

        // Only the one navigation that installs the page is allowed; every later one is cancelled.
        WebView.CoreWebView2.NavigationStarting += (_, e) =>
        {
            // The NavigateToString that installs the document is the only one the control may
            // make; a later navigation that carries the same data: URI is a page, not the host.
            if (_ownNavigationPending && e.Uri.StartsWith("data:text/html", StringComparison.Ordinal))
            {
                // The flag is one-shot. A second data: navigation, even one started by the page,
                // falls through to the cancel below.
                _ownNavigationPending = false;
                return;
            }
            e.Cancel = true;
            AppLog.Write("terminal", "navigation away from the terminal page refused");
        };
        WebView.CoreWebView2.NewWindowRequested += (_, e) =>
        {
            // Terminal links never open a new window.
            e.Handled = true;
        };

        // Every fetch the page makes — xterm.js, its addons and the stylesheet — is answered locally.
        TerminalAssets.Serve(WebView.CoreWebView2);

        // Handle messages from JavaScript (input, resize, clipboard, copy)
        WebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;

        // Completes on the first NavigationCompleted after NavigateToString. The handler unhooks
        // itself, so later events do not touch this source.
        var navTcs = new TaskCompletionSource<bool>();
        WebView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
        void OnNavigationCompleted(object? s, CoreWebView2NavigationCompletedEventArgs e)
        {
            WebView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
            // TrySetResult is used because the handler may still fire more than once before it
            // unhooks. Whether the navigation succeeded is not checked here.
            navTcs.TrySetResult(true);
        }

        // Must be set before NavigateToString, because NavigationStarting fires during that call.
        _ownNavigationPending = true;

        WebView.NavigateToString(
            LocalizeTerminalHtml(TerminalHtml, key => LocalizationService.T(key))
                .Replace("/*TCFG*/{}", _appearance.Json));
        // _initTask completes only after this, so public calls never reach a page that is still
        // loading.
        await navTcs.Task;
        // Runs without being awaited. It only writes a log line and catches its own exceptions.
        _ = LogScaleAsync();
    }

    /// <summary>One log line about how this terminal draws: the WPF DPI scale the control
    /// runs under, the WebView2 page zoom, and the CSS font size xterm.js actually rendered
    /// at.</summary>
    private async Task LogScaleAsync()
    {
        // Only a diagnostic. Any failure becomes one log line naming the exception type.
        try
        {
            // The 800 ms delay is a fixed guess. A slower page can still log the pre-fit size.
            await Task.Delay(800); // let fit() settle and the async font-size read land
            // Reads private xterm fields guarded by &&. When they are missing, the cell size is
            // logged as '?' instead of the script failing.
            var css = await WebView.CoreWebView2.ExecuteScriptAsync(
                "devicePixelRatio+'|'+innerWidth+'x'+innerHeight+'|font '+term.options.fontSize+'|'"
                + "+getComputedStyle(document.body).fontSize"
                + "+'|cell '+(term._core&&term._core._renderService?"
                + "term._core._renderService.dimensions.css.cell.width+'x'+"
                + "term._core._renderService.dimensions.css.cell.height:'?')");
            // The DPI is read from this control, while the size sent to the page comes from
            // WebView. Both carry the same scale here.
            var dpi = VisualTreeHelper.GetDpi(this);
            AppLog.Write("terminal", $"scale: wpf {dpi.DpiScaleX:0.##}x{dpi.DpiScaleY:0.##}, "
                + $"webview zoom {WebView.ZoomFactor:0.##}, control {ActualWidth:0}x{ActualHeight:0}, page {css}");
        }
        catch (Exception ex) { AppLog.Write("terminal", "scale probe failed: " + ex.GetType().Name); }
    }

    // ── public API ──────────────────────────────────────────────────

    /// <summary>
    /// Write data to the terminal display (received from SSH).
    /// </summary>
    public async Task WriteDataAsync(string data)
    {
        // Data that arrives before the page is ready is dropped, not queued.
        if (_initTask is null || !_initTask.IsCompleted) return;

        try
        {
            // JSON string encoding turns the data into a valid JavaScript literal, so control
            // bytes and quotes arrive in term.write as data.
            var escaped = JsonSerializer.Serialize(data); // safe JS string literal
            // Script errors and a disposed browser are swallowed, so a write never throws to the
            // caller.
            await WebView.CoreWebView2.ExecuteScriptAsync($"term.write({escaped})");
        }
        catch { }
    }

    /// <summary>
    /// Shows <paramref name="text"/> dimmed after the cursor, which stays where it is, as a hint
    /// for what is typed there. The next key takes it away.
    /// </summary>
    public void SetGhostText(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        _ghostShown = true;
        // Save the cursor, write the hint dimmed, put the cursor back.
        _ = WriteDataAsync("\u001b7\u001b[2m" + text + "\u001b[0m\u001b8");
    }

    /// <summary>
    /// Re-applies appearance settings (font, scrollback, colour scheme) to
    /// this already-open terminal. Called when the user presses Apply in
    /// Settings, so their terms take on the new look immediately without
    /// needing to close/reopen or restart the whole app.
    /// </summary>
    public async Task RefreshAppearanceAsync()
    {
        // Ignored after Dispose, and ignored before the page is loaded. In that case the page
        // reads the settings itself when it is built.
        if (_disposed || _initTask is null || !_initTask.IsCompleted) return;
        try
        {
            // The backdrop is updated alongside, so the surface around the page does not keep the
            // old brightness.
            _appearance = BuildAppearanceConfig();   // pick up any Settings changes
            ApplyBackdrop();
            // The JSON is an object literal spliced directly into the script. The guard makes an
            // older page without the function a no-op instead of an error.
            await WebView.CoreWebView2.ExecuteScriptAsync(
                "window.braromexApplyAppearance&&window.braromexApplyAppearance(" + _appearance.Json + ")");
        }
        catch { }
    }

    /// <summary>Whether keyboard focus is currently inside the embedded terminal view.</summary>
    public bool HasNativeFocus()
    {
        // Checks focus inside the native browser window, which WPF's own IsKeyboardFocusWithin
        // does not see. Any failure counts as not focused.
        try { return ((System.Windows.Interop.IKeyboardInputSink)WebView).HasFocusWithin(); }
        catch { return false; }
    }

    /// <summary>
    /// Moves keyboard focus into the embedded terminal view and on to the xterm.js input.
    /// </summary>
    public void FocusTerminal()
    {
        // Returns before init, so focus asked for too early is simply lost.
        if (_initTask is null || !_initTask.IsCompleted) return;
        try
        {
            // WPF focus goes to the host window first, then term.focus() moves it into xterm's
            // textarea. The script is not awaited.
            WebView.Focus();
            _ = WebView.CoreWebView2.ExecuteScriptAsync("term.focus()");
        }
        catch { }
    }

    /// <summary>
    /// Sets the terminal's right-click behaviour: 'copy' (default),
    /// 'paste', or 'menu'. See the comment on rightClickMode in the page's
    /// HTML for what each does.
    /// </summary>
    public async Task SetRightClickModeAsync(string mode)
    {
        // The mode string is JSON-encoded into the call. An unknown mode makes right-click do
        // nothing, because none of the page's branches match.
        if (_initTask is null || !_initTask.IsCompleted) return;
        try
        {
            // Serialising turns the mode into a quoted literal, so any text passed in stays a
            // string.
            var safe = JsonSerializer.Serialize(mode);
            await WebView.CoreWebView2.ExecuteScriptAsync($"setRightClickMode({safe})");
        }
        catch { }
    }

    /// <summary>
    /// Trigger xterm.js fit to resize terminal to container.
    /// </summary>
    public async Task FitAsync()
    {
        // The hold runs first, so the fit measures the control's size rather than a default page
        // size.
        if (_initTask is null || !_initTask.IsCompleted) return;
        try
        {
            // An empty hold script leaves only the fit call. The fitAddon&& guard tolerates a page
            // whose addon failed to load.
            await WebView.CoreWebView2.ExecuteScriptAsync(await HoldSizeScriptAsync() + "fitAddon&&fitAddon.fit()");
        }
        catch { }
    }

    /// <summary>
    /// Script that holds the page at the control's size, in CSS pixels, for the fit that follows
    /// it; the page releases the hold at its next resize event, or at once when it already has
    /// that size. Empty when the size is not known.
    /// </summary>
    private async Task<string> HoldSizeScriptAsync()
    {
        // Returns WPF device pixels per DIP. The page's devicePixelRatio replaces it as the ratio
        // when it can be read; otherwise ratio equals dpi and the CSS size equals the DIP size.
        var dpi = VisualTreeHelper.GetDpi(WebView).PixelsPerDip;
        // Starts equal to dpi, so a failed read leaves ratio equal to scale.
        var ratio = dpi;
        try
        {
            // ExecuteScriptAsync returns the number as JSON text, for example "1.5". It is parsed
            // with the invariant culture so a comma-decimal locale does not break it.
            var reported = await WebView.CoreWebView2.ExecuteScriptAsync("devicePixelRatio");
            // Only script-host failures are absorbed. Any other exception still reaches the
            // caller.
            if (double.TryParse(reported, NumberStyles.Float, CultureInfo.InvariantCulture, out var r)) ratio = r;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { }

        // For example, a 1000x600 DIP control at 1.5 DPI with page ratio 1.5 gives 1000x600 CSS
        // pixels. With page zoom, where the ratio is 1.875, it gives 800x480.
        var (w, h) = PageCssSize(WebView.ActualWidth, WebView.ActualHeight, dpi, ratio);
        // Sizes under 1 px or non-finite sizes give an empty script, so an unmeasured control
        // never pins the page to 0x0. The invariant format keeps '.' as the decimal mark.
        return w >= 1 && h >= 1 && double.IsFinite(w) && double.IsFinite(h)
            ? FormattableString.Invariant($"window.holdSize&&holdSize({w:0.##},{h:0.##});")
            : "";
    }

    /// <summary>
    /// Page size, in CSS pixels, that makes the page COVER <paramref name="dipWidth"/> x
    /// <paramref name="dipHeight"/> DIPs as WebView2 renders it.
    ///
    /// The control has <paramref name="dpiScale"/> device pixels per DIP and the page occupies
    /// <paramref name="devicePixelRatio"/> device pixels per CSS pixel, so its CSS size is the
    /// control's DIP size scaled by the ratio of the two.
    /// </summary>
    internal static (double Width, double Height) PageCssSize(
        double dipWidth, double dipHeight, double dpiScale, double devicePixelRatio)
    {
        // Non-finite or non-positive values fall back to the defaults.
        var scale = double.IsFinite(dpiScale) && dpiScale > 0 ? dpiScale : 1;
        // An unusable devicePixelRatio falls back to scale, which makes the factor 1 and returns
        // the DIP size unchanged.
        var ratio = double.IsFinite(devicePixelRatio) && devicePixelRatio > 0 ? devicePixelRatio : scale;
        // For example, 800x600 DIPs at scale 1.25 with ratio 1 gives 1000x750 CSS pixels.
        return (dipWidth * scale / ratio, dipHeight * scale / ratio);
    }

    /// <summary>
    /// Fit the terminal and return the resulting (cols, rows) synchronously via
    /// the script's return value — avoids the WebMessageReceived race on
    /// connect where data arrived before the first resize report was posted.
    /// </summary>
    public async Task<(uint Cols, uint Rows)> FitAndGetSizeAsync()
    {
        // 80x24 is the fallback size whenever the page is not ready or its answer cannot be
        // parsed.
        if (_initTask is null || !_initTask.IsCompleted) return (80u, 24u);
        try
        {
            // Hold the control's size so the fit measures against it, not the page's default.
            var holdScript = await HoldSizeScriptAsync();
            // The hold and the fit run in one script, so the size read back is the size just
            // fitted.
            var result = await WebView.CoreWebView2.ExecuteScriptAsync(
                holdScript + "(function(){ if(fitAddon) fitAddon.fit(); return term.cols + 'x' + term.rows; })()");
            // result is a JSON string literal, e.g. "80x24" — strip surrounding quotes
            var size = (result ?? "").Trim('"').Split('x');
            // A zero column or row count is refused, because a 0x0 size would be passed on as a
            // real size.
            if (size.Length == 2 && uint.TryParse(size[0], out var cols) && uint.TryParse(size[1], out var rows)
                && cols > 0 && rows > 0)
                return (cols, rows);
        }
        catch { }
        // Any exception also ends here, with 80x24.
        return (80u, 24u);
    }

    /// <summary>
    /// Reads the terminal's ACTUAL current contents back out of xterm.js as plain
    /// text — every row of the visible viewport, not the full scrollback — as it was
    /// drawn, after ANSI state was applied.
    /// </summary>
    public async Task<string> ReadScreenAsync()
    {
        // Before init, and on any failure, the result is an empty string, never null.
        if (_initTask is null || !_initTask.IsCompleted) return "";
        try
        {
            // Reads from viewportY, so when the user has scrolled back it returns what is on
            // screen rather than the live bottom rows. translateToString(true) trims trailing
            // blanks on each row.
            var raw = await WebView.CoreWebView2.ExecuteScriptAsync(
                "(function(){var b=term.buffer.active,o=[],s=b.viewportY;" +
                "for(var y=s;y<s+term.rows;y++){var l=b.getLine(y);if(l)o.push(l.translateToString(true));}" +
                "return o.join('\\n');})()");
            // The script returns a JSON string, so deserialising removes the quotes and escapes.
            return JsonSerializer.Deserialize<string>(raw) ?? "";
        }
        catch { return ""; }
    }

    // ── WebView2 message handling ───────────────────────────────────

    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only the terminal's own page is listened to.
        if (e.Source != PageSource) return;
        // Any malformed or unexpected message is swallowed.
        try
        {
            // Throws when the message was not posted as a string, and the outer catch ignores that
            // message.
            var json = e.TryGetWebMessageAsString();
            // A message without a "t" property throws in GetProperty, and the catch drops the
            // message.
            var doc = JsonSerializer.Deserialize<JsonElement>(json)!;

            // Types are "i" (input), "r" (resize), "c" (copy) and "paste". Anything else is
            // ignored.
            var type = doc.GetProperty("t").GetString();
            switch (type)
            {
                // A missing "r" or any non-true value counts as typed input.
                case "i": // input — flagged when it is the terminal's own reply, so a mirror
                          // carrier can keep it to the session that asked
                    var reply = doc.TryGetProperty("r", out var replyProp) && replyProp.ValueKind == JsonValueKind.True;
                    // A hint is erased before whatever the key shows is written.
                    if (_ghostShown && !reply)
                    {
                        _ghostShown = false;
                        _ = WriteDataAsync("\u001b[K");
                    }
                    // Set only for the synchronous Invoke below, so subscribers can read
                    // DispatchingReply while it runs.
                    DispatchingReply = reply;
                    // The finally clears the flag even when a subscriber throws, so one failing
                    // reply cannot mark later keystrokes as replies.
                    try
                    {
                        // A missing "d" throws inside the try; the flag is still reset and the
                        // message is dropped.
                        InputReceived?.Invoke(doc.GetProperty("d").GetString()!);
                    }
                    finally
                    {
                        // Reset here so the flag never outlives the dispatch.
                        DispatchingReply = false;
                    }
                    break;
                // In this message, "r" is the row count, not the reply flag used by "i".
                case "r": // resize
                    if (ResizeReceived != null)
                    {
                        // GetUInt32 throws on a negative or fractional size, and the whole message
                        // is dropped.
                        ResizeReceived(
                            doc.GetProperty("c").GetUInt32(),
                            doc.GetProperty("r").GetUInt32());
                    }
                    break;
                // An empty selection is never copied, so the clipboard keeps what it held.
                case "c": // copy
                    var text = doc.GetProperty("d").GetString();
                    // The meaning of the second argument is defined by ClipboardHelper.
                    if (!string.IsNullOrEmpty(text))
                        ClipboardHelper.SetText(text, false);
                    break;
                // The page only asks for a paste; the text is always read here so it passes the
                // confirmation.
                case "paste":
                    PasteFromClipboard();
                    break;
            }
        }
        catch { }
    }

    // ── private ─────────────────────────────────────────────────────

    /// <summary>
    /// Asks before a paste that holds several lines (commands may run the moment they arrive)
    /// or control characters (a shell or program may act on them as key presses). The preview
    /// shows at most 1200 characters, with control characters made visible.
    /// </summary>
    internal static bool ConfirmPaste(string pasted, PasteSafety.Ask ask, Window? owner = null)
    {
        // For example, 5000 characters are previewed as the first 1200 plus a new line and an
        // ellipsis. The cut is made before control characters are made visible.
        var soFar = pasted.Length > 1200 ? pasted.Substring(0, 1200) + "\n…" : pasted;
        var shown = PasteSafety.Visible(soFar);
        // The multi-line warning takes priority. Any other Ask value gets the control-character
        // wording.
        var multiline = ask == PasteSafety.Ask.MultipleLines;
        var message = (multiline
            ? LocalizationService.T("The clipboard contains multiple lines, so commands may run immediately after pasting.")
            : LocalizationService.T("The clipboard contains control characters, which a shell or program may act on as key presses. They are shown below as symbols such as ␛."))
            + "\n\n" + shown;
        // The multi-line prompt defaults to No. Only an explicit Yes returns true; closing the
        // dialog also refuses the paste.
        return AppDialog.Show(owner,
            message,
            multiline ? LocalizationService.T("Paste multiple lines?") : LocalizationService.T("Paste control characters?"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            multiline ? MessageBoxResult.No : MessageBoxResult.None) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Every paste path funnels through here: keys, the menu, right-click and the page's paste
    /// event.
    /// </summary>
    private void PasteFromClipboard()
    {
        // Assigned only inside the try, because a failed clipboard read returns instead.
        string text;
        try
        {
            // Another process holding the clipboard open makes these calls throw, and then the
            // paste is quietly dropped.
            if (!WinClipboard.ContainsText()) return;
            text = WinClipboard.GetText();
        }
        catch { return; }

        PasteText(text);
    }

    /// <summary>
    /// Pastes <paramref name="text"/> the way the clipboard paste does: asked about first when it
    /// holds several lines or control characters (the question owned by <paramref name="owner"/>),
    /// then handed to the page's paste, so it reaches the session as typed input.
    /// </summary>
    public void PasteText(string text, Window? owner = null)
    {
        // Empty text is dropped before PasteSafety sees it.
        if (string.IsNullOrEmpty(text)) return;

        // The confirmation previews the prepared text, not the raw clipboard, so the user approves
        // exactly what is pasted.
        var (prepared, ask) = PasteSafety.Prepare(text);
        if (ask != PasteSafety.Ask.None && !ConfirmPaste(prepared, ask, owner)) return;
        text = prepared;
        // Preparation may leave nothing, and then nothing is sent.
        if (text.Length == 0) return;

        // Clipboard text rides out as a JSON string literal into the page's term.paste() —
        // the same technique keystrokes are written with (WriteDataAsync) — rather than
        // as raw script source, so even text that looks like executable JavaScript
        // (a snippet that itself happens to contain "document.cookie" or "fetch(...)") is
        // always treated as data, never code.
        try
        {
            // term.paste goes through xterm's own paste handling, which includes bracketed paste
            // when the remote side asked for it.
            var safe = JsonSerializer.Serialize(text);
            // The call is not awaited, so a failing script is not reported.
            _ = WebView.CoreWebView2.ExecuteScriptAsync("term.paste(" + safe + ")");
        }
        catch { }
    }

    /// <summary>
    /// Replaces each {{L:...}} marker with the translation of the string it names,
    /// HTML-encoded, for every string the page uses.
    /// </summary>
    internal static string LocalizeTerminalHtml(string html, Func<string, string> translate)
    {
        // Only keys in TerminalChromeStrings are replaced. A {{L:...}} marker for any other key
        // stays literally in the page.
        foreach (var key in TerminalChromeStrings)
            html = html.Replace("{{L:" + key + "}}", System.Net.WebUtility.HtmlEncode(translate(key)));
        return html;
    }

    /// <summary>
    /// The live-relabelling script behind <see cref="ApplyChromeLanguageAsync"/>, as one
    /// string of JavaScript. Every fresh document is translated by
    /// <see cref="LocalizeTerminalHtml"/>; a language chosen DURING a session has no document
    /// to rebuild — rebuilding it would NavigateToString the page and lose the live screen and
    /// scrollback for nothing more than a label.
    ///
    /// Every value is a JSON-escaped string literal, so a translation holding a quote, a
    /// backslash or a newline cannot break out of the literal.
    /// </summary>
    internal static string ChromeLanguageScript(Func<string, string> translate)
    {
        // Ordinal comparison, so keys match the page's lookup exactly. The list holds no
        // duplicates, and a repeated key would only overwrite itself.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in TerminalChromeStrings) map[key] = translate(key);
        // The page ignores an empty translation and keeps the old label.
        return "window.braromexSetChrome(" + JsonSerializer.Serialize(map) + ")";
    }

    /// <summary>
    /// Runs posted from a LanguageChanged event, which can arrive after Dispose or before the page
    /// exists. Both cases return without doing anything.
    /// </summary>
    private async Task ApplyChromeLanguageAsync()
    {
        if (_disposed) return;
        try
        {
            // Before init, CoreWebView2 is null and the update is skipped. The page then gets the
            // language when it is built.
            var core = WebView?.CoreWebView2;
            if (core == null) return;
            // If this runs before the page script is loaded, the call fails and the catch swallows
            // it.
            await core.ExecuteScriptAsync(ChromeLanguageScript(key => LocalizationService.T(key)));
        }
        catch { }
    }

    /// <summary>The terminal page: xterm.js with its fit and search addons, the find bar, the
    /// context menu, keyword highlighting and the guards on costly escape sequences.</summary>
    internal const string TerminalHtml = """
<!DOCTYPE html>
<html>
<head>
<meta charset="UTF-8">
<link rel="stylesheet" href="http://terminal-assets/xterm.css"/>
<style>
*{margin:0;padding:0;box-sizing:border-box}
:root{--chrome-bg:#21222c;--chrome-input:#0d1117;--chrome-border:#44475a;
  --chrome-text:#f8f8f2;--chrome-muted:#9aa2b1;--chrome-hover:#44475a}
:root[data-app-theme='light']{--chrome-bg:#ffffff;--chrome-input:#f5f7fb;
  --chrome-border:#c7d2e3;--chrome-text:#172033;--chrome-muted:#5f6d84;
  --chrome-hover:#eef2f7}
html,body{width:100%;height:100%;background:#000000;overflow:hidden}
body{padding:8px}
#t{width:100%;height:100%}
/* Elegant, thin scrollbar for the terminal scrollback (neutral grey — readable on dark & light schemes, no arrows) */
.xterm .xterm-viewport{scrollbar-width:thin;scrollbar-color:rgba(140,140,140,.5) transparent}
.xterm .xterm-viewport::-webkit-scrollbar{width:11px;height:11px;background:transparent}
.xterm .xterm-viewport::-webkit-scrollbar-track{background:transparent}
.xterm .xterm-viewport::-webkit-scrollbar-thumb{background:rgba(140,140,140,.45);
  border-radius:4px;border:3px solid transparent;background-clip:padding-box}
.xterm .xterm-viewport::-webkit-scrollbar-thumb:hover{background:rgba(140,140,140,.7);
  background-clip:padding-box}
.xterm .xterm-viewport::-webkit-scrollbar-corner{background:transparent}
/* Hide scrollbars on any other element (only the terminal viewport should show one) */
body::-webkit-scrollbar,#ctxmenu::-webkit-scrollbar{display:none}
#ctxmenu{position:fixed;display:none;z-index:1000;min-width:140px;
  background:var(--chrome-bg);border:1px solid var(--chrome-border);border-radius:4px;
  box-shadow:0 4px 16px rgba(0,0,0,.4);padding:4px;
  font-family:'Cascadia Mono','Consolas',monospace;font-size:13px}
#ctxmenu .item{padding:6px 10px;color:var(--chrome-text);border-radius:4px;cursor:default}
#ctxmenu .item:hover{background:var(--chrome-hover)}
/* Find-in-terminal */
#searchToggle{position:fixed;top:8px;right:8px;z-index:1000;height:28px;
  display:flex;align-items:center;gap:5px;padding:0 12px;
  background:#2f6fed;border:1px solid #4380ff;border-radius:4px;color:#fff;
  cursor:pointer;font-size:12px;font-weight:600;line-height:1;
  font-family:'Cascadia Mono','Consolas',monospace;
  box-shadow:0 2px 8px rgba(0,0,0,.4);opacity:.95;transition:opacity .15s,background .15s}
#searchToggle:hover{opacity:1;background:#4380ff}
#searchToggle .mag{font-size:15px;line-height:1}
#searchbar{position:fixed;top:8px;right:8px;display:none;z-index:1001;align-items:center;
  gap:4px;background:var(--chrome-bg);border:1px solid var(--chrome-border);border-radius:4px;padding:4px 6px;
  font-family:'Cascadia Mono','Consolas',monospace;font-size:12px;
  box-shadow:0 4px 16px rgba(0,0,0,.4)}
#searchbar input{background:var(--chrome-input);border:1px solid var(--chrome-border);color:var(--chrome-text);border-radius:4px;
  padding:3px 6px;width:170px;outline:none;font-family:inherit;font-size:12px}
#searchbar button{background:transparent;border:none;color:var(--chrome-text);cursor:pointer;
  font-size:15px;padding:2px 6px;border-radius:4px;line-height:1}
#searchbar button:hover{background:var(--chrome-hover)}
#searchbar .find-btn{background:#2f6fed;color:#fff;font-size:12px;padding:3px 11px;font-weight:600}
#searchbar .find-btn:hover{background:#4380ff}
#searchCount{color:var(--chrome-muted);min-width:42px;text-align:center;font-size:11px}
</style>
</head>
<body>
<div id="t"></div>
<div id="ctxmenu">
  <div class="item" id="ctxCopy">{{L:Copy}}</div>
  <div class="item" id="ctxPaste">{{L:Paste}}</div>
</div>
<button id="searchToggle" title="{{L:Search (Ctrl+Shift+F)}}"><span class="mag">&#8981;</span> {{L:Find}}</button>
<div id="searchbar">
  <input id="searchInput" type="text" placeholder="{{L:Find}}" spellcheck="false" autocomplete="off"/>
  <button id="searchFind" class="find-btn" title="{{L:Find}}">{{L:Find}}</button>
  <span id="searchCount"></span>
  <button id="searchPrev" title="{{L:Previous (Shift+Enter)}}">&#8249;</button>
  <button id="searchNext" title="{{L:Next (Enter)}}">&#8250;</button>
  <button id="searchClose" title="{{L:Close (Esc)}}">&#215;</button>
</div>
<script src="http://terminal-assets/xterm.min.js"></script>
<script src="http://terminal-assets/xterm-addon-fit.min.js"></script>
<script src="http://terminal-assets/xterm-addon-search.min.js"></script>
<script>
// Injected from C# (BuildAppearanceConfig): { fontFamily, fontSize, scrollback, scheme }.
var TCFG = /*TCFG*/{};
// Built-in colour schemes. "classic" reproduces the previous hardcoded 16-colour palette.
var SCHEMES = {
  classic:{ background:'#000000', foreground:'#cccccc', black:'#000000', white:'#cccccc',
    brightBlack:'#555555', brightWhite:'#ffffff', red:'#aa0000', brightRed:'#ff5555',
    green:'#00aa00', brightGreen:'#55ff55', yellow:'#aa5500', brightYellow:'#ffff55',
    blue:'#0000aa', brightBlue:'#5555ff', magenta:'#aa00aa', brightMagenta:'#ff55ff',
    cyan:'#00aaaa', brightCyan:'#55ffff', cursor:'#50fa7b', cursorAccent:'#000000',
    selectionBackground:'#44475a', selectionForeground:'#ffffff' },
  'solarized-dark':{ background:'#002b36', foreground:'#839496', black:'#073642',
    white:'#eee8d5', brightBlack:'#002b36', brightWhite:'#fdf6e3', red:'#dc322f',
    brightRed:'#cb4b16', green:'#859900', brightGreen:'#586e75', yellow:'#b58900',
    brightYellow:'#657b83', blue:'#268bd2', brightBlue:'#839496', magenta:'#d33682',
    brightMagenta:'#6c71c4', cyan:'#2aa198', brightCyan:'#93a1a1', cursor:'#93a1a1',
    cursorAccent:'#002b36', selectionBackground:'#073642', selectionForeground:'#fdf6e3' },
  dracula:{ background:'#282a36', foreground:'#f8f8f2', black:'#21222c', white:'#f8f8f2',
    brightBlack:'#6272a4', brightWhite:'#ffffff', red:'#ff5555', brightRed:'#ff6e6e',
    green:'#50fa7b', brightGreen:'#69ff94', yellow:'#f1fa8c', brightYellow:'#ffffa5',
    blue:'#bd93f9', brightBlue:'#d6acff', magenta:'#ff79c6', brightMagenta:'#ff92df',
    cyan:'#8be9fd', brightCyan:'#a4ffff', cursor:'#f8f8f2', cursorAccent:'#282a36',
    selectionBackground:'#44475a', selectionForeground:'#ffffff' },
  onedark:{ background:'#282c34', foreground:'#abb2bf', black:'#282c34', white:'#abb2bf',
    brightBlack:'#5c6370', brightWhite:'#ffffff', red:'#e06c75', brightRed:'#e06c75',
    green:'#98c379', brightGreen:'#98c379', yellow:'#e5c07b', brightYellow:'#e5c07b',
    blue:'#61afef', brightBlue:'#61afef', magenta:'#c678dd', brightMagenta:'#c678dd',
    cyan:'#56b6c2', brightCyan:'#56b6c2', cursor:'#528bff', cursorAccent:'#282c34',
    selectionBackground:'#3e4451', selectionForeground:'#ffffff' },
  light:{ background:'#ffffff', foreground:'#333333', black:'#000000', white:'#cccccc',
    brightBlack:'#555555', brightWhite:'#ffffff', red:'#c91b00', brightRed:'#ff5555',
    green:'#00a600', brightGreen:'#55ff55', yellow:'#999900', brightYellow:'#cccc00',
    blue:'#0225c7', brightBlue:'#5555ff', magenta:'#c930c7', brightMagenta:'#ff55ff',
    cyan:'#00a6b2', brightCyan:'#55ffff', cursor:'#333333', cursorAccent:'#ffffff',
    selectionBackground:'#b5d5ff', selectionForeground:'#000000' }
};
var scheme = SCHEMES[TCFG.scheme] || SCHEMES.classic;
document.documentElement.dataset.appTheme = TCFG.appDark ? 'dark' : 'light';
document.documentElement.style.background = scheme.background;
document.body.style.background = scheme.background;

var term = new Terminal({
  // Neutralise xterm's built-in OSC 8 hyperlink activator. Its default asks confirm() and
  // then window.open()s a server-supplied URL, so a remote host could paint a link on screen
  // and have a click open it. Today the click is swallowed only because
  // AreDefaultScriptDialogsEnabled is false, so confirm() auto-rejects — a WebView2 setting,
  // not something this terminal should depend on for that.
  linkHandler: { activate: function () { } },
  fontFamily: TCFG.fontFamily || "'Cascadia Mono','Cascadia Code','JetBrains Mono','Consolas',monospace",
  fontSize: TCFG.fontSize || 14,
  fontWeight: '400',
  fontWeightBold: '700',
  letterSpacing: 0,
  lineHeight: 1.0,
  cursorBlink: true,
  cursorStyle: 'block',
  cursorWidth: 1,
  convertEol: false,
  scrollback: TCFG.scrollback || 8000,
  copyOnSelect: false,
  // Enables the decoration API the search addon uses to highlight matches (yellow / active
  // orange). Without this, xterm 5.3 silently skips the highlight decorations.
  allowProposedApi: true,
  // No minimumContrastRatio: even 1.1 makes xterm.js render reverse-video (SGR 7)
  // as gray-on-gray — bash 5.2 highlights bracketed pastes with it, and the pasted
  // command became unreadable at the prompt.
  theme: scheme
});

var fitAddon = new FitAddon.FitAddon();
term.loadAddon(fitAddon);
var searchAddon = new SearchAddon.SearchAddon();
term.loadAddon(searchAddon);
term.open(document.getElementById('t'));
fitAddon.fit();
term.focus();

// ── Find in terminal (Ctrl+Shift+F, or the magnifier button) ─────
var searchBar = document.getElementById('searchbar');
var searchToggle = document.getElementById('searchToggle');
var searchInput = document.getElementById('searchInput');
var searchCount = document.getElementById('searchCount');
var searchOpts = { decorations: {
  matchBackground:'#ffd54f', matchOverviewRuler:'#ffd54f',
  activeMatchBackground:'#ff9800', activeMatchColorOverviewRuler:'#ff9800' } };
if (searchAddon.onDidChangeResults) searchAddon.onDidChangeResults(function(r){
  if (!searchInput.value) { searchCount.textContent = ''; }
  else if (!r || r.resultCount === 0) { searchCount.textContent = '0/0'; }
  else { searchCount.textContent = (r.resultIndex >= 0 ? r.resultIndex + 1 : 0) + '/' + r.resultCount; }
});
function clearSearchHighlights(){ try { if (searchAddon.clearDecorations) searchAddon.clearDecorations(); } catch(e){} }
function openSearch(){
  searchBar.style.display = 'flex'; searchToggle.style.display = 'none';
  searchInput.focus(); searchInput.select();
  if (searchInput.value) searchAddon.findNext(searchInput.value, Object.assign({ incremental:true }, searchOpts));
}
// Re-labels the chrome after a language change, WITHOUT re-navigating — a fresh
// navigation would take the live session's screen and scrollback with it. The keys are the
// same ones the substitution markers carry, so the two paths cannot drift apart.
window.braromexSetChrome = function (t) {
  function text(id, key) { var e = document.getElementById(id); if (e && t[key]) e.textContent = t[key]; }
  function title(id, key) { var e = document.getElementById(id); if (e && t[key]) e.title = t[key]; }
  text('ctxCopy', 'Copy');
  text('ctxPaste', 'Paste');
  title('searchToggle', 'Search (Ctrl+Shift+F)');
  var toggle = document.getElementById('searchToggle');
  if (toggle && t['Find']) {
    // Rebuilt from nodes, never through innerHTML: the value is a translation, and the
    // magnifier has to survive the relabel.
    toggle.textContent = '';
    var mag = document.createElement('span');
    mag.className = 'mag';
    mag.textContent = '⌕';
    toggle.appendChild(mag);
    toggle.appendChild(document.createTextNode(' ' + t['Find']));
  }
  var input = document.getElementById('searchInput');
  if (input && t['Find']) input.placeholder = t['Find'];
  text('searchFind', 'Find');
  title('searchFind', 'Find');
  title('searchPrev', 'Previous (Shift+Enter)');
  title('searchNext', 'Next (Enter)');
  title('searchClose', 'Close (Esc)');
};
function closeSearch(){
  searchBar.style.display = 'none'; searchToggle.style.display = 'flex';
  clearSearchHighlights(); searchCount.textContent = ''; term.focus();
}
function toggleSearch(){ if (searchBar.style.display === 'flex') closeSearch(); else openSearch(); }
searchToggle.addEventListener('click', openSearch);
// Explicit "Find" button — searches for the typed phrase (same as pressing Enter).
document.getElementById('searchFind').addEventListener('mousedown', function(e){
  e.preventDefault();
  if (searchInput.value) searchAddon.findNext(searchInput.value, searchOpts);
  searchInput.focus();
});
document.getElementById('searchClose').addEventListener('click', closeSearch);
document.getElementById('searchNext').addEventListener('mousedown', function(e){
  e.preventDefault(); if (searchInput.value) searchAddon.findNext(searchInput.value, searchOpts); });
document.getElementById('searchPrev').addEventListener('mousedown', function(e){
  e.preventDefault(); if (searchInput.value) searchAddon.findPrevious(searchInput.value, searchOpts); });
searchInput.addEventListener('input', function(){
  if (searchInput.value) searchAddon.findNext(searchInput.value, Object.assign({ incremental:true }, searchOpts));
  else { clearSearchHighlights(); searchCount.textContent = ''; }
});
searchInput.addEventListener('keydown', function(e){
  if (e.key === 'Enter') { e.preventDefault(); if (searchInput.value) {
    if (e.shiftKey) searchAddon.findPrevious(searchInput.value, searchOpts);
    else searchAddon.findNext(searchInput.value, searchOpts); } }
  else if (e.key === 'Escape') { e.preventDefault(); closeSearch(); }
  e.stopPropagation();
});

// ── Keyword highlighting (errors / warnings / IP addresses) ──────
// Colours matches WITHOUT touching the byte stream: the finished rows of the buffer are
// scanned and painted with xterm decorations (the mechanism the search addon uses).
// Rewriting the stream with SGR codes instead would corrupt full-screen apps, break on
// chunk boundaries (a word can arrive in two packets) and fight the colours the remote
// side already sent.
var HL_ON = TCFG.highlight !== false;
var HL_COLORS = (TCFG.scheme === 'light')
  ? { err:'#c62828', warn:'#9a5b00', ok:'#1b7f3b', net:'#0b5cad', url:'#6a3fa0' }
  : { err:'#ff5f56', warn:'#ffb454', ok:'#4fd07a', net:'#6cb6ff', url:'#c792ea' };
window.braromexApplyAppearance = function(cfg) {
  TCFG = cfg || {};
  scheme = SCHEMES[TCFG.scheme] || SCHEMES.classic;
  document.documentElement.dataset.appTheme = TCFG.appDark ? 'dark' : 'light';
  document.documentElement.style.background = scheme.background;
  document.body.style.background = scheme.background;
  term.options.theme = scheme;
  term.options.fontFamily = TCFG.fontFamily || "'Cascadia Mono','Cascadia Code','JetBrains Mono','Consolas',monospace";
  term.options.fontSize = TCFG.fontSize || 14;
  term.options.scrollback = TCFG.scrollback || 8000;
  HL_ON = TCFG.highlight !== false;
  HL_COLORS = (TCFG.scheme === 'light')
    ? { err:'#c62828', warn:'#9a5b00', ok:'#1b7f3b', net:'#0b5cad', url:'#6a3fa0' }
    : { err:'#ff5f56', warn:'#ffb454', ok:'#4fd07a', net:'#6cb6ff', url:'#c792ea' };
  hlReset();
  hlOnWrite();
  fitAddon.fit();
  term.refresh(0, term.rows - 1);
};
var HL_RULES = [
  { k:'err',  re:/\b(?:error|errors|failed|failure|failing|fatal|denied|refused|unreachable|critical|panic|segfault|timeout|timed out|not found|no such file|unable to|invalid|exception|traceback|abort(?:ed)?)\b/gi },
  { k:'warn', re:/\b(?:warn|warning|warnings|caution|deprecated|obsolete|retrying|retry|skipped|unstable|degraded|notice)\b/gi },
  { k:'ok',   re:/\b(?:ok|success|successful|successfully|succeeded|done|passed|complete|completed|active|running|enabled|started|listening|connected|up-to-date)\b/gi },
  // IPv4 (+ optional /mask or :port), IPv6 and MAC addresses
  { k:'net',  re:/\b(?:\d{1,3}\.){3}\d{1,3}(?:\/\d{1,2}|:\d{1,5})?\b|\b(?:[0-9a-f]{1,4}:){2,7}[0-9a-f]{1,4}\b|\b(?:[0-9a-f]{2}:){5}[0-9a-f]{2}\b/gi },
  { k:'url',  re:/\b(?:https?|ftp|sftp|ssh|file):\/\/[^\s'"<>()]+/gi }
];
var HL_MAX = 3000;        // live decorations kept; oldest are dropped past this
var HL_ROWS_PER_PASS = 400;   // rows scanned per write — a flood is skipped, not queued
var hlDecos = [];
var hlMarker = null;      // marks the last scanned row; follows the row as it scrolls

function hlDispose(o) { try { o.dispose(); } catch(e) {} }
function hlReset() {
  for (var i = 0; i < hlDecos.length; i++) hlDispose(hlDecos[i]);
  hlDecos = [];
  if (hlMarker) { hlDispose(hlMarker); hlMarker = null; }
}

// Reads one logical (possibly wrapped) row into text plus per-character cell maps: a
// match index maps back to an exact (row, column) — with wide CJK cells and combining
// marks the character index is NOT the column.
function hlRead(buf, y) {
  var text = '', mapY = [], mapX = [], mapW = [], plain = [], rows = 0;
  for (;;) {
    var line = buf.getLine(y + rows);
    if (!line) break;
    for (var x = 0; x < line.length; x++) {
      var cell = line.getCell(x);
      if (!cell) continue;
      var w = cell.getWidth();
      if (w === 0) continue;               // trailing half of a wide character
      var ch = cell.getChars() || ' ';
      var isPlain = cell.isFgDefault();
      for (var c = 0; c < ch.length; c++) {
        mapY.push(y + rows); mapX.push(x); mapW.push(w); plain.push(isPlain);
      }
      text += ch;
    }
    rows++;
    var next = buf.getLine(y + rows);
    if (!next || !next.isWrapped) break;
  }
  return { text:text, mapY:mapY, mapX:mapX, mapW:mapW, plain:plain,
           painted:[], rows:rows || 1 };
}

function hlDecorate(row, cursorRow, x, width, color) {
  var marker = term.registerMarker(row - cursorRow);
  if (!marker) return;
  var d = term.registerDecoration({ marker:marker, x:x, width:width,
                                    layer:'bottom', foregroundColor:color });
  if (!d) { hlDispose(marker); return; }
  hlDecos.push(d);
  if (hlDecos.length > HL_MAX) hlDispose(hlDecos.shift());
}

function hlPaint(r, start, len, color, cursorRow) {
  var end = start + len;
  // Leave anything the remote side already coloured alone (ls --color, systemctl status):
  // its own colours are more specific than our keyword guess.
  for (var i = start; i < end; i++) if (!r.plain[i] || r.painted[i]) return;
  for (var i = start; i < end; ) {
    var row = r.mapY[i], x0 = r.mapX[i], j = i;
    while (j < end && r.mapY[j] === row) j++;
    hlDecorate(row, cursorRow, x0, r.mapX[j - 1] + r.mapW[j - 1] - x0, color);
    i = j;
  }
  for (var k = start; k < end; k++) r.painted[k] = true;
}

function hlScan(buf, y, cursorRow) {
  var r = hlRead(buf, y);
  if (r.text.length > 1) {
    for (var i = 0; i < HL_RULES.length; i++) {
      var rule = HL_RULES[i], m;
      rule.re.lastIndex = 0;
      while ((m = rule.re.exec(r.text)) !== null) {
        if (!m[0]) { rule.re.lastIndex++; continue; }
        hlPaint(r, m.index, m[0].length, HL_COLORS[rule.k], cursorRow);
      }
    }
  }
  return r.rows;
}

function hlOnWrite() {
  if (!HL_ON) return;
  var buf = term.buffer.active;
  // Full-screen apps (mc, htop, vim) live on the alternate buffer and repaint their own
  // cells — decorations there would smear over the UI.
  if (buf.type !== 'normal') return;
  var cursorRow = buf.baseY + buf.cursorY;
  // Only rows above the cursor are final; the cursor row is still being written (and is
  // the prompt the user types into), so it is left uncoloured until it scrolls up.
  var y = (hlMarker && !hlMarker.isDisposed && hlMarker.line >= 0)
    ? hlMarker.line + 1
    : Math.max(0, cursorRow - term.rows);
  if (y > cursorRow) y = Math.max(0, cursorRow - term.rows);   // buffer was cleared/reset
  if (cursorRow - y > HL_ROWS_PER_PASS) y = cursorRow - HL_ROWS_PER_PASS;  // flood: skip ahead
  // The marker goes on the LAST row scanned, not the first row of the last logical line —
  // a wrapped line would otherwise be rescanned (and painted twice) on the next write.
  var scannedTo = -1;
  while (y < cursorRow) {
    y += hlScan(buf, y, cursorRow);
    scannedTo = Math.min(y - 1, cursorRow - 1);
  }
  if (scannedTo >= 0) {
    if (hlMarker) hlDispose(hlMarker);
    hlMarker = term.registerMarker(scannedTo - cursorRow);
  }
}

// Registered even while off: braromexApplyAppearance can turn highlighting on live, and
// hlOnWrite returns at once while HL_ON is false.
term.onWriteParsed(hlOnWrite);
// A screen clear (clear / reset / tput reset) renumbers the buffer — drop everything.
term.parser.registerCsiHandler({ final:'J' }, function(params) {
  if (params[0] === 2 || params[0] === 3) hlReset();
  return false;   // let xterm handle the erase itself
});

// REP (CSI Ps b) repeats the preceding character Ps times, and xterm.js does not bound Ps:
// one 'a CSI 2147483647 b' held this page 38.9 s. A REP longer than the
// whole screen is dropped. It cannot be shortened instead: the public parser API hands a
// handler a COPY of the parameters, the character to repeat is private, and the parser
// forgets it after every CSI. Up to cols x rows nothing changes. Same rule as Universal
// (app/src/terminalGuards.ts, limitRepeat).
term.parser.registerCsiHandler({ final:'b' }, function(params) {
  var n = typeof params[0] === 'number' ? params[0] : 0;
  return n > term.cols * term.rows;   // true: dropped; false: xterm's own REP runs
});

// Each of REP, IL, DL, SU, SD and DECALN costs up to a whole screen for a few bytes, and the
// handler above bounds only ONE: a 1 MB stream of 'a CSI 1919 b' (each within cols x rows)
// held 5.3.0 2.8 s and 14 s on 200x60, IL / DL churn 4.3 s, DECALN 1.5 s.
// Each is charged its cells against 2 000 000 a second;
// past that, the rest of the second's are dropped. REP n: min(n, cols x rows); IL, DL, SU, SD n:
// min(n, rows) x cols; DECALN: cols x rows. Same rule and numbers as Universal
// (app/src/terminalGuards.ts, limitAmplification).
(function() {
  var BUDGET = 2000000, WINDOW_MS = 1000, windowStart = -Infinity, spent = 0;
  function charge(cells) {
    var t = Date.now();
    if (t - windowStart >= WINDOW_MS) { windowStart = t; spent = 0; }
    spent += cells;
    return spent > BUDGET;   // true: dropped; false: xterm's own handler runs
  }
  function count(params) { return Math.max(1, typeof params[0] === 'number' ? params[0] : 0); }
  term.parser.registerCsiHandler({ final:'b' }, function(p) { return charge(Math.min(count(p), term.cols * term.rows)); });
  // More than a screen of lines is dropped outright, as a REP past the screen is above: xterm runs
  // IL / DL / SU / SD once per count, unclamped — 'CSI 10000000 S' (11 bytes) held a page for
  // seconds, the largest count for half an hour.
  ['L', 'M', 'S', 'T'].forEach(function(f) {
    term.parser.registerCsiHandler({ final:f }, function(p) { return count(p) > term.rows || charge(Math.min(count(p), term.rows) * term.cols); });
  });
  // CHT / CBT (CSI n I, CSI n Z) step one tab stop per count, unclamped too: 'CSI 10000000 Z'
  // held 5.3.0 0.45 s, the largest count a minute and a half. A line has fewer stops than columns.
  ['I', 'Z'].forEach(function(f) {
    term.parser.registerCsiHandler({ final:f }, function(p) { return count(p) > term.cols; });
  });
  term.parser.registerEscHandler({ intermediates:'#', final:'8' }, function() { return charge(term.cols * term.rows); });
})();

// OSC 8 hyperlinks are dropped (taken, nothing done; the text prints as usual). Each line a link
// covers gets a buffer marker and every scroll walks every marker, so a link held open over a
// flood is quadratic: inside one, 4 KB of 'a CSI 1919 b' held 5.3.0 4.2 s, 256 KB of plain lines
// 2.4 s — the budget above cannot see it.
// Nothing is lost: links were never clickable here (the
// linkHandler above does nothing). Universal: terminalGuards.ts dropHyperlinks.
term.parser.registerOscHandler(8, function() { return true; });

// ── Input → SSH ──────────────────────────────────────────────────
// onData carries the person's input AND the emulator's replies (DA, CPR, DECRQM, OSC colour
// queries, focus reports). Only xterm's core tells them apart: CoreService fires onUserInput
// just before onData for the person's data. Not public API, read from _core as the fit addon
// does; broadcast sends a reply to the server that asked only (Universal:
// terminalGuards.ts, userInputTracker). Without the event everything counts as input.
var fromUser = false, userInputKnown = false;
try {
  term._core.coreService.onUserInput(function() { fromUser = true; });
  userInputKnown = true;
} catch (e) { }
// Mouse reports, and the arrow keys xterm makes of a wheel turn on the alternate screen, also
// come through triggerDataEvent(x, true): they look typed, and a scroll or a click in one tmux
// tab went into every other session. They are sent as r too — to this session only
// (Universal: terminalGuards.ts broadcastable / wheelTracker). onBinary is not
// wired: it carries only X10 DEFAULT-encoding reports past column 95, which programs avoid by
// asking for SGR (1006), and this bridge is text.
var MOUSE_REPORT = /^(?:\x1b\[M[\s\S]{3}|\x1b\[<\d+;\d+;\d+[Mm]|\x1b\[\d+;\d+;\d+M)+$/;
var wheel = false, wheelTimer = null;
term.element.addEventListener('wheel', function() {
  wheel = true;
  if (wheelTimer) clearTimeout(wheelTimer);
  wheelTimer = setTimeout(function() { wheel = false; }, 0);
}, { capture: true, passive: true });
term.onData(function(d) {
  var reply = (userInputKnown && !fromUser) || wheel || MOUSE_REPORT.test(d);
  fromUser = false;
  window.chrome.webview.postMessage(JSON.stringify({t:'i', d:d, r:reply}));
});

// ── Resize ───────────────────────────────────────────────────────
term.onResize(function(s) {
  window.chrome.webview.postMessage(JSON.stringify({t:'r', c:s.cols, r:s.rows}));
});

// ── Keyboard shortcuts (like Windows Terminal) ───────────────────
term.attachCustomKeyEventHandler(function(e) {
  if (e.type !== 'keydown') return true;

  // Ctrl+Shift+F — toggle the find bar
  if (e.ctrlKey && e.shiftKey && e.code === 'KeyF') {
    toggleSearch();
    return false;
  }

  // Ctrl+Shift+C — copy the selection
  if (e.ctrlKey && e.shiftKey && e.code === 'KeyC') {
    var sel = term.getSelection();
    if (sel) window.chrome.webview.postMessage(JSON.stringify({t:'c', d:sel}));
    return false;
  }

  // Ctrl+Shift+V / Ctrl+V — paste from the clipboard. Plain Ctrl+V is also routed
  // through C# (instead of the browser-native paste straight into xterm) so every
  // paste path gets the multi-line confirmation check.
  if (e.ctrlKey && !e.altKey && e.code === 'KeyV') {
    e.preventDefault();   // stop the browser-native paste so it doesn't fire twice
    window.chrome.webview.postMessage(JSON.stringify({t:'paste'}));
    return false;
  }

  // Ctrl+Insert — copy (alternative shortcut)
  if (e.ctrlKey && e.code === 'Insert') {
    var sel2 = term.getSelection();
    if (sel2) window.chrome.webview.postMessage(JSON.stringify({t:'c', d:sel2}));
    return false;
  }

  // Shift+Insert — paste (alternative shortcut)
  if (e.shiftKey && e.code === 'Insert') {
    e.preventDefault();   // stop the browser-native paste so it doesn't fire twice
    window.chrome.webview.postMessage(JSON.stringify({t:'paste'}));
    return false;
  }

  return true;
});

// Block the browser-native paste path into xterm's textarea: every paste must go
// through C# ({t:'paste'}) so multi-line clipboard text gets the confirmation dialog.
document.addEventListener('paste', function(e) {
  e.preventDefault();
  e.stopPropagation();
  window.chrome.webview.postMessage(JSON.stringify({t:'paste'}));
}, true);

// ── Right click — behaviour configured from C# (see setRightClickMode) ─
// 'copy' (default): smart — if text is selected, right-click copies it
//                   (and clears the selection); if nothing is selected, it pastes.
// 'paste':           right-click always pastes immediately.
// 'menu':            shows a small Copy/Paste context menu.
var rightClickMode = 'copy';
window.setRightClickMode = function(m) { rightClickMode = m; };

var ctxmenu = document.getElementById('ctxmenu');
function hideCtxMenu() { ctxmenu.style.display = 'none'; }
document.getElementById('ctxCopy').addEventListener('mousedown', function(e) {
  e.preventDefault();
  var sel = term.getSelection();
  if (sel) window.chrome.webview.postMessage(JSON.stringify({t:'c', d:sel}));
  hideCtxMenu();
});
document.getElementById('ctxPaste').addEventListener('mousedown', function(e) {
  e.preventDefault();
  window.chrome.webview.postMessage(JSON.stringify({t:'paste'}));
  hideCtxMenu();
});

document.addEventListener('contextmenu', function(e) {
  e.preventDefault();
  if (rightClickMode === 'menu') {
    ctxmenu.style.left = e.clientX + 'px';
    ctxmenu.style.top = e.clientY + 'px';
    ctxmenu.style.display = 'block';
  } else if (rightClickMode === 'paste') {
    window.chrome.webview.postMessage(JSON.stringify({t:'paste'}));
  } else if (rightClickMode === 'copy') {
    var sel = term.getSelection();
    if (sel) {
      window.chrome.webview.postMessage(JSON.stringify({t:'c', d:sel}));
      term.clearSelection();
    } else {
      window.chrome.webview.postMessage(JSON.stringify({t:'paste'}));
    }
  }
});
document.addEventListener('mousedown', function(e) {
  if (e.button !== 2 && ctxmenu.style.display === 'block') hideCtxMenu();
});

// ── Auto-copy on selection — only in the 'paste' mode, whose label promises it
// ("Copy selection, paste on right-click"). In 'copy' and 'menu' the right button is the
// copy, so a selection made to read a line must not overwrite the clipboard. The mode
// arrives from C# after the page is up, hence the check per selection, not at load.
// Same rule as the Universal terminal (CopyOnSelectParityTests).
term.onSelectionChange(function() {
  if (rightClickMode !== 'paste') return;
  var sel = term.getSelection();
  if (sel) window.chrome.webview.postMessage(JSON.stringify({t:'c', d:sel}));
});

// Debounce fits so a resize (window or SFTP panel toggle / splitter drag) produces ONE
// fit + one PTY resize instead of a burst — that burst made TUI apps (htop/nano) jump.
var fitTimer = null;
// The size of the control in WPF, held until the view has it (TerminalControl.HoldSizeScriptAsync):
// a page whose view has no bounds yet (a tab behind, or one fitted before its first resize)
// is a default size, not the terminal's.
var sizeHeld = false;
function holdSize(w, h) {
  if (Math.abs(innerWidth - w) <= 1 && Math.abs(innerHeight - h) <= 1) { releaseSize(); return; }
  var de = document.documentElement.style, b = document.body.style;
  de.width = b.width = w + 'px';
  de.height = b.height = h + 'px';
  sizeHeld = true;
}
function releaseSize() {
  if (!sizeHeld) return;
  sizeHeld = false;
  var de = document.documentElement.style, b = document.body.style;
  de.width = b.width = de.height = b.height = '';
}
function scheduleFit() {
  // A resize event: the view has its bounds now, and the page is their size.
  releaseSize();
  if (fitTimer) clearTimeout(fitTimer);
  fitTimer = setTimeout(function() { fitTimer = null; if (fitAddon) fitAddon.fit(); }, 60);
}
window.addEventListener('resize', scheduleFit);
</script>
</body>
</html>
""";
}
