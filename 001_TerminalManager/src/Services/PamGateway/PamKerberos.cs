using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;

namespace TerminalManager.Services.PamGateway;

/// <summary>
/// The closed vocabulary of Kerberos-start reasons — the way a
/// gateway's refusal travels in proxy-auth (the GSSAPI token itself cannot say
/// WHY the GSS library refused), and what the 401 challenge is tagged with.
/// Naming a reason we never built goes through <see cref="Known"/>. Lower-case
/// snake_case.
/// </summary>
public static class PamKerberosReasons
{
    /// <summary>Negotiate offered with no usable ticket for the gateway's SPN.</summary>
    public const string NoTicket = "no_ticket";
    /// <summary>Negotiate offered but no GSSAPI is on this system — gateways
    /// never charge this to an established pin.</summary>
    public const string Unavailable = "unavailable";
    /// <summary>A gateway with no Negotiate offer: NTLM/plain/Basic — nothing here.</summary>
    public const string Ntlm = "ntlm";
    /// <summary>The client clock is beyond the ticket window (client
    /// side: this machine's clock is off, not the ticket).</summary>
    public const string ClockSkew = "clock_skew";
    /// <summary>The ticket held does not cover the gateway's SPN.</summary>
    public const string ServiceKey = "service_key";
    /// <summary>The Negotiate response arrived with an invalid token.</summary>
    public const string Binding = "binding";
    /// <summary>The ticket is for a realm the pinned username does not name.</summary>
    public const string Realm = "realm";
    /// <summary>The operator switched Kerberos off in the client setup.</summary>
    public const string Off = "off";
    /// <summary>Any other refusal — a generic Negotiate could not.</summary>
    public const string Token = "token";
    /// <summary>A refusal that is about who the gateway admits, not Kerberos.</summary>
    public const string Account = "account";

    /// <summary>Maps a sent proxy-auth reason onto the vocabulary: an unknown
    /// or missing reason is NAMED <see cref="Token"/> rather than refused.</summary>
    public static string Known(string reason)
        => reason is not null && All.Contains(reason) ? reason : Token;

    /// <summary>Every spelling <see cref="Known"/> keeps as itself.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        NoTicket, Unavailable, Ntlm, ClockSkew, ServiceKey, Binding, Realm,
        Off, Token, Account,
    ];
}

/// <summary>
/// The client's Kerberos pre-check for a PAM gateway.
/// </summary>
public static class PamKerberos
{
    /// <summary>Whether Kerberos is offered on the client's operating system —
    /// Windows SSPI and Linux GSSAPI; every other system stays HONESTLY
    /// unavailable.</summary>
    public static bool IsSupported => SupportedOn(OperatingSystem.IsWindows() ? "windows"
        : OperatingSystem.IsLinux() ? "linux" : "other");

    /// <summary>The pure seam behind <see cref="IsSupported"/> — the OS matrix
    /// test walks the three strings; the machine's own OS is one of the three
    /// cells, not the only input the decision has ever had.</summary>
    public static bool SupportedOn(string os) => os is "windows" or "linux";

    /// <summary>Whether Kerberos may be OFFERED on a machine's start:
    /// the operating system supports it, the operator has not just signed out
    /// explicitly, and no held token is usable. Whether GSSAPI exists and a
    /// ticket is held is the ANSWER's, in <see cref="PreCheckAsync"/>.</summary>
    public static bool TryAtStart(bool signedOutExplicitly, bool tokenUsable)
        => IsSupported && !signedOutExplicitly && !tokenUsable;

    /// <summary>
    /// An OPINION, never a claim: a reason is a reason to PREFER
    /// NTLM on this machine; null means a Kerberos token could be formed. The
    /// SPN is host-based and built ONE way here — <c>HTTP/&lt;canonical name&gt;</c>:
    /// the hostname's canonical form as the operating system's resolver
    /// reports it. A name that cannot be resolved simply has no ticket here.
    /// </summary>
    public static async Task<string?> PreCheckAsync(PamGatewayAddress address,
        CancellationToken ct = default)
    {
        // A null address is a caller error and throws, unlike every refusal below, which comes
        // back as a reason string.
        ArgumentNullException.ThrowIfNull(address);
        // On an unsupported system nothing native is touched, so the answer is Unavailable without
        // resolving the host.
        if (!IsSupported) return PamKerberosReasons.Unavailable;
        // A literal IP has no SPN: the pre-check cannot form one.
        if (System.Net.IPAddress.TryParse(address.Host, out _)) return PamKerberosReasons.NoTicket;
        // Resolution is by the OPERATING SYSTEM (which consults the hosts
        // file as well as DNS); entry.HostName is the system's own
        // canonicalisation of the name.
        string? canonical;
        // Resolution failures become NoTicket rather than throwing; OperationCanceledException
        // from ct is not caught here and reaches the caller.
        try
        {
            var entry = await System.Net.Dns.GetHostEntryAsync(address.Host, ct).ConfigureAwait(false);
            // The SPN below is built from this canonical name, not from address.Host, so an alias
            // resolves to the name its ticket would be issued for.
            canonical = entry.HostName;
        }
        catch (System.Net.Sockets.SocketException) { return PamKerberosReasons.NoTicket; }
        catch (ArgumentException) { return PamKerberosReasons.NoTicket; }
        // Creating the NegotiateAuthentication is inside the try so a missing GSS library, which
        // fails on first use, lands in the IsGssMissing filter.
        try
        {
            using var client = new NegotiateAuthentication(new NegotiateAuthenticationClientOptions
            {
                Package = "Kerberos",
                TargetName = "HTTP/" + canonical,
            });
            // GetOutgoingBlob with an EMPTY inbound blob is the first leg of
            // the exchange: a token with Completed or ContinueNeeded means a
            // ticket was found; anything else is a refusal.
            byte[]? token = client.GetOutgoingBlob(ReadOnlySpan<byte>.Empty, out var status);
            // A non-empty token alone is not enough: a token with a failure status still counts as
            // no ticket.
            return token is { Length: > 0 } &&
                (status == NegotiateAuthenticationStatusCode.Completed ||
                 status == NegotiateAuthenticationStatusCode.ContinueNeeded)
                ? null : PamKerberosReasons.NoTicket;
        }
        catch (Exception ex) when (IsGssMissing(ex))
        {
            // Only a missing or unloadable GSS library is reported as Unavailable; every other
            // failure is charged to the ticket, not the machine.
            return PamKerberosReasons.Unavailable;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the exception type is logged, never its message, and cancellation is let
            // through by the filter above.
            AppLog.Write("pam", "kerberos pre-check: " + ex.GetType().Name);
            return PamKerberosReasons.NoTicket;
        }
    }

    /// <summary>A GSSAPI that isn't installed resolves to its entry points
    /// failing to load — a dlopen miss surfaces as DllNotFoundException (or
    /// EntryPointNotFoundException), possibly wrapped in a
    /// TypeInitializationException; an unavailable platform API throws
    /// PlatformNotSupportedException. The whole inner-exception chain is
    /// searched. Only these shapes are charged to "the machine has no
    /// Kerberos" — a timeout, a clock, a realm mismatch is the LINK's answer,
    /// and it must not poison the next start's pre-check.</summary>
    public static bool IsGssMissing(Exception e)
    {
        // Walks the InnerException chain, so a DllNotFoundException wrapped two levels deep still
        // counts; a null e returns false.
        for (Exception? cur = e; cur is not null; cur = cur.InnerException)
            if (cur is DllNotFoundException or EntryPointNotFoundException
                    or PlatformNotSupportedException or TypeInitializationException)
                return true;
        return false;
    }
}
