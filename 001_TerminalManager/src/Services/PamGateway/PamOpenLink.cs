using TerminalManager.Localization;

namespace TerminalManager.Services.PamGateway;

/// <summary>
/// A <c>fennenex-pam://</c> link's argument: the gateway it names, a
/// server, an account. Addressed BY gateway, exactly as RDP files are
/// — a link is more conspicuous than a mailbox and names where it points.
///
/// The wire:
/// <code>
///   fennenex-pam://open?gw=&lt;percent-encoded host:port&gt;&amp;server=&lt;uuid&gt;&amp;account=&lt;uuid&gt;
/// </code>
/// <c>gw</c> carries the gateway's explicit port EVEN FOR 443: the link does
/// not depend on its consumer's default to say where it points.</summary>
public sealed record PamOpenLink(string Gateway, Guid ServerId, Guid AccountId)
{
    /// <summary>The registered scheme — client setup registers it with the
    /// host.</summary>
    public const string Scheme = "fennenex-pam";

    /// <summary>
    /// Longest raw link accepted; anything longer is refused before any character scan or split.
    /// </summary>
    public const int MaxLength = 512;

    private const string Prefix = "fennenex-pam://open";

    /// <summary>Does this link name the gateway this client talks to? The
    /// comparison is the pins' ONE rule (<see cref="PamGatewayAddress.PinKey"/>
    /// — lower-case host, explicit port), and against an unset
    /// gateway nothing is named rather than everything.</summary>
    public bool Names(PamGatewayAddress address)
        => address is not null && string.Equals(Gateway, address.PinKey, StringComparison.Ordinal);

    /// <summary>The orchestrator's decision table for a delivered link:
    /// null when it may be acted on, otherwise the sentence to
    /// show.</summary>
    public static string? Refusal(string raw, bool pamMode, string gatewayUrl,
        out PamOpenLink? link)
    {
        // link stays null on every refusal path here, including when it parsed but names another
        // gateway? No: after a successful parse link is set even when a sentence is returned, so
        // callers must check the returned sentence, not link.
        if (!TryParse(raw, out link) || link is null)
            return LocalizationService.T(
                "This link cannot be opened: it is not a FenneNex link of a PAM gateway.");
        if (!pamMode)
            return LocalizationService.T("This link is for the PAM gateway {0}, but FenneNex is not set up to work through a PAM gateway. A link never signs in anywhere: set up FenneNex for that gateway and sign in first.",
                link.Gateway);
        // The parse result is ignored on purpose: an unparsable gatewayUrl leaves mine null, Names
        // then returns false and the raw text is shown instead.
        PamGatewayAddress.TryParse(gatewayUrl, out var mine, out _);
        return link.Names(mine) ? null : OtherGateway(link, mine?.PinKey ?? gatewayUrl ?? "");
    }

    public static string OtherGateway(PamOpenLink link, string mine)
        => LocalizationService.T("This link is for the PAM gateway {0}. FenneNex opens links only from the gateway it is set up for ({1}).",
            link.Gateway, mine);

    /// <summary>Parses the wire. The prefix matches in any casing; the
    /// gateway is canonicalised through the pinning layer so names written
    /// against the gateway edit are directly comparable. Percent-decoding is
    /// strict: any escape producing a control byte (00..1F, 7F and above), a
    /// space, or a literal '%' after decoding is foreign.</summary>
    public static bool TryParse(string text, out PamOpenLink? link)
    {
        link = null;
        // Length is checked before decoding, so MaxLength bounds the encoded form.
        if (string.IsNullOrEmpty(text) || text.Length > MaxLength) return false;
        // Only printable ASCII, space excluded, may appear anywhere in the raw link; this also
        // rules out any literal non-ASCII host.
        foreach (var c in text)
            if (c <= ' ' || c > '~') return false;
        // ORDINAL prefix match — scheme match and not a regex.
        if (!text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            return false;
        var rest = text[Prefix.Length..];
        // query must be exactly "?gw=...&server=...&account=..." — the
        // "/?gw=" spelling is tolerated for clients that inserted a path
        // slash.
        if (rest.StartsWith("/?", StringComparison.Ordinal)) rest = rest[1..];
        // A fragment anywhere is refused outright rather than stripped.
        if (rest.Length < 2 || rest[0] != '?' || rest.Contains('#')) return false;
        string? gw = null, server = null, account = null;
        // Split keeps empty pieces, so "&&" or a trailing '&' yields a pair without '=' and fails
        // the eq check.
        foreach (var pair in rest[1..].Split('&'))
        {
            var eq = pair.IndexOf('=');
            // eq of 0 is an empty key and -1 is no '='; both refuse the whole link.
            if (eq <= 0) return false;
            var v = pair[(eq + 1)..];
            // Any unknown key, or a second occurrence of gw, server or account, is a repeat and
            // refuses the link.
            var repeat = pair[..eq] switch
            {
                "gw" when gw is null => false,
                "server" when server is null => false,
                "account" when account is null => false,
                _ => true,
            };
            if (repeat) return false;
            if (pair[..eq] == "gw") gw = v;
            else if (pair[..eq] == "server") server = v;
            else account = v;
        }
        // All three keys are required; order among them does not matter.
        if (gw is null || server is null || account is null) return false;
        // Ids are checked before the gateway so the cheaper refusals come first; the key names
        // themselves are matched case-sensitively.
        if (!TryId(server, out var sid) || !TryId(account, out var aid)) return false;
        if (!TryDecode(gw, out var url)) return false;
        if (!TryGateway(url, out var gateway)) return false;
        link = new PamOpenLink(gateway, sid, aid);
        return true;
    }

    /// <summary>A uuid in d-format, 36 chars — and not nil: nil names no row
    /// and must not travel.</summary>
    private static bool TryId(string text, out Guid id)
        => Guid.TryParseExact(text, "D", out id) && text.Length == 36 && id != Guid.Empty;

    private static bool TryDecode(string text, out string decoded)
    {
        decoded = "";
        var sb = new System.Text.StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '%')
            {
                // Needs two hex digits after '%': with text "a%4" the check i + 2 >= 3 refuses it.
                if (i + 2 >= text.Length || !Uri.IsHexDigit(text[i + 1]) || !Uri.IsHexDigit(text[i + 2])) return false;
                c = (char)Convert.ToInt32(text.Substring(i + 1, 2), 16);
                i += 2;
                // The decoded byte is held to the same printable-ASCII rule as the raw text, and a
                // decoded '%' is refused so no value can be decoded twice.
                if (c <= ' ' || c > '~' || c == '%') return false;
            }
            else if (c == '+') return false;
            sb.Append(c);
        }
        decoded = sb.ToString();
        // An empty gw value decodes to "" and is refused.
        return decoded.Length > 0;
    }

    /// <summary>The decoded gw must be an address the pinning layer itself
    /// canonicalises: a valid explicit port, a plain host, bracketed only
    /// when it is an IPv6 literal. A link does not depend on its consumer's
    /// port default.</summary>
    private static bool TryGateway(string text, out string gateway)
    {
        gateway = "";
        // LastIndexOf so an IPv6 literal such as "[::1]:8443" splits at the port colon, giving
        // host "[::1]" and port "8443".
        var colon = text.LastIndexOf(':');
        if (colon <= 0 || colon == text.Length - 1) return false;
        var host = text[..colon];
        var portText = text[(colon + 1)..];
        // A leading zero, such as "0443", is refused so each port has one spelling; five digits
        // still allow up to 99999, hence the range check.
        if (portText.Length > 5 || portText[0] == '0' || !portText.All(char.IsAsciiDigit))
            return false;
        var port = int.Parse(portText, System.Globalization.CultureInfo.InvariantCulture);
        if (port < 1 || port > 65535) return false;
        // A host still holding a colon must be bracketed; an unbracketed "::1:443" is refused
        // here.
        if (host.Contains(':'))
        {
            if (!host.StartsWith('[') || !host.EndsWith(']')) return false;
        }
        if (!PamGatewayAddress.IsPlainHost(host)) return false;
        // The gateway URL's own parser is the canonicaliser; the gateway is
        // always reached as https.
        if (!PamGatewayAddress.TryParse("https://" + host + ":" + portText, out var parsed, out _)
            || parsed is null) return false;
        // PinKey is the same canonical form Names compares against, so equal gateways compare
        // equal ordinally.
        gateway = parsed.PinKey;
        return true;
    }

}
