using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace TerminalManager.Services
{
    /// <summary>
    /// The rules a web tab follows, kept apart from the browser so a plain
    /// computer can check them, in one place where every opener takes its
    /// answer from one function
    /// </summary>
    public static class WebTabRules
    {
        public const int PopupsPerPage = 5;
        public const int PopupsTotal = 10;
        public const int PageTabsMax = 20;
        public const int QuestionsPerPage = 3;

        /// <summary>
        /// What an embedded browser makes of “window.open”. Once the page
        /// names a size or a position the requester means to have a window;
        /// an empty, “about:” or “blob:” address opens in a window as well,
        /// anything else in a new tab
        /// </summary>
        public static PopupKind DecidePopup(string uri, bool hasSize, bool hasPosition)
        {
            // A size or position asked for by the page wins over the address.
            if (hasSize || hasPosition) return PopupKind.Window;
            var start = (uri ?? string.Empty).Trim();
            // Blank text, "about:" and "blob:" addresses have no host to name a tab by, so they
            // open as a window.
            if (start.Length == 0
                || start.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
                || start.StartsWith("blob:", StringComparison.OrdinalIgnoreCase))
                return PopupKind.Window;
            return PopupKind.Tab;
        }

        /// <summary>
        /// The host the way the browser spells it: punycode for a DNS name,
        /// the plain host for anything else
        /// </summary>
        public static string BrowserHost(Uri u)
        {
            if (u.HostNameType != UriHostNameType.Dns) return u.Host;
            try
            {
                return u.IdnHost;
            }
            catch (UriFormatException)
            {
                return u.Host; // not a host the standard spelt, so not one to change
            }
        }

        /// <summary>
        /// A link with its host put into the browser’s own spelling; one that
        /// cannot be spelt so opens a blank page
        /// </summary>
        public static string ForBrowser(string url)
        {
            try
            {
                return ForBrowserStrict(url);
            }
            catch (UriFormatException)
            {
                // ForBrowserStrict lets a UriFormatException from IdnHost or UriBuilder through;
                // here such a link is replaced by a blank page.
                return "about:blank";
            }
        }

        public static string ForBrowserStrict(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return url;
            // The link is returned untouched unless its host really changes spelling, so the
            // caller's exact text is kept wherever it can be.
            if (u.HostNameType != UriHostNameType.Dns || u.IdnHost == u.Host)
                return url;
            // UriBuilder rebuilds the whole address, so escaping of the rest may change; only
            // reached when the host differs.
            return new UriBuilder(u) { Host = u.IdnHost }.Uri.AbsoluteUri;
        }

        /// <summary>
        /// What is shown across the screen while a page holds it full screen:
        /// the host in the browser’s spelling and a port that is not the
        /// default. An address that does not read is shown as it is
        /// </summary>
        public static string PageFullScreenHost(string url)
        {
            if (string.IsNullOrEmpty(url)) return "";
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || string.IsNullOrEmpty(u.Host))
                return url;
            return u.IsDefaultPort ? BrowserHost(u) : BrowserHost(u) + ":" + u.Port;
        }

        static readonly Regex SchemeLike = new(@"^[a-z][a-z0-9+.\-]*:", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// A colon followed by up to five digits and then the end or a path, query or fragment is
        /// read as a host and port, as in "localhost:8080/x", not as a scheme. A colon followed by
        /// "//", as in "https://", is a scheme.
        /// </summary>
        static readonly Regex PortAfterColon = new(@"^[^:]*:(?!//)\d{0,5}([/?#]|$)", RegexOptions.CultureInvariant);
        /// <summary>
        /// Text like "user:pass@host" is a login before a host, not a scheme.
        /// </summary>
        static readonly Regex UserInfoHost = new(@"^[^:/?#]+:[^/?#]*@", RegexOptions.CultureInvariant);
        static readonly string[] NeverAHost = { "about", "blob", "data", "file", "javascript", "mailto", "tel", "vbscript" };

        /// <summary>
        /// Whether text typed into the address box starts with a scheme rather
        /// than a host: one of the schemes that never name a host, or a
        /// scheme followed by neither a port nor a login
        /// </summary>
        public static bool IsSchemeNotHost(string text)
        {
            if (!SchemeLike.IsMatch(text)) return false;
            // SchemeLike has matched, so the text holds a colon and the slice before it is the
            // scheme.
            if (NeverAHost.Contains(text[..text.IndexOf(':')], StringComparer.OrdinalIgnoreCase))
                return true;
            // For "mailto:x" this is true; for "example:8080" or "u:p@h" it is false, because the
            // port or login marks a host.
            return !PortAfterColon.IsMatch(text) && !UserInfoHost.IsMatch(text);
        }

        /// <summary>
        /// A web address, by scheme
        /// </summary>
        public static bool IsWebAddress(string url) =>
            (url ?? "").StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || (url ?? "").StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Whether an address names a page on this computer
        /// </summary>
        public static bool IsFileAddress(string url) =>
            (url ?? "").TrimStart().StartsWith("file:", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// What the padlock says about a page and its certificate
        /// </summary>
        public enum Security { Secure, NotSecure, CertificateException, None }

        /// <summary>
        /// Which padlock to show. CertificateException for a page the user let
        /// through despite its certificate
        /// </summary>
        public static Security SecurityOf(string url, bool certificateException)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return Security.None;
            if (u.Scheme == Uri.UriSchemeHttps)
                return certificateException ? Security.CertificateException : Security.Secure;
            if (u.Scheme == Uri.UriSchemeHttp) return Security.NotSecure;
            return Security.None;
        }

        /// <summary>
        /// What the engine said of a page’s certificate when it settled;
        /// Unobserved while it has said nothing yet
        /// </summary>
        public enum EngineCertState { Clean, ErrorPage, Passed, Unobserved }

        /// <summary>
        /// What the engine said about this page’s certificate: no error, an
        /// error it shows its own error page for, or an error it let through
        /// </summary>
        public static EngineCertState EngineCertStateOf(string parametersJson)
        {
            // No parameters count as no certificate error.
            if (string.IsNullOrEmpty(parametersJson)) return EngineCertState.Clean;
            try
            {
                using var doc = JsonDocument.Parse(parametersJson);
                // Any missing or wrongly typed member on the way to the error string means no
                // error was reported.
                if (doc.RootElement.ValueKind != JsonValueKind.Object
                    || !doc.RootElement.TryGetProperty("visibleSecurityState", out var v)
                    || v.ValueKind != JsonValueKind.Object
                    || !v.TryGetProperty("certificateSecurityState", out var cs)
                    || cs.ValueKind != JsonValueKind.Object
                    || !cs.TryGetProperty("certificateNetworkError", out var err)
                    || err.ValueKind != JsonValueKind.String
                    || string.IsNullOrEmpty(err.GetString()))
                    return EngineCertState.Clean;
                // An error with the "is-error-page" issue is shown by the engine's own error page;
                // an error without it means the page was let through.
                return v.TryGetProperty("securityStateIssueIds", out var issues)
                    && issues.ValueKind == JsonValueKind.Array
                    && issues.EnumerateArray().Any(i => i.ValueKind == JsonValueKind.String
                        && i.GetString() == "is-error-page")
                    ? EngineCertState.ErrorPage : EngineCertState.Passed;
            }
            catch (JsonException)
            {
                return EngineCertState.Clean;
            }
        }

        /// <summary>
        /// The view’s padlock, checked against what the engine said for the
        /// certificate of this page: an error page is not secure, and a page
        /// the engine let through shows the certificate exception
        /// </summary>
        public static Security SecurityOf(string url, bool certificateException,
            EngineCertState engine)
        {
            var said = SecurityOf(url, certificateException);
            // The engine's reading can only lower a secure padlock; http, unreadable and other
            // schemes keep their own answer.
            if (said is not (Security.Secure or Security.CertificateException)) return said;
            // An engine-passed certificate shows the exception even when this side has no record
            // of one.
            return engine switch
            {
                EngineCertState.ErrorPage => Security.NotSecure,
                EngineCertState.Passed => Security.CertificateException,
                _ => said,
            };
        }

        /// <summary>
        /// What a popup tab and its button say: a name to find the tab by,
        /// named for where the page came from
        /// </summary>
        public static string PopupTitle(string url, string documentTitle, string popupWord)
        {
            // Only web addresses give a host to name a popup by; anything else uses the given
            // popup word.
            var host = Uri.TryCreate(url, UriKind.Absolute, out var u)
                && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
                ? u.Host : popupWord;
            return string.IsNullOrWhiteSpace(documentTitle)
                ? host : host + " — " + documentTitle.Trim();
        }

        /// <summary>
        /// What an address bar shows for a page
        /// </summary>
        /// <param name="Text">What the box shows, and what Enter takes</param>
        /// <param name="Altered">Whether a login was cut out of the address</param>
        public readonly record struct ShownAddress(string Text, bool Altered);

        /// <summary>
        /// An address with the login between the scheme and the host cut out,
        /// or null where it has none
        /// </summary>
        static string? CutLogin(string text)
        {
            var s = text.TrimStart();
            var scheme = s.IndexOf("://", StringComparison.Ordinal);
            // An index of 0 means the text starts with "://", which has no scheme, so it is
            // treated like having none.
            if (scheme < 1) return null; // not a composite scheme, so no login at all
            // cut at the last “@” before the path, query or fragment begins
            var e = s.IndexOfAny(new[] { '/', '?', '#', '\\' }, scheme + 3);
            if (e < 0) e = s.Length;
            var i = s.AsSpan(scheme + 3, e - scheme - 3).LastIndexOf('@');
            return i < 0 ? null : s[..(scheme + 3)] + s[(scheme + 3 + i + 1)..];
        }

        static readonly string[] AddressWithLogin = { "http", "https", "ftp", "ws", "wss" };

        /// <summary>
        /// The address bar’s text for an address that may hold a login: the
        /// address without it, marked as altered, where the same host is left;
        /// otherwise the address as it was given
        /// </summary>
        public static ShownAddress ShownAddressOf(string url)
        {
            var raw = url ?? "";
            try
            {
                // Only composite schemes that can carry a login and a host are considered;
                // anything else, or an address without a login, is passed through as given.
                if (!Uri.TryCreate(raw, UriKind.Absolute, out var full) || full.UserInfo.Length == 0
                    || full.Host.Length == 0
                    || !AddressWithLogin.Contains(full.Scheme, StringComparer.OrdinalIgnoreCase))
                    return new ShownAddress(raw, false);
                var bare = full.GetComponents(
                    UriComponents.Scheme | UriComponents.Host | UriComponents.Port
                    | UriComponents.Path | UriComponents.Query | UriComponents.Fragment,
                    UriFormat.UriEscaped);
                var shown = bare;
                var cut = CutLogin(raw);
                // The hand-cut text is shown only when it reads back to the same address as the
                // one Uri rebuilt, so the typed spelling is kept where it means the same;
                // otherwise the rebuilt form is used.
                if (cut != null
                    && Uri.TryCreate(cut, UriKind.Absolute, out var rest)
                    && rest.UserInfo.Length == 0
                    && rest.GetComponents(UriComponents.AbsoluteUri, UriFormat.UriEscaped) == bare)
                    shown = cut;
                // The shown text must still carry no login and lead to the same host in the
                // browser's spelling; if either fails, the raw address is shown unaltered rather
                // than one that would go somewhere else.
                return Uri.TryCreate(shown, UriKind.Absolute, out var clean)
                    && clean.UserInfo.Length == 0
                    && string.Equals(BrowserHost(clean), BrowserHost(full), StringComparison.OrdinalIgnoreCase)
                    ? new ShownAddress(shown, true)
                    : new ShownAddress(raw, false);
            }
            catch (Exception ex) when (ex is UriFormatException or ArgumentException or InvalidOperationException)
            {
                return new ShownAddress(raw, false);
            }
        }

        /// <summary>
        /// The altered reading the box still shows when it takes the focus:
        /// the one carried over while the text is unchanged, else the page’s
        /// own where the text matches it, else none
        /// </summary>
        public static ShownAddress? ShownAtFocusStep(
            ShownAddress? previous, string value, ShownAddress page) =>
            previous is { Altered: true } carried && value == carried.Text ? carried
            : page.Altered && value == page.Text ? new ShownAddress(value, true) : null;

        /// <summary>
        /// What Enter in the address bar does: an unchanged altered address
        /// reloads the page rather than going to the address without its login
        /// </summary>
        public static EnterKind EnterAction(string value, ShownAddress? atFocus,
            ShownAddress page) =>
            atFocus is { Altered: true } carried && value == carried.Text
                || page.Altered && value == page.Text
                ? EnterKind.Reload : EnterKind.Go;

        /// <summary>What Enter does in the box</summary>
        public enum EnterKind { Reload, Go }

        /// <summary>
        /// What a key stroke in a web tab asks for
        /// </summary>
        public enum KeyAction
        {
            None, Address, Find, Reload, HardReload, Stop, Back, Forward,
            ZoomIn, ZoomOut, ZoomReset, Print, DevTools
        }

        /// <summary>
        /// Where the keyboard focus is when a key is struck
        /// </summary>
        public enum KeyFocus { Page, TextBox, Toolbar }

        /// <summary>
        /// How a page’s popup is opened
        /// </summary>
        public enum PopupKind { Tab, Window }

        /// <summary>
        /// What a page does with full screen
        /// </summary>
        public enum WebFsEvent { Enter, Leave, Close }

        /// <summary>
        /// The browser shortcut a key and its modifiers stand for
        /// </summary>
        public static KeyAction KeyActionOf(Key key, ModifierKeys mods)
        {
            var ctrl = mods.HasFlag(ModifierKeys.Control);
            var shift = mods.HasFlag(ModifierKeys.Shift);
            var alt = mods.HasFlag(ModifierKeys.Alt);
            if (ctrl && !alt)
                return key switch
                {
                    Key.L => KeyAction.Address,
                    Key.F => shift ? KeyAction.None : KeyAction.Find,
                    Key.R => shift ? KeyAction.HardReload : KeyAction.Reload,
                    Key.F5 => KeyAction.HardReload,
                    Key.Add or Key.OemPlus => KeyAction.ZoomIn,
                    Key.Subtract or Key.OemMinus => KeyAction.ZoomOut,
                    Key.D0 or Key.NumPad0 => KeyAction.ZoomReset,
                    Key.P => KeyAction.Print,
                    _ => KeyAction.None,
                };
            // Alt is only used with the arrows, and only on its own, so AltGr (Ctrl+Alt) never
            // maps to a shortcut.
            if (alt && !ctrl && !shift)
                return key switch
                {
                    Key.Left => KeyAction.Back,
                    Key.Right => KeyAction.Forward,
                    _ => KeyAction.None,
                };
            // Any other mix with Ctrl or Alt is not a shortcut, leaving plain F5, F12 and Escape.
            if (ctrl || alt) return KeyAction.None;
            return key switch
            {
                Key.F5 => shift ? KeyAction.HardReload : KeyAction.Reload,
                Key.F12 => KeyAction.DevTools,
                Key.Escape => KeyAction.Stop,
                _ => KeyAction.None,
            };
        }

        /// <summary>
        /// Whether the tab itself acts on a shortcut: never while the page
        /// has the focus, and in a text box not for the keys a text box uses
        /// </summary>
        public static bool TabHandles(KeyAction action, KeyFocus focus) =>
            action != KeyAction.None && focus switch
            {
                KeyFocus.Page => false,
                KeyFocus.TextBox => action is not (KeyAction.Stop or KeyAction.Back or KeyAction.Forward),
                _ => true,
            };

        /// <summary>
        /// A window moved and shrunk as far as needed to lie inside the work area
        /// </summary>
        public static Rect KeepInside(Rect window, Rect work)
        {
            var width = Math.Min(window.Width, work.Width);
            var height = Math.Min(window.Height, work.Height);
            // Width and height are shrunk first, so the clamp always has Left no greater than
            // Right minus width and never throws.
            var x = Math.Clamp(window.X, work.Left, work.Right - width);
            var y = Math.Clamp(window.Y, work.Top, work.Bottom - height);
            return new Rect(x, y, width, height);
        }

        public static readonly double[] ZoomSteps =
            { 0.25, 0.33, 0.5, 0.67, 0.75, 0.8, 0.9, 1.0, 1.1, 1.25, 1.5, 1.75, 2.0, 2.5, 3.0, 4.0, 5.0 };

        /// <summary>
        /// The next zoom step up or down from the present one; direction 0
        /// goes back to 100 %
        /// </summary>
        public static double NextZoom(double current, int direction)
        {
            if (direction == 0) return 1.0;
            if (direction > 0)
            {
                foreach (var step in ZoomSteps)
                    if (step > current + 0.001) return step;
                return ZoomSteps[^1];
            }
            for (var i = ZoomSteps.Length - 1; i >= 0; i--)
                if (ZoomSteps[i] < current - 0.001) return ZoomSteps[i];
            return ZoomSteps[0];
        }

        /// <summary>
        /// Whether one more page tab may be opened
        /// </summary>
        public static bool PageTabAllowed(int openPageTabs) => openPageTabs < PageTabsMax;

        /// <summary>
        /// Which tab holds page full screen, whether the window was taken to
        /// full screen for it and whether it was in full window before
        /// </summary>
        public sealed record WebFullScreenHold(object Tab, bool TookIt, bool FromFullWindow);

        /// <summary>
        /// The outcome of a full-screen step: the new hold, whether to take
        /// or give back the window’s full screen, whether to go back to full
        /// window, and the tab whose page is to leave full screen
        /// </summary>
        public readonly record struct WebFsResult(WebFullScreenHold? Hold, bool Take, bool GiveBack,
            bool BackToFullWindow, object? ExitPageOf);

        /// <summary>
        /// One step of page full screen. Only the active tab may enter; a
        /// second tab takes the hold over and the first one’s page leaves;
        /// leaving gives back only what was taken
        /// </summary>
        public static WebFsResult WebFullScreenStep(WebFullScreenHold? hold, WebFsEvent ev,
            object tab, bool active, bool extraFullscreen, bool fullWindow)
        {
            if (ev == WebFsEvent.Enter)
            {
                if (!active) return new WebFsResult(hold, false, false, false, null);
                // A second active tab takes the hold with the same taken state, and the first
                // tab's page is told to leave; the window's full screen is neither taken nor given
                // again.
                if (hold != null && hold.Tab != tab)
                    return new WebFsResult(hold with { Tab = tab }, false, false, false, hold.Tab);
                if (hold != null) return new WebFsResult(hold, false, false, false, null);
                // Window full screen is taken only when it is not already full screen, so leaving
                // never gives back a full screen the user set.
                var take = !extraFullscreen;
                // Full window is remembered only when this hold took the full screen.
                return new WebFsResult(new WebFullScreenHold(tab, take, take && fullWindow),
                    take, false, false, null);
            }
            // A leave or close from a tab that holds nothing changes nothing.
            if (hold == null || hold.Tab != tab)
                return new WebFsResult(hold, false, false, false, null);
            // The window's full screen is given back only when this hold took it and the window
            // still has it.
            return new WebFsResult(null, false, hold.TookIt && extraFullscreen,
                hold.TookIt && hold.FromFullWindow, null);
        }

        /// <summary>
        /// The host as it ought to be shown. A host that is not in
        /// punycode is shown unchanged; one the standard cannot read is
        /// shown as it was given
        /// </summary>
        public static string ShownHost(string host)
        {
            // Only a host with an "xn--" label can differ when shown, so others skip the mapping.
            if (host.IndexOf("xn--", StringComparison.OrdinalIgnoreCase) < 0) return host;
            try
            {
                var unicode = new IdnMapping().GetUnicode(host);
                return string.Equals(unicode, host, StringComparison.OrdinalIgnoreCase)
                    ? host : unicode + " (" + host + ")";
            }
            catch (ArgumentException)
            {
                return host; // not a host the standard knows spelt this way
            }
        }

        /// <summary>
        /// The host the way the browser goes there: punycode, read through
        /// an address built around it; a host that does not read keeps as it is
        /// </summary>
        public static string CanonicalHost(string host)
        {
            // The host is read as part of an https address so that Uri applies the same host rules
            // as for a link; for example "Example.ORG" comes back in lower case.
            var composed = "https://" + host + "/";
            return Uri.TryCreate(composed, UriKind.Absolute, out var u)
                ? BrowserHost(u) : host;
        }

        public static readonly QuestionRefusals PermissionRefusals = new();
        public static readonly PromptQueue Prompts = new();

        /// <summary>
        /// How many tabs may be opened within a sliding time window
        /// </summary>
        public sealed class TabBudget
        {
            readonly int _max;
            readonly double _windowSeconds;
            readonly List<DateTime> _recent = new();

            public TabBudget(int max = 5, double windowSeconds = 10.0)
            {
                _max = max;
                _windowSeconds = windowSeconds;
            }

            public bool Take(DateTime now)
            {
                // Stamps as old as the window or older are dropped first; with the defaults a
                // sixth tab within ten seconds is refused, and a refused request uses up no place.
                _recent.RemoveAll(t => (now - t).TotalSeconds >= _windowSeconds);
                if (_recent.Count >= _max) return false;
                _recent.Add(now);
                return true;
            }
        }

        /// <summary>
        /// The hosts whose certificate errors the user accepted, per profile folder
        /// </summary>
        public static class WebCertExceptions
        {
            static readonly HashSet<string> Keys = new(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Hosts are brought to one spelling so a Unicode host and its punycode match the same
            /// entry.
            /// </summary>
            static string Key(string folder, string host) => folder + "|" + CanonicalHost(host);

            public static int Generation { get; private set; }

            public static void Accepted(string folder, string host)
            {
                lock (Keys) Keys.Add(Key(folder, host));
            }

            public static void Forget()
            {
                lock (Keys)
                {
                    Keys.Clear();
                    // Generation counts clearings so a holder of an older count can tell its state
                    // is stale; adding an entry does not change it.
                    Generation++;
                }
            }

            public static bool Has(string folder, string url)
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || string.IsNullOrEmpty(u.Host))
                    return false;
                // Only the host is matched, so any port or path on that host shares one accepted
                // exception.
                lock (Keys) return Keys.Contains(Key(folder, u.Host));
            }
        }

        /// <summary>
        /// Runs one prompt at a time; a prompt asked while another is open
        /// waits and is posted on once that one has closed
        /// </summary>
        public sealed class PromptQueue
        {
            bool _busy;
            readonly Queue<(Action ask, Action<Action> post)> _waiting = new();

            public void Run(Action ask, Action<Action> post)
            {
                // A prompt asked from inside a running one, or while one runs, is queued rather
                // than stacked.
                if (_busy)
                {
                    _waiting.Enqueue((ask, post));
                    return;
                }
                _busy = true;
                try
                {
                    ask();
                }
                finally
                {
                    // Busy is cleared before the next is posted, so the posted call may run at
                    // once or later; a throw from ask still lets the queue move on.
                    _busy = false;
                    if (_waiting.Count > 0)
                    {
                        var (next, nextPost) = _waiting.Dequeue();
                        // The next prompt is handed to its own post action, which decides where
                        // and when Run is called again.
                        nextPost(() => Run(next, nextPost));
                    }
                }
            }
        }

        /// <summary>
        /// Counts refused permission questions per profile, origin and kind;
        /// after the limit the question is no longer asked
        /// </summary>
        public sealed class QuestionRefusals
        {
            public const int Limit = 3;

            readonly Dictionary<string, int> _refused = new(StringComparer.OrdinalIgnoreCase);

            static string Key(string profile, string origin, string kind) =>
                profile + "|" + origin + "|" + kind;

            public bool Embargoed(string profile, string origin, string kind)
            {
                lock (_refused)
                    return _refused.GetValueOrDefault(Key(profile, origin, kind)) >= Limit;
            }

            public void Answered(string profile, string origin, string kind, bool allowed)
            {
                lock (_refused)
                {
                    var key = Key(profile, origin, kind);
                    // An allowed answer wipes the count, so only refusals in a row since the last
                    // allow reach the limit.
                    if (allowed)
                    {
                        _refused.Remove(key);
                        return;
                    }
                    // A missing key counts from zero; the third refusal embargoes the question.
                    _refused[key] = _refused.GetValueOrDefault(key) + 1;
                }
            }

            public void Clear()
            {
                lock (_refused) _refused.Clear();
            }
        }
    }
}
