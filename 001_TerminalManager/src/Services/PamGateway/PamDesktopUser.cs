using TerminalManager.Models;

namespace TerminalManager.Services.PamGateway;

/// <summary>
/// The in-memory account for a desktop-signed PAM request. An empty hash, a fresh salt and the false
/// admin/edit/reveal flags are structural: such a request has no local app role, and may only view
/// connections.
/// </summary>
public static class PamDesktopUser
{
    /// <summary>
    /// A new salt comes from every call, while the hash stays empty, so no password check can
    /// succeed for this user.
    /// </summary>
    public static AppUser For(string login) => new()
    {
        Username = login,
        Salt = AuthService.GenerateSalt(),
        PasswordHash = "",
        IsAdmin = false,
        CanEdit = false,
        CanRevealPasswords = false,
        CanManageSnippets = false,
        AiEnabled = false,
        MustChangePassword = false,
        AllowedGroups = null,
        Permissions =
        [
            new AccessPermission
            {
                // The only permission is viewing connections on every path; edit and reveal are
                // false.
                Scope = "connections", Path = "*",
                CanView = true, CanEdit = false, CanRevealPasswords = false,
            },
        ],
    };
}
