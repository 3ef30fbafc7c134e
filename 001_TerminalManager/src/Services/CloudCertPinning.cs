using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TerminalManager.Services;

/// <summary>BURSUcloud-endpoint certificate PINNING: the pinned host must present a chain without any TLS policy
/// error in which at least one certificate's SPKI-SHA256 hash is in the published list. Other hosts are
/// accepted when the certificate has no policy error.</summary>
internal static class CloudCertPinning
{
    // SPKI SHA-256 hashes; any element of the presented chain may match.
    private static readonly string[] Pins =
    [
        "C5+lpZ7tcVwmwQIMcRtPbsQtWLABXhQzejna0wHFr8M=",
        "diGVwiVYbubAI3RW4hB9xU8e/CH2GnkuvVFZE8zmgzI=",
        "fk6IOKit1ild5647BH06ujSIq5XbCgqlbYl6ANhhi88=",
        "sCkq5UWXjg+7mKu9lMhhYF5bGLsy7VI/UNW3tccdR7w=",
        "nWN7PSep5XDQdge5zK24CnCRXHr3KvzhKEGxsdqCX9E=",
        "LoMHBotttiDko50Gi13uXW71eIy7LAttI+rYT8wXF4w=",
        "brzvtCELCIZUo4sD/qPX0ccRtPsd3DY6RfmxpOU9oB4=",
        "s/tdAOmUzd8syaTuqfgGvFcn6DzA5Cmb+Vby1ST+U3Y=",
        "K7rZOrXHknnsEhUH8nLL4MZkejquUuIvOIr6tCa0rbo=",
        "bdrBhpj38ffhxpubzkINl0rG+UyossdhcBYj+Zx2fcc=",
        "NYbU7PBwV4y9J67c4guWTki8FJ+uudrXL0a4V4aRcrg=",
        "0Bbh/jEZSKymTy3kTOhsmlHKBB32EDu1KojrP3YfV9c="
    ];

    private const string PinnedHost = "pinned-cloud.example";

    /// <summary>
    /// Redirects are off so a response cannot move the request to a host this callback would judge
    /// differently.
    /// </summary>
    public static HttpClientHandler CreateHandler() => new()
    {
        ServerCertificateCustomValidationCallback = Validate,
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.GZip
    };

    private static bool Validate(HttpRequestMessage request, X509Certificate2? cert,
        X509Chain? chain, SslPolicyErrors errors)
    {
        var host = request.RequestUri?.Host ?? string.Empty;
        // Any host other than the pinned one (the update feed, the support desk, a local portal)
        // is accepted on a clean certificate alone.
        if (!host.Equals(PinnedHost, StringComparison.OrdinalIgnoreCase))
            return errors == SslPolicyErrors.None;
        // Every TLS policy error stays a hard failure for the pinned host.
        if (errors != SslPolicyErrors.None || chain is null) return false;
        // A pin on any element, leaf, intermediate or root, is enough; the chain has already
        // passed normal validation.
        foreach (var element in chain.ChainElements)
            if (Array.IndexOf(Pins, SpkiSha256(element.Certificate)) >= 0)
                return true;
        return false;
    }

    private static string SpkiSha256(X509Certificate2 certificate)
        => Convert.ToBase64String(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));
}
