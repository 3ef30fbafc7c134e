using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;

namespace TerminalManager.Services.PamGateway;

/// <summary>
/// One certificate as presented to this user, reduced to what an operator can compare against the
/// gateway's console and what this record is keyed on. Immutable, because once it has been shown to the operator
/// it must not change under them.
/// </summary>
public sealed record PamSeenCertificate(
    string Sha256Hex,
    string Subject,
    string Issuer,
    DateTime NotAfterUtc,
    bool ChainValid);

/// <summary>
/// What the certificate handler observed about the last TLS handshake of a request. The handler runs on the receive
/// thread, and the client reads the verdict on the task that awaited it; every value is read and written through a
/// volatile field so the handler's writes are visible to the caller afterwards.
/// </summary>
public sealed class PamTlsObservation
{
    /// <summary>
    /// Volatile gives each field its own visibility only; the handler sets them one after another,
    /// so a reader can see a new Seen beside an older Verdict if it reads while a handshake is
    /// still running.
    /// </summary>
    private volatile PamSeenCertificate? _seen;
    private volatile string? _pinned;
    private volatile PamTlsVerdict _verdict = PamTlsVerdict.Refused;
    private volatile byte[]? _trustedDer;

    /// <summary>The certificate observed on this handshake; null when the server presented none.</summary>
    public PamSeenCertificate? Seen
    {
        get => _seen;
        set => _seen = value;
    }

    /// <summary>The fingerprint already pinned for the peer at the time of the handshake; null when there was none.</summary>
    public string? Pinned
    {
        get => _pinned;
        set => _pinned = value;
    }

    /// <summary>The verdict this handshake reached.</summary>
    public PamTlsVerdict Verdict
    {
        get => _verdict;
        set => _verdict = value;
    }

    /// <summary>The raw data of the presented certificate when the handshake was trusted by its pin; null when the
    /// certificate was not trusted.</summary>
    public byte[]? TrustedDer
    {
        get => _trustedDer;
        set => _trustedDer = value;
    }
}

/// <summary>
/// The certificate of a gateway was refused or no longer matches. Carries the fingerprint that was seen so the caller
/// can show it and, if the operator decides to trust it, store it without a second handshake.
/// </summary>
public sealed class PamCertificateException : Exception
{
    /// <summary>The words for the operator come from <see cref="Describe"/>; the message only names the code.</summary>
    public PamCertificateException(string code, PamSeenCertificate? seen, string? pinned, Exception? inner = null)
        : base("The gateway certificate was refused (" + code + ").", inner)
    {
        Code = code;
        Seen = seen;
        Pinned = pinned;
    }

    /// <summary>The error code of the refusal, so the message can say what to do about it.</summary>
    public string Code { get; }

    /// <summary>The certificate that was presented when the trust decision was taken; lets the caller show it and, when
    /// the operator decides to trust it, store it without another handshake.</summary>
    public PamSeenCertificate? Seen { get; }

    /// <summary>What was already stored for the peer, when there was something; lets the dialog show the
    /// fingerprint that has changed rather than only the new one.</summary>
    public string? Pinned { get; }

    /// <summary>The words to show the operator: what happened and what to do about it, with whatever was seen or
    /// stored as it stood, rendered in the operator's language.</summary>
    public string Describe()
    {
        // Seen is dereferenced on every branch, so the exception must only be built when a
        // certificate was actually presented.
        switch (Code)
        {
            // Only a changed pin shows both fingerprints; when nothing was stored the dash stands
            // in for the old one.
            case "tls.changed":
                return PamErrorText.For("tls.changed")
                    + "\n\n" + Localization.LocalizationService.T("Trusted before: {0}", Pinned ?? "—")
                    + "\n" + Localization.LocalizationService.T("Presented now: {0}", Seen!.Sha256Hex);
            case "tls.pins":
                return PamErrorText.For("tls.pins") + "\n\n" + Localization.LocalizationService.T("Presented now: {0}", Seen!.Sha256Hex);
            default:
                return Localization.LocalizationService.T("The certificate of this gateway is not trusted on this computer yet, so the connection was refused. Sign in to the gateway, compare the fingerprint below with the gateway's console and choose whether to trust it.") + "\n\n" + Localization.LocalizationService.T("Presented now: {0}", Seen!.Sha256Hex);
        }
    }
}

/// <summary>
/// Two independent pinning schemes live here: the HTTP handler pins the whole certificate by its
/// SHA-256, while the SslStream options pin only the public key.
/// </summary>
public static class PamTls
{
    /// <summary>SHA-256 of the presented certificate, colon-separated, upper-case: the conventional way of
    /// displaying a certificate fingerprint for someone to read off a console.</summary>
    public static string Sha256Hex(X509Certificate2 certificate) =>
        string.Join(':', Convert.ToHexString(SHA256.HashData(certificate.RawData)).Chunk(2).Select(c => new string(c)));

    /// <summary>
    /// Decides whether a presented fingerprint may proceed. Case-insensitive on both sides, and an empty presented
    /// value never trusts anything, even when nothing is pinned, because it means the handshake produced no
    /// certificate at all.
    /// </summary>
    public static PamTlsVerdict Decide(string presentedHex, string? pinnedHex)
    {
        // Checked before the pin so that an absent certificate cannot fall through to Unknown and
        // be offered to the operator for trust.
        if (string.IsNullOrEmpty(presentedHex)) return PamTlsVerdict.Refused;
        // Unknown refuses the handshake too; it only tells the caller that the operator may be
        // asked to trust this fingerprint.
        if (string.IsNullOrEmpty(pinnedHex)) return PamTlsVerdict.Unknown;
        return string.Equals(presentedHex, pinnedHex, StringComparison.OrdinalIgnoreCase)
            ? PamTlsVerdict.Trusted
            : PamTlsVerdict.Changed;
    }

    /// <summary>
    /// The TLS options that pin the server by the SHA-256 of its SPKI rather than by certificate bytes: the pin is of
    /// the key only, so when the certificate renews with the same key the pin still holds. The decision rests on the
    /// pin alone; a mismatch calls <paramref name="refused"/> before the handshake is rejected.
    /// </summary>
    internal static SslClientAuthenticationOptions SpkiPinnedClient(
        string targetHost, string pin, Action refused) => new()
    {
        TargetHost = targetHost,
        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
        // Revocation is not checked: the pin is the trust decision, and a fetch to the destinations embedded in
        // certificates may not be possible from where the connection runs.
        CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
        RemoteCertificateValidationCallback = (_, certificate, _, _) =>
        {
            // Policy errors and chain status are not consulted here; a matching key pin alone lets
            // the handshake through, even for a self-signed or expired certificate.
            bool ok = SpkiPinMatches(certificate, pin);
            if (!ok) refused();
            return ok;
        },
    };

    /// <summary>Whether the certificate's SPKI hashes to the stored pin: the pin is the SHA-256 of the
    /// SubjectPublicKeyInfo in lower-case hex, 64 characters, compared in fixed time. A pin of any other shape never
    /// matches, and a certificate whose key cannot be read (CryptographicException) fails closed instead of
    /// throwing.</summary>
    internal static bool SpkiPinMatches(X509Certificate certificate, string? pin)
    {
        // The shape check rejects upper-case hex as well, because Spki below produces lower-case
        // and FixedTimeEquals compares raw bytes.
        if (certificate == null || pin == null || pin.Length != 64 || !pin.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f')))
            return false;
        static string Spki(X509Certificate2 c) =>
            Convert.ToHexStringLower(SHA256.HashData(c.PublicKey.ExportSubjectPublicKeyInfo()));
        static string SpkiOfCopy(X509Certificate c)
        {
            // The copy is disposed here, while a passed-in X509Certificate2 stays owned by the TLS
            // stack and is never disposed.
            using var copy = X509CertificateLoader.LoadCertificate(c.GetRawCertData());
            return Spki(copy);
        }
        try
        {
            // An X509Certificate2 is read directly; any other handle is loaded into a copy from its raw data first.
            string spki = certificate is X509Certificate2 c2 ? Spki(c2) : SpkiOfCopy(certificate);
            // Both sides are exactly 64 ASCII bytes at this point, so the comparison takes the
            // same time whether or not the pin matches.
            return CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(spki),
                System.Text.Encoding.ASCII.GetBytes(pin));
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Credentials that answer the Negotiate challenge for the gateway and nowhere else. The credential cache hands
    /// the account's default network credentials only to requests whose URI matches the gateway's base address, so a
    /// request elsewhere is challenged without an answer.
    /// </summary>
    private static CredentialCache NegotiateOnly(PamGatewayAddress address) =>
        new() { { address.BaseUri, "Negotiate", CredentialCache.DefaultNetworkCredentials } };

    /// <summary>
    /// HttpClient handler that suppresses native chain validation and reads every certificate through
    /// <see cref="PamTls.Decide"/>: the fingerprint has to be the stricter of the two checks, and .NET's
    /// revocation/trust machinery has none of the information the pin carries. Values in
    /// <paramref name="observed"/> are written here and read by the caller afterwards, so requests through the same
    /// client must not overlap.
    /// </summary>
    public static HttpClientHandler CreateHandler(
        PamGatewayAddress address, PamCertificatePins pins, PamTlsObservation observed,
        bool useDefaultCredentials = false) =>
        new()
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            // The account's credentials are never sent by default; only the cache below may answer a challenge.
            UseDefaultCredentials = false,
            // Only where it is asked for, and only allowed to answer for the gateway this handler is pinned to.
            // A handler without Negotiate keeps the anonymous client and never offers the account.
            Credentials = useDefaultCredentials ? NegotiateOnly(address) : null,
            PreAuthenticate = false,
            // No OCSP/CRL fetch either: the pin is the trust decision.
            CheckCertificateRevocationList = false,
            ServerCertificateCustomValidationCallback = (request, certificate, _, errors) =>
            {
                // Start from "nothing observed" so a handshake that aborts before the callback completes can never
                // leave a previous handshake's values in this slot to be picked up by the next request.
                observed.Seen = null;
                // TrustedDer is not cleared alongside these two; only the Decide path below
                // overwrites it, so a refusal taken earlier leaves the previous handshake's value
                // in place.
                observed.Pinned = null;
                // The request host must equal the configured gateway host, brackets of an IPv6
                // literal stripped, so a pinned fingerprint is never applied to another host
                // reached through the same handler.
                if (certificate == null || !string.Equals(
                        request.RequestUri?.Host.Trim('[', ']'), address.Host, StringComparison.OrdinalIgnoreCase))
                {
                    observed.Verdict = PamTlsVerdict.Refused;
                    return false;
                }
                // The fingerprint is taken from certificate bytes alone, independent of the chain
                // result recorded in ChainValid.
                string presentedHex = Sha256Hex(certificate);
                observed.Seen = new PamSeenCertificate(
                    presentedHex, certificate.Subject, certificate.Issuer,
                    certificate.NotAfter.ToUniversalTime(), errors == SslPolicyErrors.None);
                string? pinnedHex;
                try
                {
                    // Pins are read at handshake time, so a fingerprint the operator trusts after
                    // a refusal applies to the very next request.
                    pinnedHex = pins.Get(address.PinKey);
                }
                catch (PamCertificateStoreException)
                {
                    // The stored pins could not be read: that is reported as such rather than as a changed or
                    // unknown certificate.
                    observed.Verdict = PamTlsVerdict.Unreadable;
                    return false;
                }
                observed.Pinned = pinnedHex;
                var verdict = Decide(presentedHex, pinnedHex);
                observed.Verdict = verdict;
                // Kept only when the pin lets the handshake through.
                observed.TrustedDer = verdict == PamTlsVerdict.Trusted ? certificate.RawData : null;
                // A matching pin accepts the certificate even when chain validation reported
                // errors; those errors are only recorded in ChainValid.
                return verdict == PamTlsVerdict.Trusted;
            },
        };

}
