using System;

namespace TerminalManager.Services;

/// <summary>
/// Which provider a cloud-backed database syncs under: the one saved at
/// sign-in, or the server's answer when nothing was saved.
/// </summary>
public static class CloudSessionProvider
{
    /// <summary>No provider was saved at sign-in, so the server has to say
    /// which kind this database is.</summary>
    public static bool NeedsServerLookup(string savedAtSignIn)
        => string.IsNullOrWhiteSpace(savedAtSignIn);

    /// <summary>The provider saved at sign-in if there is one, otherwise the
    /// server's, trimmed and lower-cased.</summary>
    public static string Effective(string savedAtSignIn, string fromServer)
    {
        // A saved provider wins even when the server disagrees; whitespace-only counts as nothing
        // saved.
        var p = !NeedsServerLookup(savedAtSignIn) ? savedAtSignIn : fromServer;
        // A null from the server yields an empty string, so callers never see null.
        return (p ?? "").Trim().ToLowerInvariant();
    }
}
