using System;
using System.Collections.Generic;
using TerminalManager.Models;

namespace TerminalManager.Services;

public static class CloudAccessRights
{
    /// <summary>BURSUcloud's role for the account that OWNS a database. Admin status alone is not ownership.</summary>
    public const string OwnerRole = "owner";

    public static bool IsOwnerRole(string? role)
        => string.Equals(role, OwnerRole, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the signed-in database's user administration may run: the caller must hold admin rights,
    /// and on a BURSUcloud database must also be that database's owner.</summary>
    public static bool CanManageUsers(AppUser user, bool isBraromexCloudDatabase)
        => user?.IsAdmin == true && (!isBraromexCloudDatabase || user.IsCloudOwner);

    public static AppUser PortalAccountRow(string email, BraromexCloudAccess access)
    {
        // With no access info the portal account is treated as a full admin and owner.
        var isAdmin = access == null || access.IsAdmin;
        return new AppUser
        {
            Id = 0, Username = email, PasswordHash = "", Salt = "",
            IsAdmin = isAdmin,
            IsCloudOwner = access == null || IsOwnerRole(access.Role),
            CanEdit = isAdmin || access?.CanEdit == true,
            CanRevealPasswords = isAdmin || access?.CanRevealPasswords == true,
            CanManageSnippets = true, AiEnabled = access?.AiEnabled ?? true, Permissions = new List<AccessPermission>()
        };
    }

    public static void Apply(AppUser user, BraromexCloudAccess access)
    {
        // Admin implies edit and reveal rights regardless of the separate flags.
        var isAdmin = access.IsAdmin;
        var canEdit = isAdmin || access.CanEdit;
        var canReveal = isAdmin || access.CanRevealPasswords;
        user.IsAdmin = isAdmin;
        // A response without Role keeps the local owner value.
        if (!string.IsNullOrWhiteSpace(access.Role))
            user.IsCloudOwner = IsOwnerRole(access.Role);
        user.CanEdit = canEdit;
        user.CanRevealPasswords = canReveal;
        user.AiEnabled = access.AiEnabled ?? true;
        // Cloud rights are not limited by group, so any local group restriction is dropped.
        user.AllowedGroups = null;
        user.Permissions = BuildCloudPermissions(isAdmin, canEdit, canReveal);
    }

    public static List<AccessPermission> BuildCloudPermissions(bool isAdmin, bool canEdit, bool canReveal)
    {
        // An admin gets an empty list, which here means no per-scope limits apply.
        if (isAdmin) return new List<AccessPermission>();
        return new List<AccessPermission>
        {
            new() { Scope = "connections", Path = "*", CanView = true, CanEdit = canEdit, CanRevealPasswords = canReveal },
            new() { Scope = "credentials", Path = "*", CanView = true, CanEdit = canEdit, CanRevealPasswords = canReveal }
        };
    }
}
