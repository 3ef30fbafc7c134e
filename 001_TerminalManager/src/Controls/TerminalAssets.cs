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
        PageUrl().Matches(TerminalControl.TerminalHtml).Select(m => m.Value).Distinct().ToList();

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
}
