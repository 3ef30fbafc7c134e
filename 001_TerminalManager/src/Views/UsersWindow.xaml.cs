/*
 * Shows the accounts and user groups of the account database and adds, edits and deletes them. In
 * cloud mode, account changes go to the cloud portal client; otherwise they go to the local
 * database service. Group changes always go to the database service. LoadUsers reads both lists
 * off the UI thread and binds them, and each successful change calls it again so the lists match
 * what is stored. Edits run on copies, so a cancelled dialog leaves the shown rows untouched.
 * Guards stop the database owner, the signed-in account and the last administrator from being
 * removed or losing admin rights.
 */
using System.Windows;
using System.Windows.Input;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Views;

public partial class UsersWindow : Window
{
    /// <summary>
    /// All list reads, every group write and local-mode account writes go through this service.
    /// </summary>
    private readonly DatabaseService _db;
    // Group lists for the account dialog — the dialog shows the
    // connection and the credential groups in separate panes.
    private readonly IEnumerable<string> _availableGroups;
    /// <summary>
    /// Credential group names, kept apart from the connection group names above because the dialog
    /// shows them in their own pane.
    /// </summary>
    private readonly IEnumerable<string> _availableCredentialGroups;
    /// <summary>
    /// Groups the connection pane starts collapsed. This is passed unchanged to every dialog opened
    /// from this window.
    /// </summary>
    private readonly IReadOnlyCollection<string> _collapsed;
    /// <summary>
    /// The same as the field above, for the credential pane.
    /// </summary>
    private readonly IReadOnlyCollection<string> _collapsedCredential;
    /// <summary>
    /// Settings are read once, when the window is created. Cloud mode, the portal address and the
    /// cloud database id all come from this snapshot, so later settings changes take effect only in
    /// a new window.
    /// </summary>
    private readonly AppSettings _settings = SettingsService.Load();
    /// <summary>
    /// The last loaded accounts. They are handed to the group dialog so it can offer members, and
    /// stay empty until the first load finishes.
    /// </summary>
    private List<AppUser> _users = new();
    /// <summary>
    /// The last loaded groups. They are handed to the account dialog, and become an empty list when
    /// the groups cannot be read.
    /// </summary>
    private List<UserGroup> _groups = new();

    public UsersWindow(DatabaseService db, IEnumerable<string> availableGroups,
        IEnumerable<string> availableCredentialGroups,
        IReadOnlyCollection<string>? collapsed = null,
        IReadOnlyCollection<string>? collapsedCredential = null)
    {
        _db = db;
        _availableGroups = availableGroups;
        _availableCredentialGroups = availableCredentialGroups;
        // Missing collapse lists become empty arrays, so the dialogs are never given null.
        _collapsed = collapsed ?? Array.Empty<string>();
        _collapsedCredential = collapsedCredential ?? Array.Empty<string>();
        // The named controls used below exist only after InitializeComponent has run, so this call
        // must stay ahead of them.
        InitializeComponent();
        Icon = AppIcon.Default;
        // Cloud members can only be added in Braromex Cloud mode, so the button
        // and the hint on user kinds only show there.
        AddMemberBtn.Visibility = _settings.IsBraromexCloudMode
            ? Visibility.Visible : Visibility.Collapsed;
        // The hint simply copies the button's visibility, so both follow the same cloud-mode
        // check.
        UserKindsHint.Visibility = AddMemberBtn.Visibility;
        // LoadUsers is async void, so the constructor returns before the lists are filled; the
        // window first shows with empty lists.
        LoadUsers();
    }

    /// <summary>Adds a cloud member from the account dialog opened as a cloud-member account.</summary>
    private async void AddMember_Click(object sender, RoutedEventArgs e)
    {
        UserDialog dlg;
        try
        {
            // The dialog is opened as a cloud-member account with its login field left editable.
            // It gets the loaded groups and the shared collapse lists.
            dlg = new UserDialog(null, _availableGroups, _availableCredentialGroups,
                cloudMember: true, lockLogin: false, groups: _groups,
                collapsed: _collapsed, collapsedCredential: _collapsedCredential)
            { Owner = this };
            // Cancelling, or closing without a result, ends here and nothing is saved.
            if (dlg.ShowDialog() != true || dlg.Result == null) return;
        }
        catch (Exception ex)
        {
            // This catch only covers building and showing the dialog. Save failures have their own
            // catch below, so the message tells the user which step failed.
            AppDialog.Show(LocalizationService.T("Could not open user dialog: {0}", ex.Message), LocalizationService.T("Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        try
        {
            // The list is reloaded only after the member grant has been pushed, so a failed push
            // leaves the current rows on screen.
            await CloudMemberUpsertAsync(dlg.Result);
            LoadUsers();
        }
        catch (Exception ex)
        {
            AppDialog.Show(LocalizationService.T("Could not add member: {0}", ex.Message), LocalizationService.T("Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Runs both reads on the thread pool. Each await resumes on the UI thread, so the bindings
    /// after them are set from the dispatcher. The wait cursor covers the whole load and is cleared
    /// in finally, even when the load fails.
    /// </summary>
    private async void LoadUsers()
    {
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // If the account read throws, everything below is skipped and the previously bound
            // lists stay as they were.
            var users = await Task.Run(() => _db.GetAllUsers());
            // Group reads must never stop the account list from loading — on
            // failure we show "could not be loaded" but keep the account list.
            var groupsUnreadable = false;
            List<UserGroup> groups;
            try { groups = await Task.Run(() => _db.GetAllUserGroups()); }
            catch (Exception ex) { AppLog.Write("users", "user groups could not be loaded: " + ex.Message); groups = new List<UserGroup>(); groupsUnreadable = true; }
            // The notice is set on every load, so a later successful read hides it again.
            GroupsUnreadableText.Visibility = groupsUnreadable ? Visibility.Visible : Visibility.Collapsed;
            _users = users;
            _groups = groups;
            // ToDictionary throws on a duplicate group Id. That exception reaches the outer catch
            // and aborts the whole load, not just the group part.
            var groupNames = groups.ToDictionary(g => g.Id, g => g.Name);
            foreach (var u in users)
            {
                // Group ids with no loaded group, or whose group has an empty name, are dropped.
                // For example, ids [3, 7] where only 3 is loaded, named "Ops", give "Groups: Ops"
                // in the localized format. No matches give an empty line.
                var names = u.GroupIds.Select(id => groupNames.TryGetValue(id, out var n) ? n : null)
                    .Where(n => !string.IsNullOrEmpty(n)).Cast<string>().ToList();
                u.GroupNamesLine = names.Count == 0 ? "" : LocalizationService.T("Groups: {0}", string.Join(", ", names));
            }
            UsersList.ItemsSource = users;
            GroupsList.ItemsSource = groups;
            // The "no groups" text also shows when the groups were unreadable, because that case
            // leaves an empty list.
            NoGroupsText.Visibility = groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Whether the Groups block is shown depends only on the database's support flag, not
            // on whether this load read any groups.
            var groupsVisible = _db.UserGroupsSupported;
            GroupsHeader.Visibility = groupsVisible ? Visibility.Visible : Visibility.Collapsed;
            // Collapse the whole Groups block (heading and the section box) on
            // unsupported databases.
            GroupsSection.Visibility = GroupsHeader.Visibility;
        }
        catch (Exception ex)
        {
            AppDialog.Show(LocalizationService.T("Could not load users: {0}", ex.Message), LocalizationService.T("Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Clearing the override returns the cursor to the normal per-control cursors.
            Mouse.OverrideCursor = null;
        }
    }

    private async void AddUser_Click(object sender, RoutedEventArgs e)
    {
        UserDialog dlg;
        try
        {
            // This is a plain new account: neither cloud-member nor locked-login is requested, so
            // the dialog's defaults apply.
            dlg = new UserDialog(null, _availableGroups, _availableCredentialGroups, groups: _groups,
                collapsed: _collapsed, collapsedCredential: _collapsedCredential) { Owner = this };
            if (dlg.ShowDialog() != true || dlg.Result == null) return;
        }
        catch (Exception ex)
        {
            AppDialog.Show(LocalizationService.T("Could not open user dialog: {0}", ex.Message), LocalizationService.T("Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        try
        {
            // In cloud mode the dialog's plain password goes to the portal with the account.
            // Otherwise the account is inserted locally on the UI thread, without Task.Run.
            if (_settings.IsBraromexCloudMode)
                await CloudUpsertAsync(dlg.Result, dlg.PlainPassword);
            else
                _db.InsertUser(dlg.Result);
            LoadUsers();
        }
        catch (Exception ex)
        {
            AppDialog.Show(LocalizationService.T("Could not add user: {0}", ex.Message), LocalizationService.T("Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Order of checks: the owner is refused, a copy is edited, removing admin rights from the last
    /// administrator is refused, then the save is routed by mode and account kind.
    /// </summary>
    private async void EditUser_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag carries the row's account. Any other Tag means there is no row,
        // so nothing happens.
        if ((sender as FrameworkElement)?.Tag is not AppUser u) return;
        // The owner is refused before any dialog opens, so no changes can be made to it.
        if (u.IsCloudOwner)
        {
            AppDialog.Show(LocalizationService.T("This is the database owner. The owner always has full administrator access and is managed on the cloud portal, so it can't be changed or removed here."),
                LocalizationService.T("Database owner"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Work on a copy — the dialog mutates the user it is given, and a cancelled
        // edit must leave the list showing the stored user.
        var editCopy = new AppUser
        {
            Id = u.Id,
            Username = u.Username,
            PasswordHash = u.PasswordHash,
            Salt = u.Salt,
            IsAdmin = u.IsAdmin,
            IsCloudMember = u.IsCloudMember,
            AllowedGroups = u.AllowedGroups?.ToList(),
            MustChangePassword = u.MustChangePassword,
            CanEdit = u.CanEdit,
            CanRevealPasswords = u.CanRevealPasswords,
            CanManageSnippets = u.CanManageSnippets,
            AiEnabled = u.AiEnabled,
            GroupIds = u.GroupIds.ToList(),
            GroupPermissions = u.GroupPermissions.ToList(),
            GroupCanManageSnippets = u.GroupCanManageSnippets,
            Permissions = u.Permissions.Select(p => new AccessPermission
            {
                Scope = p.Scope,
                Path = p.Path,
                CanView = p.CanView,
                CanEdit = p.CanEdit,
                CanRevealPasswords = p.CanRevealPasswords,
            }).ToList(),
        };
        UserDialog dlg;
        try
        {
            // In cloud mode the login field is locked. Cloud-member mode comes from the stored
            // account, not from the edited copy.
            dlg = new UserDialog(editCopy, _availableGroups, _availableCredentialGroups,
                cloudMember: u.IsCloudMember, lockLogin: _settings.IsBraromexCloudMode, groups: _groups,
                collapsed: _collapsed, collapsedCredential: _collapsedCredential) { Owner = this };
            if (dlg.ShowDialog() != true || dlg.Result == null) return;
        }
        catch (Exception ex)
        {
            AppDialog.Show(LocalizationService.T("Could not open user dialog: {0}", ex.Message), LocalizationService.T("Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (dlg.Result == null) return;
        // This check runs only when the edit takes admin rights away. It counts administrators
        // from a fresh read rather than _users, and that count includes this account. For example,
        // two admins give a count of 2 and the change goes through; one admin gives 1 and the
        // change is refused.
        if (u.IsAdmin && !dlg.Result.IsAdmin)
        {
            int adminCount;
            try { adminCount = (await Task.Run(() => _db.GetAllUsers())).Count(x => x.IsAdmin); }
            catch (Exception ex)
            {
                AppDialog.Show(LocalizationService.T("Could not save user: {0}", ex.Message), LocalizationService.T("Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // A count of zero is also refused, since the fresh read may not agree with the loaded
            // list.
            if (adminCount <= 1)
            {
                AppDialog.Show(LocalizationService.T("This is the last administrator - its admin rights cannot be removed."),
                    LocalizationService.T("Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        try
        {
            // Compared by Id, so renaming your own account in the dialog still counts as editing
            // yourself.
            var isSelf = AuthService.CurrentUser?.Id == u.Id;
            if (_settings.IsBraromexCloudMode && dlg.Result.IsCloudMember)
            {
                // The account is a member of the cloud database itself, so its
                // rights are stored as a member grant on that cloud account —
                // never as a program-user row.
                await CloudMemberUpsertAsync(dlg.Result);
            }
            else if (_settings.IsBraromexCloudMode && !isSelf)
            {
                // Other program users go to the portal. Your own account falls through to the
                // local update below even in cloud mode.
                await CloudUpsertAsync(dlg.Result, dlg.PlainPassword);
            }
            else
            {
                // When you edit your own account, the session is then renewed with the stored row
                // read back by the new username, so your new rights take effect at once. If that
                // read returns null, the dialog result is used.
                await Task.Run(() => _db.UpdateUser(dlg.Result));
                if (isSelf)
                    AuthService.Login(await Task.Run(() => _db.GetUserByUsername(dlg.Result.Username)) ?? dlg.Result);
            }
            // The list reloads only after the save finished without throwing.
            LoadUsers();
        }
        catch (Exception ex)
        {
            AppDialog.Show(LocalizationService.T("Could not save user: {0}", ex.Message), LocalizationService.T("Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // Local login data — remove the local profile of an account on this
    // computer. The account itself and the account database are untouched.
    private void DeleteLocalData_Click(object sender, RoutedEventArgs e)
    {
        // The same Tag convention as the edit handler: no account, no action.
        if ((sender as FrameworkElement)?.Tag is not AppUser u) return;
        // The signed-in check compares usernames ignoring case, because the profile is found by
        // username, not by account Id.
        if (string.Equals(u.Username, AuthService.CurrentUser?.Username, StringComparison.OrdinalIgnoreCase))
        {
            AppDialog.Show(LocalizationService.T("The local data of the account you are signed in with is in use and cannot be removed."),
                LocalizationService.T("Local data"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The same identity is used for the existence check and for the delete, so both look at
        // the same profile.
        var identity = ProfilePaths.IdentityFor(_settings, u.Username);
        // Missing data is reported, not treated as an error, and no confirmation is asked.
        if (!ProfilePaths.ProfileExists(identity, u.Username))
        {
            AppDialog.Show(LocalizationService.T("{0} has no local data on this computer.", u.Username),
                LocalizationService.T("Local data"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Anything but Yes cancels, including closing the prompt.
        if (AppDialog.Show(LocalizationService.T("Remove the local data of {0} from this computer?\n\nTheir settings, trusted hosts, logs and cached data on this computer are deleted. The account and the database are kept.", u.Username),
                LocalizationService.T("Local data"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            // Errors from removing the profile are shown to the user; the account lists are not
            // reloaded, since they are unchanged.
            ProfilePaths.DeleteProfile(identity, u.Username);
            AppDialog.Show(LocalizationService.T("The local data of {0} has been removed from this computer.", u.Username),
                LocalizationService.T("Local data"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppDialog.Show(LocalizationService.T("Could not remove local data: {0}", ex.Message), LocalizationService.T("Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Guards run in this order: owner, own account, last administrator, then the user's
    /// confirmation. Only after all of them does the delete run.
    /// </summary>
    private async void DeleteUser_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not AppUser u) return;
        if (u.IsCloudOwner)
        {
            AppDialog.Show(LocalizationService.T("The database owner can't be removed — it guarantees the database always has an administrator."),
                LocalizationService.T("Database owner"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Compared by Id, the same way the edit handler decides whether you are editing yourself.
        if (u.Id == AuthService.CurrentUser?.Id)
        {
            AppDialog.Show(LocalizationService.T("You cannot delete your own account."),
                LocalizationService.T("Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The count includes this account, so a count of 1 means it is the only administrator.
        if (u.IsAdmin)
        {
            int adminCount;
            try { adminCount = (await Task.Run(() => _db.GetAllUsers())).Count(x => x.IsAdmin); }
            catch (Exception ex)
            {
                AppDialog.Show(LocalizationService.T("Could not delete user: {0}", ex.Message), LocalizationService.T("Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (adminCount <= 1)
            {
                AppDialog.Show(LocalizationService.T("This is the last administrator and cannot be deleted."),
                    LocalizationService.T("Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        if (AppDialog.Show(LocalizationService.T("Delete user \"{0}\"?", u.Username), LocalizationService.T("Confirm"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            // Cloud members are removed as members, other accounts in cloud mode as program users,
            // both by username. In local mode the row is deleted by Id on the UI thread.
            if (_settings.IsBraromexCloudMode && u.IsCloudMember)
                await CloudClient().DeleteMemberAsync(_settings.BraromexCloudDatabaseId, u.Username);
            else if (_settings.IsBraromexCloudMode)
                await CloudClient().DeleteProgramUserAsync(_settings.BraromexCloudDatabaseId, u.Username);
            else
                _db.DeleteUser(u.Id);
            // This runs only when the delete call did not throw.
            LoadUsers();
        }
        catch (Exception ex)
        {
            AppDialog.Show(LocalizationService.T("Could not delete user: {0}", ex.Message), LocalizationService.T("Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ---- User groups ----

    private async void AddGroup_Click(object sender, RoutedEventArgs e)
    {
        UserDialog dlg;
        try
        {
            // The group dialog gets the loaded accounts so members can be picked. Before the first
            // load that list is empty.
            dlg = UserDialog.ForGroup(null, _availableGroups, _availableCredentialGroups, _users, _collapsed, _collapsedCredential);
            dlg.Owner = this;
            // Only a confirmed dialog with a group result goes on to the save.
            if (dlg.ShowDialog() != true || dlg.GroupResult == null) return;
        }
        catch (Exception ex)
        {
            AppDialog.Show(LocalizationService.T("Could not open user dialog: {0}", ex.Message), LocalizationService.T("Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // New and edited groups share one save path; SaveGroupAsync reports its own errors.
        await SaveGroupAsync(dlg.GroupResult);
    }

    private async void EditGroup_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not UserGroup g) return;
        // Edit a copy — a cancelled edit must not leave the group shown in the
        // list mutated (same pattern as the user dialog above).
        var editCopy = CloneForEdit(g);
        UserDialog dlg;
        try
        {
            // The copy, not the listed group, is edited, so the row stays unchanged until the
            // reload after saving.
            dlg = UserDialog.ForGroup(editCopy, _availableGroups, _availableCredentialGroups, _users, _collapsed, _collapsedCredential);
            dlg.Owner = this;
            if (dlg.ShowDialog() != true || dlg.GroupResult == null) return;
        }
        catch (Exception ex)
        {
            AppDialog.Show(LocalizationService.T("Could not open user dialog: {0}", ex.Message), LocalizationService.T("Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        await SaveGroupAsync(dlg.GroupResult);
    }

    /// <summary>Deep-enough copy of a group for the edit dialog so a cancel leaves the
    /// original untouched.</summary>
    internal static UserGroup CloneForEdit(UserGroup g) => new()
    {
        Id = g.Id,
        Version = g.Version,
        Name = g.Name,
        Description = g.Description,
        CanManageSnippets = g.CanManageSnippets,
        Permissions = g.Permissions.Select(p => new AccessPermission
        {
            Scope = p.Scope,
            Path = p.Path,
            CanView = p.CanView,
            CanEdit = p.CanEdit,
            CanRevealPasswords = p.CanRevealPasswords,
        }).ToList(),
        UserIds = g.UserIds.ToList(),
        MemberEmails = g.MemberEmails.ToList(),
    };

    /// <summary>
    /// Saves through the database service off the UI thread. It reloads on success; on failure it
    /// shows the error and leaves the lists as they were.
    /// </summary>
    private async Task SaveGroupAsync(UserGroup group)
    {
        try
        {
            // The same call serves new and existing groups, so the group passed in alone decides
            // what is stored.
            await Task.Run(() => _db.SaveUserGroup(group));
            LoadUsers();
        }
        catch (Exception ex)
        {
            AppDialog.Show(LocalizationService.T("Could not save group: {0}", ex.Message), LocalizationService.T("Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void DeleteGroup_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not UserGroup g) return;
        // The prompt tells the user that members keep only the rights granted to them directly.
        if (AppDialog.Show(LocalizationService.T("Delete group \"{0}\"? Its members keep only the rights granted to them directly.", g.Name),
                LocalizationService.T("Confirm"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            // Deletes by Id off the UI thread, then reloads so both lists drop the group.
            await Task.Run(() => _db.DeleteUserGroup(g.Id));
            LoadUsers();
        }
        catch (Exception ex)
        {
            AppDialog.Show(LocalizationService.T("Could not delete group: {0}", ex.Message), LocalizationService.T("Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>The cloud portal API client, authenticated with the saved sign-in token.</summary>
    private BraromexCloudAccountClient CloudClient() => new(_settings.BraromexCloudPortalUrl, _settings.GetBraromexCloudApiToken());

    /// <summary>Pushes a program-user's password + permissions to the cloud database
    /// (an empty password is sent when <paramref name="plainPassword"/> is null).</summary>
    private async Task CloudUpsertAsync(AppUser user, string? plainPassword)
    {
        // A missing permission list is treated as empty. A "credentials" scope maps to "cred" and
        // any other scope to "conn"; a path of "*" sets wildcard, and CanView sets both view and
        // connect. For example, credentials, "*", view only gives cred, name "*", wildcard true,
        // view and connect true, update and show false.
        var permissions = (user.Permissions ?? new List<AccessPermission>()).Select(p => new
        {
            type = p.Scope == "credentials" ? "cred" : "conn",
            name = p.Path, wildcard = p.Path == "*", view = p.CanView, update = p.CanEdit,
            connect = p.CanView, show = p.CanRevealPasswords,
        }).ToArray();
        // The role is "admin" or "member" from the admin flag, and a null password is sent as an
        // empty string. Group ids are sent as an array copy.
        await CloudClient().UpsertProgramUserAsync(_settings.BraromexCloudDatabaseId, new
        {
            username = user.Username,
            password = plainPassword ?? "",
            role = user.IsAdmin ? "admin" : "member",
            update = user.CanEdit,
            showPasswords = user.CanRevealPasswords,
            sendSnippets = user.CanManageSnippets,
            enableAi = user.AiEnabled,
            permissions,
            groupIds = user.GroupIds.ToArray(),
        });
    }

    /// <summary>Editing a member of the cloud database itself: their role and rights
    /// are pushed as a member grant to that cloud account, never as a program-user
    /// row.</summary>
    private async Task CloudMemberUpsertAsync(AppUser user)
    {
        // The same permission mapping as the program-user push above; a change to one mapping must
        // be repeated in the other.
        var permissions = (user.Permissions ?? new List<AccessPermission>()).Select(p => new
        {
            type = p.Scope == "credentials" ? "cred" : "conn",
            name = p.Path, wildcard = p.Path == "*", view = p.CanView, update = p.CanEdit,
            connect = p.CanView, show = p.CanRevealPasswords,
        }).ToArray();
        // This payload has no password field; it carries only the member's role, rights and groups
        // for the cloud database.
        await CloudClient().UpsertMemberAsync(_settings.BraromexCloudDatabaseId, new
        {
            username = user.Username,
            role = user.IsAdmin ? "admin" : "member",
            update = user.CanEdit,
            showPasswords = user.CanRevealPasswords,
            sendSnippets = user.CanManageSnippets,
            enableAi = user.AiEnabled,
            permissions,
            groupIds = user.GroupIds.ToArray(),
        });
    }

    /// <summary>
    /// Closes the window without saving anything.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
