using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using TerminalManager.Localization;

namespace TerminalManager.Services.PamGateway;

/// <summary>
/// The address of a gateway the user entered by hand: a host and a port,
/// reached over HTTPS only.
/// </summary>
public sealed class PamGatewayAddress
{
    /// <summary>
    /// One label: 1 to 63 characters, no hyphen at either end; the underscore is accepted here too.
    /// </summary>
    private static readonly Regex DnsLabel
        = new(@"\A[A-Za-z0-9_]([A-Za-z0-9_-]{0,61}[A-Za-z0-9_])?\z", RegexOptions.CultureInvariant);

    /// <summary>DNS's own ceiling: 63 a label, 253 on the wire.</summary>
    private const int MaxHostLength = 253;

    /// <summary>
    /// Passed through localisation as a key, so changing the wording also changes the lookup.
    /// </summary>
    private const string ExampleError
        = "Enter the gateway address, for example pam.example.org or https://pam.example.org:8443.";

    private readonly string _hostForUri;

    private PamGatewayAddress(string host, int port, bool ipv6)
    {
        Host = host;
        Port = port;
        // IPv6 literals need brackets inside a URI and pin key, e.g. host ::1 on port 8443 becomes
        // [::1]:8443.
        _hostForUri = ipv6 ? "[" + host + "]" : host;
    }

    /// <summary>The host, lower-cased, without brackets.</summary>
    public string Host { get; }
    /// <summary>
    /// Always within 1 to 65535 because the parse refuses anything else.
    /// </summary>
    public int Port { get; }

    public Uri BaseUri => new($"https://{_hostForUri}:{Port}/");
    public Uri ApiBase => new(BaseUri, "api/v1/");

    /// <summary>The scheme, host and port the API paths are resolved against.</summary>
    public Uri Origin => BaseUri;

    /// <summary>
    /// The certificate's key, always written with the port -- a pin under one
    /// spelling is invisible under the other.
    /// </summary>
    public string PinKey => _hostForUri + ":" + Port;

    /// <summary>
    /// The default port 443 is left out of the display form; PinKey keeps it.
    /// </summary>
    public override string ToString()
        => Port == 443 ? "https://" + _hostForUri : "https://" + _hostForUri + ":" + Port;

    /// <summary>
    /// Whether a host is a bare DNS name, IPv4 literal or bracketed IPv6 literal,
    /// with no port, that parses unchanged as a gateway on the default port.
    /// </summary>
    public static bool IsPlainHost(string? host)
    {
        // 255 allows a 253-character name plus its two brackets.
        if (string.IsNullOrEmpty(host) || host.Length > 255)
            return false;
        // Length over 2 keeps "[]" from counting as bracketed with an empty inside.
        var bracketed = host.Length > 2 && host[0] == '[' && host[^1] == ']';
        var raw = !bracketed ? host : host[1..^1];
        if (raw.Length == 0 || raw.Length > MaxHostLength)
            return false;
        // Only IPv6 counts as a literal here; an IPv4 text passes through the DNS label check,
        // which its dotted digits satisfy.
        var address = IPAddress.TryParse(raw, out var ip)
                      && ip.AddressFamily == AddressFamily.InterNetworkV6
                      && !raw.Contains('%');
        if (bracketed && !address)
            return false;
        if (!address)
        {
            // Colons or brackets in a non-IPv6 host would mean a port or a broken literal.
            if (raw.Any(ch => ch is ':' or '[' or ']'))
                return false;
            // An empty label, as in a trailing or doubled dot, fails the match.
            if (!raw.Split('.').All(label => DnsLabel.IsMatch(label)))
                return false;
        }
        // Through the same parse the gateway itself takes -- one definition of
        // what a gateway address is, not two that agree by accident.
        return TryParse(address ? "[" + raw + "]" : raw, out var canonical, out _)
               && canonical is { Port: 443 }
               && string.Equals(canonical.Host, raw, StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryParse(string? text, out PamGatewayAddress? address, out string? error)
    {
        address = null;
        // Null and whitespace-only input both produce the empty-address error.
        var value = (text ?? "").Trim();
        if (value.Length == 0)
        {
            error = LocalizationService.T("Enter the gateway address.");
            return false;
        }
        // Reject an explicit HTTP scheme before the prefix is added.
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            error = LocalizationService.T("The gateway is reached over HTTPS only.");
            return false;
        }
        // A scheme other than HTTPS survives this step and is refused by the scheme check below.
        if (!value.Contains("://", StringComparison.Ordinal))
            value = "https://" + value;

        // Only a bare host and port: no user information, path, query or
        // fragment, and a host that is a DNS name or an IP literal.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || uri.UserInfo.Length > 0
            || uri.AbsolutePath is not "/" and { Length: > 0 }
            || uri.Query.Length > 0 || uri.Fragment.Length > 0
            || value.Contains(' ', StringComparison.Ordinal)
            || uri.HostNameType is not (UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6)
            || uri.DnsSafeHost.Length == 0
            || (uri.Port is <= 0 or > 65535)
            // An IPv6 scope id is refused.
            || uri.DnsSafeHost.Contains('%', StringComparison.Ordinal))
        {
            error = LocalizationService.T(ExampleError);
            return false;
        }
        // Taken from the host type, since DnsSafeHost drops the brackets.
        var ipv6 = uri.HostNameType == UriHostNameType.IPv6;
        // Lower-cased so the same host typed in different cases gives one pin key.
        address = new PamGatewayAddress(uri.DnsSafeHost.ToLowerInvariant(), uri.Port, ipv6);
        error = null;
        return true;
    }
}
