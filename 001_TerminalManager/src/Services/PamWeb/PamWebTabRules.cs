/*
 * Stateless decision helpers for a gateway web tab: which navigations it may make, which keys open
 * developer tools, which menu items and downloads the server's hints permit, whether a TLS
 * certificate chains to the per-session issuer, and whether an environment variable or WebView2
 * policy would change how the browser is created. The environment and registry are read only
 * through delegates passed to OverridingSetting, and user-facing text comes from
 * LocalizationService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Input;
using TerminalManager.Localization;

namespace TerminalManager.Services.PamWeb;

public static class PamWebTabRules
{
    /// <summary>
    /// Kept with its trailing backslash so a policy name can be appended directly;
    /// OverridingSetting prefixes it with HKLM or HKCU.
    /// </summary>
    public const string PolicyRoot = @"Software\Policies\Microsoft\Edge\WebView2\";

    /// <summary>Only http, https and about:blank; frames also srcdoc, blob and data.</summary>
    public static bool IsAllowedNavigation(string? uri, bool frame)
    {
        if (string.IsNullOrEmpty(uri)) return false;
        if (IsAboutBlank(uri)) return true;
        // Example: data:text/html,... is allowed in a frame but refused as a top-level navigation;
        // javascript: and file: fail the scheme check below either way.
        if (frame
            && (uri.Equals("about:srcdoc", StringComparison.OrdinalIgnoreCase)
                || uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)
                || uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)))
            return true;
        return Uri.TryCreate(uri, UriKind.Absolute, out var u)
            && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
    }

    private static bool IsAboutBlank(string uri) =>
        uri.Equals("about:blank", StringComparison.OrdinalIgnoreCase)
        || uri.StartsWith("about:blank#", StringComparison.OrdinalIgnoreCase)
        || uri.StartsWith("about:blank?", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is F12 alone, Ctrl+Shift with I, J or C, or
    /// Ctrl+U; modifiers must match exactly, so Ctrl+Alt+U does not count.
    /// </summary>
    public static bool IsDevToolsKey(Key key, ModifierKeys modifiers) =>
        key == Key.F12 && modifiers == ModifierKeys.None ||
        modifiers == (ModifierKeys.Control | ModifierKeys.Shift) &&
        (key == Key.I || key == Key.J || key == Key.C) ||
        modifiers == ModifierKeys.Control && key == Key.U;

    /// <summary>
    /// The hint is matched case-sensitively; null or any other value turns both directions off.
    /// </summary>
    public static (bool Out, bool In) Clipboard(string? hint) => hint switch
    {
        "out" => (true, false),
        "in" => (false, true),
        "both" => (true, true),
        _ => (false, false),
    };

    public static bool KeepsMenuItem(string name, string? clipboardHint)
    {
        var (clipOut, clipIn) = Clipboard(clipboardHint);
        // Every menu item other than copy, cut and paste is removed.
        return name switch
        {
            "copy" or "cut" => clipOut,
            "paste" => clipIn,
            _ => false,
        };
    }

    /// <summary>
    /// Case-sensitive; up, null or any other hint allows no downloads.
    /// </summary>
    public static bool DownloadsAllowed(string? filesHint) =>
        filesHint is "down" or "both";

    /// <summary>
    /// Environment variables checked by OverridingSetting; any non-empty one is reported.
    /// </summary>
    public static IReadOnlyList<string> OverridingVariables { get; } =
        [
            "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
            "WEBVIEW2_USER_DATA_FOLDER",
            "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER",
            "WEBVIEW2_RELEASE_CHANNEL_PREFERENCE",
            "WEBVIEW2_CHANNEL_SEARCH_KIND",
            "WEBVIEW2_RELEASE_CHANNELS",
            "WEBVIEW2_PIPE_FOR_SCRIPT_DEBUGGER",
            "WEBVIEW2_WAIT_FOR_SCRIPT_DEBUGGER",
        ];

    /// <summary>
    /// Policy names looked up under PolicyRoot in both HKLM and HKCU.
    /// </summary>
    public static IReadOnlyList<string> OverridingPolicies { get; } =
        [
            "BrowserExecutableFolder",
            "UserDataFolder",
            "AdditionalBrowserArguments",
            "ReleaseChannelPreference",
            "ChannelSearchKind",
            "ReleaseChannels",
            "DowngradeVersion",
        ];


    /// <summary>
    /// Lowercase hex SHA-256 of the DER SubjectPublicKeyInfo, so a certificate reissued with the
    /// same key gives the same value.
    /// </summary>
    public static string SpkiSha256(X509Certificate2 certificate)
    {
        byte[] spki = certificate.PublicKey.ExportSubjectPublicKeyInfo();
        return Convert.ToHexStringLower(SHA256.HashData(spki));
    }

    public static bool CertificateAccepted(
        X509Certificate2 leaf,
        X509Certificate2 sessionCa,
        string sessionCaSpki,
        string? requestUri)
    {
        ArgumentNullException.ThrowIfNull(leaf);
        ArgumentNullException.ThrowIfNull(sessionCa);

        // A missing or relative request URI, or one that is not https or wss, is refused before
        // any certificate work.
        if (!Uri.TryCreate(requestUri, UriKind.Absolute, out var uri))
            return false;
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeWss)
            return false;

        // Brackets around an IPv6 literal are trimmed so MatchesHostname sees the bare address.
        string host = uri.DnsSafeHost.Trim('[', ']');
        if (host.Length == 0) return false;

        try
        {
            // Only our callback-built issuer.
            if (!string.Equals(SpkiSha256(sessionCa), sessionCaSpki,
                               StringComparison.OrdinalIgnoreCase))
                return false;

            // A leaf must not carry the session issuer's own key.
            if (string.Equals(SpkiSha256(leaf), sessionCaSpki,
                              StringComparison.OrdinalIgnoreCase))
                return false;

            // Only the session issuer is trusted, and nothing is fetched.
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(sessionCa);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.DisableCertificateDownloads = true;
            chain.ChainPolicy.VerificationFlags =
                X509VerificationFlags.IgnoreNotTimeValid
                | X509VerificationFlags.IgnoreCtlNotTimeValid
                | X509VerificationFlags.IgnoreNotTimeNested;

            if (!chain.Build(leaf)) return false;

            // Exactly leaf->CA: no intermediates, no UserRoot chaining.
            if (chain.ChainElements.Count != 2) return false;
            // The top element must be the pinned issuer itself, not some other certificate that
            // merely carries its name.
            if (!string.Equals(SpkiSha256(chain.ChainElements[1].Certificate), sessionCaSpki,
                               StringComparison.OrdinalIgnoreCase))
                return false;

            // MatchesHostname compares the request host with the leaf's subject alternative names,
            // or its common name when it has none, including IP addresses.
            return leaf.MatchesHostname(host);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Maps a gateway refusal key to a sentence for the user; unknown keys and null give null.
    /// </summary>
    public static string? BlockedSentence(string? refusalKey) => refusalKey switch
    {
        "web.blocked" => LocalizationService.T(
            "The gateway blocked this address: it is not in the server's list."
        ),
        "denied" => LocalizationService.T(
            "The gateway blocked this request by the server's rules."
        ),
        "path_ambiguous" => LocalizationService.T(
            "The gateway blocked this address: its path can be read two ways."
        ),
        "target_address_refused" => LocalizationService.T(
            "The gateway blocked this address: it leads to a network address the gateway does not connect to."
        ),
        "cert_mismatch" => LocalizationService.T(
            "The gateway blocked this server: its certificate is not the one confirmed for it."
        ),
        "upload_refused" => LocalizationService.T(
            "Uploading files is switched off for this server."
        ),
        "download_refused" => LocalizationService.T(
            "Downloading files is switched off for this server."
        ),
        _ => null,
    };

    /// <summary>
    /// The first variable or policy that changes how the environment is
    /// created, or null when none does.
    /// </summary>
    public static string? OverridingSetting(
        Func<string, string?> variable,
        Func<string, IReadOnlyDictionary<string, string>?> policy,
        IReadOnlyCollection<string> appIds)
    {
        // Variables are checked first, in list order, and the variable's name is returned.
        foreach (var name in OverridingVariables)
            if (!string.IsNullOrEmpty(variable(name))) return name;

        // A policy value counts when it names one of the app ids or "*".
        foreach (var root in new[] { "HKLM", "HKCU" })
        {
            foreach (var name in OverridingPolicies)
            {
                // Example: HKLM\Software\Policies\Microsoft\Edge\WebView2\UserDataFolder, whose
                // values map an app id or * to a setting; a value named app.exe with data counts
                // when appIds contains APP.EXE.
                var key = root + @"\" + PolicyRoot + name;
                var values = policy(key);
                // A missing key is skipped; on a match the whole key path, not the value name, is
                // returned, and HKLM wins over HKCU.
                if (values is null) continue;
                foreach (var (valueName, data) in values)
                    if (!string.IsNullOrEmpty(data)
                        && (valueName == "*" || appIds.Any(id =>
                            string.Equals(id, valueName,
                                          StringComparison.OrdinalIgnoreCase))))
                        return key;
            }
        }
        return null;
    }

    /// <summary>
    /// Whether the setting is a policy key rather than a variable.
    /// </summary>
    public static bool IsPolicyKey(string setting) =>
        setting.StartsWith("HKLM\\", StringComparison.Ordinal)
        || setting.StartsWith("HKCU\\", StringComparison.Ordinal);

    /// <summary>
    /// Picks the policy wording when the setting carries the HKLM or HKCU prefix that
    /// OverridingSetting's keys have, and the variable wording otherwise.
    /// </summary>
    public static string RefusalSentence(string setting) =>
        IsPolicyKey(setting)
            ? LocalizationService.T(
                "The WebView2 policy key {0} is set on this computer. It would change how this tab reaches the network, so the tab was not opened.",
                setting)
            : LocalizationService.T(
                "The variable {0} is set on this computer. It would change how this tab reaches the network, so the tab was not opened.",
                setting);

    /// <summary>Hints that trimmed the menu; empty when neither trimmed it.</summary>
    public static string HintsLine(string? filesHint, string? clipboardHint)
    {
        var parts = new List<string>();
        // At most one clipboard sentence is added, chosen by which directions the hint leaves off.
        var (clipOut, clipIn) = Clipboard(clipboardHint);
        if (!clipOut && !clipIn)
            parts.Add(LocalizationService.T(
                "Copy and paste are off in this tab."));
        else if (!clipOut)
            parts.Add(LocalizationService.T(
                "Copying out of this tab is off."));
        else if (!clipIn)
            parts.Add(LocalizationService.T(
                "Pasting into this tab is off."));

        if (!DownloadsAllowed(filesHint))
            parts.Add(LocalizationService.T(
                "Downloads are off for this server."));
        // Example: hints out and down yield only the paste sentence; null for both yields the
        // copy-and-paste and downloads sentences joined by a space.
        return string.Join(" ", parts);
    }
}
