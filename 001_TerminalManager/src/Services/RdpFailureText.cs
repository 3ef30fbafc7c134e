using System.Globalization;
using System.Text.RegularExpressions;
using TerminalManager.Localization;

namespace TerminalManager.Services;

/// <summary>
/// The message shown when an RDP connection fails: the engine's own text and, where the failure
/// came from checking the server's identity, what made the check refuse it.
/// </summary>
public static class RdpFailureText
{
    /// <summary>
    /// The engine ends its messages with the numeric code in brackets, for example
    /// "... [0x00020008]".
    /// </summary>
    static readonly Regex EngineCode = new(
        @"\[0x([0-9A-Fa-f]{8})\]\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The failure text for an engine error.</summary>
    /// <param name="engineError">The engine's message.</param>
    /// <param name="authLevel">The server authentication the connect ran with: 0 connects without
    /// checking, 1 refuses a server that fails the check, 2 warns.</param>
    /// <param name="unpinnedBehindGateway">Whether the connect went through an RD Gateway to a
    /// computer whose certificate has no pin.</param>
    public static string For(string? engineError, int authLevel, bool unpinnedBehindGateway)
    {
        var text = LocalizationService.T("RDP connection failed:\n{0}", engineError ?? "");
        if (!IsIdentityFailure(engineError)) return text;
        if (unpinnedBehindGateway)
            return text + "\n\n" + LocalizationService.T(
                "The computer behind the RD Gateway has no trusted certificate in this app yet, so its identity could not be checked.");
        if (authLevel == 1)
            return text + "\n\n" + LocalizationService.T(
                "This connection refuses a server whose identity cannot be verified (Server authentication in its RDP settings).");
        return text;
    }

    /// <summary>
    /// Whether the engine failed while setting up the secured channel, where the server's
    /// certificate is checked (code 0x20008). The message is matched on the number rather than on
    /// the text, because the text may be in another language.
    /// </summary>
    internal static bool IsIdentityFailure(string? engineError)
    {
        if (string.IsNullOrWhiteSpace(engineError)) return false;
        var match = EngineCode.Match(engineError.Trim());
        return match.Success
            && uint.Parse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture) == 0x20008;
    }
}
