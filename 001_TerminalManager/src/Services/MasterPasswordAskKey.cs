using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>
/// The key under which a profile remembers that the master-password question was shown:
/// the profile's identity (in the cloud, its database id), and none in the PAM gateway mode.
/// </summary>
public static class MasterPasswordAskKey
{
    /// <summary>
    /// Trimming the trailing '|' left by the empty suffix gives the bare identity string.
    /// </summary>
    public static string? For(AppSettings s) =>
        s.IsPamGatewayMode
            ? null
            : ProfilePaths.IdentityFor(s, "").TrimEnd('|');

    public static bool Shown(AppSettings s) =>
        For(s) is { } id && s.MasterPasswordAskOwnerShownFor is { } shown
        && shown.Contains(id, StringComparer.Ordinal);

    /// <summary>In memory only; the caller saves. True when the key is usable.</summary>
    public static bool Mark(AppSettings s)
    {
        if (For(s) is not { } id) return false;
        // The list is created on first use; an existing entry is not added twice.
        s.MasterPasswordAskOwnerShownFor ??= [];
        if (!s.MasterPasswordAskOwnerShownFor.Contains(id, StringComparer.Ordinal))
            s.MasterPasswordAskOwnerShownFor.Add(id);
        return true;
    }
}
