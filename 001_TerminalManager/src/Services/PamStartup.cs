using System;
using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>
/// The decisions around the startup hand-off to the PAM gateway, out
/// of the form so they are testable.
/// </summary>
internal static class PamStartup
{
    /// <summary>The saved ticket has run out, or no end is recorded for it: the gateway no longer recognises the app, and every request would fail the same way.</summary>
    public static bool TokenHasEnded(AppSettings s, DateTimeOffset now) =>
        s.IsPamGatewayMode && !string.IsNullOrEmpty(s.PamGatewayToken)
            && (s.PamGatewayTokenExpiresUtc is { } until ? until <= now : true);

    /// <summary>
    /// The ticket is worth loading again: PAM mode, the ticket present and
    /// not expired, its end recorded, and a login was typed.
    /// </summary>
    public static bool CanResume(AppSettings s, DateTimeOffset now) =>
        s.IsPamGatewayMode && !TokenHasEnded(s, now)
        && s.PamGatewayTokenExpiresUtc is not null
        && s.GetPamGatewayToken() is not null
        && !string.IsNullOrWhiteSpace(s.PamGatewayLogin);
}
