using System;
using TerminalManager.Models;
using TerminalManager.Views;

namespace TerminalManager.Services;

public static class CloudSignInUser
{
    public static AppUser Ensure(DatabaseService db, string email,
        BraromexCloudDatabaseInfo? cloudDb)
    {
        // A blank email still gets a usable login name, so the user row always has a username.
        var login = string.IsNullOrWhiteSpace(email) ? "cloud-user" : email.Trim();
        // Owner implies admin here, so an owner always gets edit and reveal rights too.
        var owner = cloudDb != null && CloudAccessRights.IsOwnerRole(cloudDb.Role);
        var admin = owner || cloudDb != null && string.Equals(cloudDb.Role, "admin",
            StringComparison.OrdinalIgnoreCase);
        var canEdit = admin || (cloudDb?.CanEdit ?? false);
        var canReveal = admin || (cloudDb?.CanRevealPasswords ?? false);

        if (db.IsCloud)
        {
            // The portal's catalog access is applied on top of these defaults;
            // if that fails, the defaults stand.
            var cloudUser = new AppUser
            {
                Username = login,
                Salt = AuthService.GenerateSalt(),
                PasswordHash = "",
                IsAdmin = admin,
                IsCloudOwner = owner,
                CanEdit = canEdit,
                CanRevealPasswords = canReveal,
                MustChangePassword = false,
                AllowedGroups = null,
                Permissions = CloudAccessRights.BuildCloudPermissions(admin, canEdit, canReveal),
            };
            try
            {
                db.ApplyCloudAccessTo(cloudUser);
                // Reapplied after the catalog access, which may have lowered IsAdmin; an owner
                // stays admin.
                cloudUser.IsAdmin |= owner;
            }
            catch (Exception ex)
            {
                AppLog.Write("cloud", "catalog access not applied at sign-in: " + ex.Message);
            }

            return cloudUser;
        }

        // A local user who already exists keeps their own rights unless the portal now makes them
        // admin, and then they are raised to full rights; rights are never lowered here.
        var existing = db.GetUserByUsername(login);
        if (existing != null)
        {
            if (admin)
            {
                existing.IsAdmin = true;
                existing.CanEdit = true;
                existing.CanRevealPasswords = true;
                existing.AllowedGroups = null;
                existing.Permissions = LocalRowPermissions(true, true, true);
                db.UpdateUser(existing);
            }

            return existing;
        }

        var u = new AppUser
        {
            Username = login,
            Salt = AuthService.GenerateSalt(),
            IsAdmin = admin,
            CanEdit = canEdit,
            CanRevealPasswords = canReveal,
            MustChangePassword = false,
            AllowedGroups = null,
            Permissions = LocalRowPermissions(admin, canEdit, canReveal),
        };
        // The hash is of a random value, so the row has no known local password; sign-in for it
        // goes through the portal or the offline cache.
        u.PasswordHash = AuthService.HashPassword(u.Salt, Guid.NewGuid().ToString("N"));
        db.InsertUser(u);

        return u;
    }

    /// <summary>
    /// Sign in to a bound database from its cached records when the portal
    /// cannot be reached. Answers null when no database is bound, nothing has
    /// been cached yet, or the cached user does not accept the password.
    /// </summary>
    internal static (DatabaseService, AppUser)? OpenOffline(AppSettings settings, string login, string password)
    {
        if (settings.BraromexCloudDatabaseId <= 0)
            return null;

        // The store key comes from the database id, so each bound database has its own cache and
        // sync engine.
        var source = $"bursucloud:{settings.BraromexCloudDatabaseId}";
        var vault = OfflineCacheStore.For(source);
        // Without a cached catalog there is nothing to open offline, so the password is not even
        // checked.
        if (vault.GetCatalogJson() == null)
            return null;
        if (vault.VerifyProgramUserOffline(login, password) == null)
            return null;

        // Marked offline before the database opens, so the engine does not try the portal during
        // setup.
        SyncEngine.For(source).NoteOffline();
        DatabaseService db;
        try
        {
            db = new DatabaseService(settings);
            if (string.IsNullOrWhiteSpace(settings.GetBraromexCloudApiToken()))
                AppLog.Write("sync", "offline sign-in without a portal session: " + source
                    + " (nothing is sent to the portal until an online sign-in)");
            // Access as the last online sign-in left it; without a cached row
            // the user is an ordinary member.
            var cloudDb = MainWindow.OfflineCloudDbInfo(settings, db)
                          ?? new BraromexCloudDatabaseInfo(settings.BraromexCloudDatabaseId,
                              settings.BraromexCloudDatabaseLabel ?? "", "",
                              settings.BraromexCloudDatabaseHandle, "active", null,
                              "member", false, false);
            var user = Ensure(db, login, cloudDb);
            return (db, user);
        }
        catch
        {
            // Any failure after the engine was marked offline resets the store before rethrowing,
            // so a later sign-in starts clean.
            LeaveNoEngineBehind();
            throw;
        }
    }

    /// <summary>Resets the offline store after a failed sign-in; a failure
    /// to reset is only logged.</summary>
    internal static void LeaveNoEngineBehind()
    {
        try { OfflineCacheStore.ResetForProfileSwitch(); }
        catch (Exception ex) { AppLog.Write("sync", "detach after a failed sign-in: " + ex.GetType().Name); }
    }

    /// <summary>The log line for a failed offline sign-in; only an
    /// <see cref="InvalidOperationException"/> adds its message.</summary>
    internal static string OfflineSignInFailureLine(Exception ex)
        => "offline password sign-in failed: " + ex.GetType().Name
           + (ex is InvalidOperationException ? ": " + ex.Message : "");

    /// <summary>
    /// Permissions for a local user row: an admin needs none; anyone else may
    /// view all connections, and all credentials when allowed to reveal
    /// passwords.
    /// </summary>
    private static System.Collections.Generic.List<AccessPermission> LocalRowPermissions(
        bool isAdmin, bool canEdit, bool canReveal)
    {
        // An admin's access comes from IsAdmin, so an empty list means no restriction rather than
        // no access.
        if (isAdmin)
            return new();
        var p = new System.Collections.Generic.List<AccessPermission>
        {
            new()
            {
                Scope = "connections",
                Path = "*",
                CanView = true,
                CanEdit = canEdit,
                CanRevealPasswords = canReveal
            }
        };
        // The credentials row is added only when revealing is allowed; otherwise credentials get
        // no row.
        if (canReveal)
            p.Add(new AccessPermission
            {
                Scope = "credentials",
                Path = "*",
                CanView = true,
                CanEdit = canEdit,
                CanRevealPasswords = true
            });
        return p;
    }
}
