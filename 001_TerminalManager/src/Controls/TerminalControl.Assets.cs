using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Web.WebView2.Core;
using TerminalManager.Services;

namespace TerminalManager.Controls;

// The terminal page's scripts and styles are served from EMBEDDED RESOURCES, not
// downloaded from a CDN at runtime. HTML is still injected with NavigateToString(),
// so the page references the assets as http://terminal-assets/<name>, and every such
// request is answered locally in C# (AddWebResourceRequestedFilter +
// WebResourceRequested → CreateWebResourceResponse).
//
// The host is purely virtual: no DNS entry exists for terminal-assets, the request
// never reaches a socket, and the response carries an explicit Content-Type.
internal static partial class TerminalAssets
{
    /// <summary>The virtual host.</summary>
    public const string Host = "terminal-assets";

    /// <summary>
    /// The filter must name the same host as Host. The wildcard routes every path on that host to
    /// the handler, and Resolve then narrows it to the Served list. Anything else on this host
    /// still gets an answer, a 404, rather than falling through to the network.
    /// </summary>
    public const string RequestFilter = "http://terminal-assets/*";

    // Exact filenames, not a directory prefix: a prefix check on the host alone
    // would happily serve anything the build dropped into Assets/.
    private static readonly HashSet<string> Served = new(StringComparer.Ordinal)
    {
        "xterm.min.js", "xterm.css", "xterm-addon-fit.min.js",
        "xterm-addon-search.min.js",
    };

    /// <summary>
    /// ResourceName is the manifest id handed to EmbeddedAssets.Open. ContentType is sent back
    /// verbatim in the Content-Type header. Resolve returns it as Asset?, so callers read it
    /// through .Value once they have checked for null.
    /// </summary>
    public readonly record struct Asset(string ResourceName, string ContentType);

    /// <summary>http://terminal-assets/xterm.js → manifest resource id, or null if
    /// the URL is malformed, off-host, walks with ./ or ../, or names a file not served.</summary>
    public static Asset? Resolve(string requestUri)
    {
        // Relative, empty or unparseable input ends here with null, and the handler turns that
        // into a 404 instead of throwing inside the WebView2 event.
        if (!Uri.TryCreate(requestUri, UriKind.Absolute, out Uri? uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttp) return null;
        if (!string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase)) return null;

        // The traversal check runs on OriginalString: Uri normalises AbsolutePath at
        // parse time, so leaf/../index.html already reads as leaf/index.html.
        string raw = uri.OriginalString;
        if (raw.Contains("/../", StringComparison.Ordinal) ||
            raw.Contains("/./", StringComparison.Ordinal)) return null;

        // Flat namespace: exactly one path segment after the leading slash.
        string path = uri.AbsolutePath;
        // This check needs a leading slash, at least one character after it, and no second slash.
        // "/" (length 1) fails, "/xterm.css" passes, and "/sub/xterm.css" fails because IndexOf
        // finds the slash at index 4.
        if (path.Length < 2 || path[0] != '/' || path.IndexOf('/', 1) >= 0) return null;

        // The check above guarantees that dropping the leading slash leaves a single non-empty
        // segment, such as "xterm.css".
        string name = path[1..];
        // Membership is exact and ordinal, so case or spelling variants like "XTERM.css" or
        // "xterm.js" are not served. Adding a file to the page means adding its name to Served as
        // well.
        if (!Served.Contains(name)) return null;

        // The manifest id is always "Assets/" plus a name from Served. A caller-supplied string
        // never reaches the resource lookup beyond those fixed names.
        return new Asset("Assets/" + name, EmbeddedAssets.ContentType(name));
    }

    /// <summary>Wires the filter and the handler. Call once, before the first
    /// NavigateToString — the registration has to be in place by the time WebView2
    /// parses the document.</summary>
    public static void Serve(CoreWebView2 core)
    {
        // The context is All, so script, stylesheet and document requests to this host are
        // intercepted alike. The filter alone produces no responses; the handler below has to set
        // one.
        core.AddWebResourceRequestedFilter(RequestFilter,
            CoreWebView2WebResourceContext.All);

        // Each call to Serve adds one more handler to the same event, which is why it has to run
        // exactly once per CoreWebView2. The lambda captures core so it can reach Environment to
        // build responses.
        core.WebResourceRequested += (_, e) =>
        {
            // Resolve is pure string work, so nothing touches the resource stream for a request
            // that is going to be refused.
            Asset? asset = Resolve(e.Request.Uri);
            // A name can pass Resolve and still yield a null stream if Open does not find that
            // resource. That case falls into the same 404 as an unknown URL.
            Stream? body = asset is null ? null : EmbeddedAssets.Open(asset.Value.ResourceName);

            // A null body can mean an unresolved URL or a missing resource, and both answer 404
            // with no headers. When body is non-null, asset was non-null too, which is what makes
            // the asset! dereference hold. The stream is handed to WebView2 as the response
            // content.
            e.Response = body is null
                ? core.Environment.CreateWebResourceResponse(null, (int)HttpStatusCode.NotFound, "Not Found", "")
                : core.Environment.CreateWebResourceResponse(body, (int)HttpStatusCode.OK, "OK",
                    $"Content-Type: {asset!.Value.ContentType}");
        };
    }

    /// <summary>Every asset URL the page references, in page order, without duplicates.</summary>
    public static IReadOnlyList<string> UrlsReferencedByPage() =>
        PageUrl().Matches(PageHtml).Select(m => m.Value).Distinct().ToList();

    /// <summary>
    /// The pattern is built from the same host text as Host and matches one flat name of letters,
    /// digits, dot, underscore or dash, the same shape Resolve accepts. UrlsReferencedByPage keeps
    /// the first occurrence of each URL, so with the current markup it yields xterm.css,
    /// xterm.min.js, xterm-addon-fit.min.js and xterm-addon-search.min.js, in that order. If Host
    /// changes, this pattern has to change with it, or the page's URLs will no longer be found.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        "http://" + "terminal-assets" + @"/[A-Za-z0-9._-]+")]
    private static partial System.Text.RegularExpressions.Regex PageUrl();

    /// <summary>The page's own markup. The {{L:Key}} markers are localisation
    /// placeholders, substituted before injection.</summary>
    private const string PageHtml = """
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

if (HL_ON) {
  term.onWriteParsed(hlOnWrite);
  // A screen clear (clear / reset / tput reset) renumbers the buffer — drop everything.
  term.parser.registerCsiHandler({ final:'J' }, function(params) {
    if (params[0] === 2 || params[0] === 3) hlReset();
    return false;   // let xterm handle the erase itself
  });
}

// REP (CSI Ps b) repeats the preceding character Ps times, and xterm.js does not bound Ps:
// one 'a CSI 2147483647 b' held this page 38.9 s (A-2611P S-R03). A REP longer than the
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
// held 5.3.0 2.8 s and 14 s on 200x60, IL / DL churn 4.3 s, DECALN 1.5 s (final review GAP-S06,
// harness-S/fix-stage/s06-measure.out). Each is charged its cells against 2 000 000 a second;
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
  // seconds, the largest count for half an hour (S-0270, harness-S/fix-stage/bigcount-*.out).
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
// 2.4 s — the budget above cannot see it (final review GAP-S06, found by the S-0183 fuzz;
// harness-S/fix-stage/osc8-*.out). Nothing is lost: links were never clickable here (the
// linkHandler above does nothing). Universal: terminalGuards.ts dropHyperlinks.
term.parser.registerOscHandler(8, function() { return true; });

// ── Input → SSH ──────────────────────────────────────────────────
// onData carries the person's input AND the emulator's replies (DA, CPR, DECRQM, OSC colour
// queries, focus reports). Only xterm's core tells them apart: CoreService fires onUserInput
// just before onData for the person's data. Not public API, read from _core as the fit addon
// does; broadcast sends a reply to the server that asked only (A-2611P S-R07; Universal:
// terminalGuards.ts, userInputTracker). Without the event everything counts as input.
var fromUser = false, userInputKnown = false;
try {
  term._core.coreService.onUserInput(function() { fromUser = true; });
  userInputKnown = true;
} catch (e) { }
// Mouse reports, and the arrow keys xterm makes of a wheel turn on the alternate screen, also
// come through triggerDataEvent(x, true): they look typed, and a scroll or a click in one tmux
// tab went into every other session. They are sent as r too — to this session only (final
// review GAP-S03; Universal: terminalGuards.ts broadcastable / wheelTracker). onBinary is not
// wired: it carries only X10 DEFAULT-encoding reports past column 95, which programs avoid by
// asking for SGR (1006), and this bridge is text (recorded, S-0144).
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
