using System;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TerminalManager.Services.PamGateway;

#pragma warning disable CA1416 // the app runs where PAM runs; the console never reaches this code

namespace TerminalManager.Services;

/// <summary>
/// The front-end's own certificate check for the gateway's VNC station: the
/// pin the ticket carries, compared with the SHA-256 of the certificate's
/// SubjectPublicKeyInfo rather than with the bytes themselves, decided here,
/// once, with one definition (cert-trust.md).
/// </summary>
internal static class PamVncPin
{
    // 64 hex characters, in either case.
    public static bool IsPin(string? value) =>
        value is { Length: 64 } && value.All(char.IsAsciiHexDigit);

    /// <summary>
    /// Lowercase hex SHA-256 of the certificate's SubjectPublicKeyInfo: the
    /// same function as backend/.../TlsPin.cs, so a pin taken here reads exactly
    /// like one the console logged.
    /// </summary>
    public static string SpkiSha256(X509Certificate certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        // The hash covers the public key alone, so a certificate reissued over the same key still
        // matches the pin.
        static string Of(X509Certificate2 d) =>
            Convert.ToHexStringLower(SHA256.HashData(d.PublicKey.ExportSubjectPublicKeyInfo()));
        if (certificate is X509Certificate2 typed)
        {
            return Of(typed);
        }
        // A certificate given only as the base type is loaded again from its raw bytes to reach
        // its public key, and the copy is disposed here.
        using var loaded = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
        return Of(loaded);
    }

    /// <summary>
    /// Would this certificate be the one the gateway meant: its SPKI hash equal
    /// to the pin, in a fixed-time comparison of the 64 characters, so the
    /// timing of a refusal carries nothing about how much of a guess was right.
    /// A certificate that cannot be read is a refusal.
    /// </summary>
    public static bool Matches(X509Certificate? certificate, string? pin)
    {
        // A missing certificate, or a pin that is not 64 hex characters, is refused before any
        // hashing.
        if (certificate is null || !IsPin(pin))
        {
            return false;
        }
        string hash;
        try
        {
            hash = SpkiSha256(certificate);
        }
        catch (CryptographicException)
        {
            // A certificate that cannot be parsed counts as a mismatch rather than an exception
            // escaping the TLS callback.
            return false;
        }
        // The pin is lowered to match the lowercase hash; both are 64 ASCII bytes by this point,
        // so the comparison runs over equal lengths.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(hash),
            Encoding.ASCII.GetBytes(pin!.ToLowerInvariant()));
    }

    /// <summary>
    /// The validation callback for the station's session: it decides the pin
    /// and nothing else. <paramref name="witness"/> records the two outcomes so
    /// the caller can tell the operator that a refusal was the pin's.
    /// </summary>
    public static RemoteCertificateValidationCallback Callback(string pin, PamPinWitness witness) =>
        (_, certificate, _, _) =>
        {
            var accepted = Matches(certificate, pin);
            // Flags are only ever set to true here, so once a handshake has gone either way, a
            // later one cannot clear it.
            if (accepted) witness.Accepted = true; else witness.Refused = true;
            return accepted;
        };
}

/// <summary>
/// A validation callback's own account of how the handshake ended, carried out
/// of the station. The flags latch: once set, they stay set.
/// </summary>
internal sealed class PamPinWitness
{
    /// <summary>
    /// The flags are volatile because the callback may set them on the TLS thread while another
    /// thread reads them.
    /// </summary>
    private volatile bool _accepted;
    private volatile bool _refused;

    public bool Accepted { get => _accepted; set => _accepted = value; }
    public bool Refused { get => _refused; set => _refused = value; }
}

/// <summary>
/// The gateway's reply to a VNC ticket: its user and its password. The password
/// is never logged (cert-trust.md), so <see cref="ToString"/> masks it.
/// </summary>
public sealed class PamVncCredentials
{
    public PamVncCredentials(string user, string ticket, string spkiSha256)
    {
        // A null user or ticket becomes empty; a null hash is kept as it is.
        User = user ?? "";
        Ticket = ticket ?? "";
        SpkiSha256 = spkiSha256;
    }

    public string User { get; }
    public string SpkiSha256 { get; }

    internal string Ticket { get; }

    public override string ToString() =>
        $"{nameof(PamVncCredentials)} {{ {nameof(User)} = {User}, {nameof(Ticket)} = ***, {nameof(SpkiSha256)} = {SpkiSha256} }}";
}

/// <summary>
/// The gateway answered over TLS with a certificate that is not the pinned one.
/// The name is the one a catch needs to single the case out, as with
/// <see cref="PamGatewayUnavailableException"/>.
/// </summary>
public sealed class PamGatewayPinRefusedException : Exception
{
    public PamGatewayPinRefusedException(Exception? inner)
        : base(PamErrorText.For("tls.changed"), inner)
    {
    }
}
