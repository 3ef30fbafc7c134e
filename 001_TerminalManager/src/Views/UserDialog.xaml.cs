/*
 * Backs a WPF dialog that edits a local user account, a cloud member, or a user group (the group
 * form comes from ForGroup), and produces an AppUser in Result or a UserGroup in GroupResult. Both
 * constructors build two permission trees, one for connections and one for credentials. Each tree
 * starts with a wildcard row and a "General" row with an empty path, followed by folder rows in
 * depth-first order. Every row change is routed to PermissionRowChanged. That handler queues a
 * background recount and, for own-right changes, reruns MarkPartial, which recomputes each
 * folder's base rights and its partly-granted marks. On save, only the rows' own rights become
 * AccessPermission entries, and in cloud mode their number is capped at MaxGrants.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Views;

public partial class UserDialog : Window
{
    /// <summary>
    /// The user being edited, or null when adding one. A null value also makes a password mandatory
    /// on save.
    /// </summary>
    private readonly AppUser? _existing;
    /// <summary>
    /// Handle appended after '@' to compose a login. It is empty in group mode, for cloud members,
    /// and when cloud mode is off or the settings fail to load. EditHandle_Click can replace it.
    /// </summary>
    private string _userHandle;
    private readonly bool _cloudMember;
    private readonly bool _groupMode;
    private readonly UserGroup? _existingGroup;
    /// <summary>
    /// Groups the user may join. Only SetupGroupPicks fills this list. While it is empty,
    /// RecomputeInherited does nothing and saving keeps the existing GroupIds.
    /// </summary>
    private readonly List<UserGroup> _allGroups = new();
    private readonly ObservableCollection<GroupPick> _groupPicks = new();
    private readonly ObservableCollection<MemberPick> _memberPicks = new();
    private readonly ObservableCollection<PermissionRow> _connectionPermissions = new();
    private readonly ObservableCollection<PermissionRow> _credentialPermissions = new();
    /// <summary>
    /// Which tree is shown: "credentials" selects the credential rows and any other value the
    /// connection rows. Counting and expand-all read it.
    /// </summary>
    private string _permScope = "connections";
    /// <summary>
    /// Re-entrancy guard for RecomputePartial, whose row updates raise change events back into this
    /// dialog.
    /// </summary>
    private bool _recomputingPartial;
    /// <summary>
    /// While true, row change events neither count nor recompute. Callers save and restore the old
    /// value rather than clearing it, so an inner bulk step inside an outer one leaves the outer
    /// state intact.
    /// </summary>
    private bool _bulkUpdating;
    /// <summary>
    /// Set while a recount is already queued, so that many row events produce a single count.
    /// </summary>
    private bool _countQueued;
    /// <summary>
    /// Snippet choice remembered while the admin box forces the snippet box on. It is restored when
    /// admin is unticked.
    /// </summary>
    private bool _snippetsBeforeAdmin;
    /// <summary>
    /// Upper limit on saved per-folder grants. TooManyGrants enforces it only in cloud mode.
    /// </summary>
    private const int MaxGrants = 200;
    /// <summary>
    /// Null until the Set password dialog returns a non-empty password. Save reads only this field.
    /// </summary>
    private string? _pendingPassword;

    public AppUser? Result { get; private set; }
    public UserGroup? GroupResult { get; private set; }
    /// <summary>
    /// Password chosen in this dialog. It stays empty for cloud members and when the password was
    /// not changed.
    /// </summary>
    public string PlainPassword { get; private set; } = "";

    /// <summary>
    /// Factory for group mode. The private constructor takes the same values with the existing
    /// group third, and that position is what puts the dialog into group mode.
    /// </summary>
    public static UserDialog ForGroup(
        UserGroup? existing,
        IEnumerable<string> connectionGroups,
        IEnumerable<string> credentialGroups,
        IReadOnlyList<AppUser> candidates,
        IReadOnlyCollection<string>? collapsed = null,
        IReadOnlyCollection<string>? collapsedCredential = null)
    {
        return new UserDialog(connectionGroups, credentialGroups, existing, candidates, collapsed, collapsedCredential);
    }

    /// <summary>
    /// Checkbox item for a group the user can belong to. Name and Hint come straight from the
    /// wrapped group.
    /// </summary>
    private sealed class GroupPick
    {
        public UserGroup Group { get; init; } = new();
        public string Name => Group.Name;
        public string Hint => Group.FoldersDisplay;
        public bool IsChecked { get; set; }
        public override string ToString() => Name;
    }

    /// <summary>
    /// Checkbox item for a group candidate. Cloud members carry UserId 0 and are identified by
    /// Email. Other users are identified by UserId.
    /// </summary>
    private sealed class MemberPick
    {
        public int UserId { get; init; }
        public string Email { get; init; } = "";
        public bool IsCloudMember { get; init; }
        public string Label { get; init; } = "";
        public string Kind { get; init; } = "";
        public bool IsChecked { get; set; }
        public override string ToString() => Label;
    }

    /// <summary>
    /// One folder of one scope in the permission grid. A right is effective when any of three
    /// sources holds it. Own rights are edited and saved. Base rights ("wild") are set by
    /// MarkPartial from the wildcard row and the folders above. Group rights ("grp") are set by
    /// RecomputeInherited from the checked groups. Separate partial flags record rights that only
    /// some subfolders hold, which turns the checkbox indeterminate.
    /// </summary>
    private sealed class PermissionRow : INotifyPropertyChanged
    {
        private bool _isExpanded;
        private bool _ownView;
        private bool _ownEdit;
        private bool _ownReveal;
        /// <summary>
        /// True when own view was switched on only to carry edit or reveal. LowerViewFloor clears
        /// such a view again once nothing needs it.
        /// </summary>
        private bool _viewIsFloor;
        private bool _wildView;
        private bool _wildEdit;
        private bool _wildReveal;
        private bool _grpView;
        private bool _grpEdit;
        private bool _grpReveal;
        private bool _partOwnView;
        private bool _partOwnEdit;
        private bool _partOwnReveal;
        private bool _partGrpView;
        private bool _partGrpEdit;
        private bool _partGrpReveal;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Scope { get; init; } = "connections";
        /// <summary>
        /// "*" for the wildcard row, "" for the General row, otherwise a backslash-separated folder
        /// path.
        /// </summary>
        public string Path { get; init; } = "*";
        public string DisplayName { get; init; } = "";
        public bool IsWildcard { get; init; }
        public bool HasChildren { get; set; }
        public PermissionRow? Parent { get; set; }
        public bool IsStale { get; set; }

        /// <summary>
        /// Counts backslashes. For example, "A\B\C" gives 2, which yields a 32-pixel indent. The
        /// General row's "" gives 0, like the wildcard.
        /// </summary>
        public int Level => Path == "*" ? 0 : Path.Count(c => c == '\\');

        /// <summary>
        /// For "A\B\C" this returns "C". The wildcard and General rows show their DisplayName
        /// instead.
        /// </summary>
        public string LeafName => Path is "*" or "" ? DisplayName : Path.Split('\\').Last();

        public Thickness Indent => new(Level * 16, 0, 0, 0);

        /// <summary>
        /// Only stale rows, which EnsurePermissionRow adds for grants whose folder is not in the
        /// list, show this note.
        /// </summary>
        public string StaleNote => IsStale ? LocalizationService.T("this folder no longer exists") : "";

        public string FolderTip => IsStale
            ? DisplayName + "\n" + LocalizationService.T("This right comes back the moment a folder with this name exists again. Remove it if that is not what you want.")
            : DisplayName;

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                _isExpanded = value;
                Changed();
            }
        }

        /// <summary>
        /// The getter reports the effective right. The setter changes only own view and drops the
        /// floor mark, so a view the user sets survives later edit or reveal removal. Switching
        /// view off when neither base nor group grants it also clears own edit and reveal, because
        /// they cannot stand without view.
        /// </summary>
        public bool CanView
        {
            get => _ownView || _wildView || _grpView;
            set
            {
                _ownView = value;
                _viewIsFloor = false;
                if (!value && !_wildView && !_grpView)
                {
                    _ownEdit = false;
                    _ownReveal = false;
                }

                ChangedAll(
                    nameof(CanView), nameof(CanEdit), nameof(CanRevealPasswords),
                    nameof(ViewCheck), nameof(EditCheck), nameof(RevealCheck),
                    nameof(ViewInherited), nameof(EditInherited), nameof(RevealInherited),
                    nameof(ViewInheritedTip), nameof(EditInheritedTip), nameof(RevealInheritedTip),
                    nameof(ViewEditable), nameof(EditEditable), nameof(RevealEditable));
            }
        }

        /// <summary>
        /// Turning edit on also turns own view on. If view was not already own, the view is marked
        /// as a floor. Turning edit off asks LowerViewFloor to remove a floor view. For example, on
        /// an empty row, edit on gives view on (floor), and edit off then gives view off.
        /// </summary>
        public bool CanEdit
        {
            get => _ownEdit || _wildEdit || _grpEdit;
            set
            {
                _ownEdit = value;
                if (value)
                {
                    if (!_ownView)
                    {
                        _viewIsFloor = true;
                    }

                    _ownView = true;
                }
                else
                {
                    LowerViewFloor();
                }

                ChangedAll(
                    nameof(CanEdit), nameof(CanView),
                    nameof(ViewCheck), nameof(EditCheck),
                    nameof(ViewInherited), nameof(EditInherited),
                    nameof(ViewInheritedTip), nameof(EditInheritedTip),
                    nameof(ViewEditable), nameof(EditEditable));
            }
        }

        /// <summary>
        /// Same view-floor rules as CanEdit, applied to password reveal.
        /// </summary>
        public bool CanRevealPasswords
        {
            get => _ownReveal || _wildReveal || _grpReveal;
            set
            {
                _ownReveal = value;
                if (value)
                {
                    if (!_ownView)
                    {
                        _viewIsFloor = true;
                    }

                    _ownView = true;
                }
                else
                {
                    LowerViewFloor();
                }

                ChangedAll(
                    nameof(CanRevealPasswords), nameof(CanView),
                    nameof(ViewCheck), nameof(RevealCheck),
                    nameof(ViewInherited), nameof(RevealInherited),
                    nameof(ViewInheritedTip), nameof(RevealInheritedTip),
                    nameof(ViewEditable), nameof(RevealEditable));
            }
        }

        // View that was only switched on to carry edit or reveal goes again with them.
        private void LowerViewFloor()
        {
            // Any remaining own edit or reveal keeps the floor view. For example, edit sets the
            // floor, reveal is added, and edit is removed: view stays because reveal still needs
            // it.
            if (!_viewIsFloor || _ownEdit || _ownReveal)
            {
                return;
            }

            _ownView = false;
            _viewIsFloor = false;
        }

        /// <summary>
        /// Stores which rights descendants hold, as own rights and as group-only rights. It returns
        /// early when nothing changed. It raises events only for the rights that did change, which
        /// keeps a full MarkPartial pass from flooding the grid.
        /// </summary>
        public void ApplyPartial(bool ownView, bool ownEdit, bool ownReveal, bool grpView, bool grpEdit, bool grpReveal)
        {
            if (_partOwnView == ownView && _partOwnEdit == ownEdit && _partOwnReveal == ownReveal
                && _partGrpView == grpView && _partGrpEdit == grpEdit && _partGrpReveal == grpReveal)
            {
                return;
            }

            var viewChanged = _partOwnView != ownView || _partGrpView != grpView;
            var editChanged = _partOwnEdit != ownEdit || _partGrpEdit != grpEdit;
            var revealChanged = _partOwnReveal != ownReveal || _partGrpReveal != grpReveal;
            _partOwnView = ownView;
            _partOwnEdit = ownEdit;
            _partOwnReveal = ownReveal;
            _partGrpView = grpView;
            _partGrpEdit = grpEdit;
            _partGrpReveal = grpReveal;
            if (viewChanged)
            {
                ChangedAll(nameof(ViewCheck), nameof(ViewPartlyInherited));
            }

            if (editChanged)
            {
                ChangedAll(nameof(EditCheck), nameof(EditPartlyInherited));
            }

            if (revealChanged)
            {
                ChangedAll(nameof(RevealCheck), nameof(RevealPartlyInherited));
            }
        }

        /// <summary>
        /// Three-state box: true when the right is effective, null (indeterminate) when only a
        /// subfolder holds it, false otherwise. When the right comes only from a group, any write
        /// from the box sets own view rather than clearing it, because the group right cannot be
        /// removed on this row.
        /// </summary>
        public bool? ViewCheck
        {
            get => CanView ? true : (_partOwnView || _partGrpView ? null : false);
            set => CanView = value == true || _grpView && !_ownView;
        }

        public bool? EditCheck
        {
            // Same three-state mapping and group rule as ViewCheck, applied to edit.
            get => CanEdit ? true : (_partOwnEdit || _partGrpEdit ? null : false);
            set => CanEdit = value == true || _grpEdit && !_ownEdit;
        }

        public bool? RevealCheck
        {
            // Same three-state mapping and group rule as ViewCheck, applied to reveal.
            get => CanRevealPasswords ? true : (_partOwnReveal || _partGrpReveal ? null : false);
            set => CanRevealPasswords = value == true || _grpReveal && !_ownReveal;
        }

        /// <summary>
        /// True when no effective right exists here and a subfolder's right comes only from a
        /// group, with no own right below.
        /// </summary>
        public bool ViewPartlyInherited => !CanView && !_partOwnView && _partGrpView;
        public bool EditPartlyInherited => !CanEdit && !_partOwnEdit && _partGrpEdit;
        public bool RevealPartlyInherited => !CanRevealPasswords && !_partOwnReveal && _partGrpReveal;

        /// <summary>
        /// Receives the merged rights of the checked groups from RecomputeInherited. It returns
        /// early when nothing changed.
        /// </summary>
        public void ApplyInherited(bool view, bool edit, bool reveal)
        {
            if (_grpView == view && _grpEdit == edit && _grpReveal == reveal)
            {
                return;
            }

            _grpView = view;
            _grpEdit = edit;
            _grpReveal = reveal;
            ChangedAll(
                nameof(CanView), nameof(CanEdit), nameof(CanRevealPasswords),
                nameof(ViewCheck), nameof(EditCheck), nameof(RevealCheck),
                nameof(ViewEditable), nameof(EditEditable), nameof(RevealEditable),
                nameof(ViewInherited), nameof(EditInherited), nameof(RevealInherited),
                nameof(ViewInheritedTip), nameof(EditInheritedTip), nameof(RevealInheritedTip));
        }

        /// <summary>
        /// Counts as inherited only when the row has no own copy. This way an own right shows as
        /// own even if a group also grants it.
        /// </summary>
        public bool ViewInherited => _grpView && !_ownView;
        public bool EditInherited => _grpEdit && !_ownEdit;
        public bool RevealInherited => _grpReveal && !_ownReveal;

        public string? ViewInheritedTip => InheritedTip(ViewInherited, _ownView, _wildView);
        public string? EditInheritedTip => InheritedTip(EditInherited, _ownEdit, _wildEdit);
        public string? RevealInheritedTip => InheritedTip(RevealInherited, _ownReveal, _wildReveal);

        /// <summary>
        /// A group source wins the tip. Otherwise a tip names the folder above as the source when
        /// the base grants the right and the row has no own copy. It returns null when there is
        /// nothing to explain.
        /// </summary>
        private static string? InheritedTip(bool inherited, bool own, bool wild)
        {
            if (inherited)
            {
                return LocalizationService.T("Inherited from group");
            }

            return own || !wild ? null : LocalizationService.T("Granted by a folder above this one");
        }

        /// <summary>
        /// Only these own values are saved (see NormalizePermissionRow) and used as bases by
        /// MarkPartial.
        /// </summary>
        public bool OwnView => _ownView;
        public bool OwnEdit => _ownEdit;
        public bool OwnReveal => _ownReveal;

        /// <summary>
        /// A box locks when the base grants the right and the row has no own copy. With an own copy
        /// it stays editable, so the own grant can still be removed.
        /// </summary>
        public bool ViewEditable => _ownView || !_wildView;
        public bool EditEditable => _ownEdit || !_wildEdit;
        public bool RevealEditable => _ownReveal || !_wildReveal;

        /// <summary>
        /// Sets the base rights. MarkPartial calls it for every folder; RecomputeInherited calls it
        /// once on newly added rows with the wildcard row's effective rights. It returns early when
        /// nothing changed.
        /// </summary>
        public void ApplyWildcard(bool view, bool edit, bool reveal)
        {
            if (_wildView == view && _wildEdit == edit && _wildReveal == reveal)
            {
                return;
            }

            _wildView = view;
            _wildEdit = edit;
            _wildReveal = reveal;
            ChangedAll(
                nameof(CanView), nameof(CanEdit), nameof(CanRevealPasswords),
                nameof(ViewCheck), nameof(EditCheck), nameof(RevealCheck),
                nameof(ViewEditable), nameof(EditEditable), nameof(RevealEditable));
        }

        /// <summary>
        /// Drives the "only granted" filter and the granted count. Changed re-raises it after every
        /// property event.
        /// </summary>
        public bool HasAnyRight => CanView || CanEdit || CanRevealPasswords;

        public override string ToString() => string.IsNullOrEmpty(DisplayName) ? Path : DisplayName;

        private void ChangedAll(params string[] names)
        {
            foreach (var name in names)
            {
                Changed(name);
            }
        }

        /// <summary>
        /// Each notification is followed by one for HasAnyRight, so listeners also see that summary
        /// change whenever any property changes.
        /// </summary>
        private void Changed([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasAnyRight)));
        }
    }

    /// <summary>
    /// Group mode. Rows are built and existing rights loaded before change handlers are attached,
    /// so loading does not trigger a recount per row. RecomputePartial then runs once for the whole
    /// tree.
    /// </summary>
    private UserDialog(
        IEnumerable<string> connectionGroups,
        IEnumerable<string> credentialGroups,
        UserGroup? existing,
        IReadOnlyList<AppUser> candidates,
        IReadOnlyCollection<string>? collapsed = null,
        IReadOnlyCollection<string>? collapsedCredential = null)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        MonitorWorkAreas.CapHeightToMonitor(this);
        _groupMode = true;
        _existingGroup = existing;
        // Group mode has no handle, so ApplyHandleUi hides the handle badge and panel.
        _userHandle = "";
        ApplyHandleUi();
        BuildPermissionRows(_connectionPermissions, "connections", connectionGroups, LocalizationService.T("All connection folders"), includeNoFolder: true, collapsed: collapsed);
        BuildPermissionRows(_credentialPermissions, "credentials", credentialGroups, LocalizationService.T("All credential folders"), includeNoFolder: true, collapsed: collapsedCredential);
        if (existing is not null)
        {
            // Loads the group's own rights through the row setters, so edit or reveal also brings
            // view.
            ApplyPermissionRows(existing.Permissions);
        }

        foreach (var row in _connectionPermissions.Concat(_credentialPermissions))
        {
            row.PropertyChanged += (_, e) => PermissionRowChanged(e);
        }

        // Fills base rights and partial marks for what was just loaded. Handlers were attached
        // before this call, so later edits keep the marks current.
        RecomputePartial();

        ShowScope("connections");
        ShowPasswordState();

        TitleText.Text = existing is null ? LocalizationService.T("Add group") : LocalizationService.T("Edit group");
        SubtitleText.Text = existing is null
            ? LocalizationService.T("Create a group of users that share folder rights.")
            : LocalizationService.T("Change the name, folder rights and members of this group.");
        LoginLabel.Text = LocalizationService.T("Group name");
        UsernameBox.Text = existing?.Name ?? "";
        UsernameBox.MaxLength = 200;
        LoginPreviewText.Visibility = Visibility.Collapsed;
        AdminPanel.Visibility = Visibility.Collapsed;
        AiEnabledCheck.Visibility = Visibility.Collapsed;
        CanManageSnippetsCheck.IsChecked = existing?.CanManageSnippets == true;
        PasswordPanel.Visibility = Visibility.Collapsed;
        DescriptionPanel.Visibility = Visibility.Visible;
        DescriptionBox.Text = existing?.Description ?? "";
        AccessHint.Text = LocalizationService.T("Choose what members of this group can read, edit, or reveal.");
        MembersTab.Visibility = Visibility.Visible;
        // Skips the cloud owner and users without an id unless they are cloud members. Cloud
        // members are matched to the group by email, ignoring case; other users by id.
        foreach (var u in candidates.Where(u => !u.IsCloudOwner && (u.Id > 0 || u.IsCloudMember)))
        {
            _memberPicks.Add(new MemberPick
            {
                UserId = u.IsCloudMember ? 0 : u.Id,
                Email = u.IsCloudMember ? u.Username : "",
                IsCloudMember = u.IsCloudMember,
                Label = u.Username,
                Kind = u.IsCloudMember ? LocalizationService.T("member")
                    : SettingsService.Load().IsBraromexCloudMode ? LocalizationService.T("database user") : "",
                IsChecked = existing is not null && (u.IsCloudMember
                    ? existing.MemberEmails.Contains(u.Username, System.StringComparer.OrdinalIgnoreCase)
                    : existing.UserIds.Contains(u.Id)),
            });
        }
        MembersList.ItemsSource = _memberPicks;
        // An empty candidate list shows the "no members" text instead of an empty box.
        NoMembersText.Visibility = _memberPicks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdatePermissionCount();
    }

    /// <summary>
    /// Does nothing when no groups are offered, which leaves the panel hidden and _allGroups empty.
    /// A null memberOf leaves every group unchecked.
    /// </summary>
    private void SetupGroupPicks(IReadOnlyList<UserGroup>? groups, IReadOnlyList<int>? memberOf)
    {
        if (groups is null || groups.Count == 0)
        {
            return;
        }

        _allGroups.AddRange(groups);
        foreach (var group in groups)
        {
            _groupPicks.Add(new GroupPick { Group = group, IsChecked = memberOf?.Contains(group.Id) == true });
        }

        GroupsList.ItemsSource = _groupPicks;
        GroupsPanel.Visibility = Visibility.Visible;
        // Applies the rights of the groups already checked to the rows.
        RecomputeInherited();
    }

    private void GroupPick_Changed(object sender, RoutedEventArgs e) => RecomputeInherited();

    private List<int> SelectedGroupIds() => _groupPicks.Where(p => p.IsChecked).Select(p => p.Group.Id).ToList();

    /// <summary>
    /// Runs only in user mode with groups offered. It first adds a row for every group grant whose
    /// folder has none. Then, for each row, it ORs the grants of the checked groups that are "*",
    /// equal the row's path, or sit above it; the wildcard row takes only "*" grants. Any group
    /// right counts as view. For example, a group edit on "A" gives row "A\B" inherited view and
    /// edit.
    /// </summary>
    private void RecomputeInherited()
    {
        if (_groupMode || _allGroups.Count == 0)
        {
            return;
        }

        // Closes any open grid row edit before rows change and the view is refreshed.
        EndPermissionEdit();
        var wasBulk = _bulkUpdating;
        _bulkUpdating = true;
        try
        {
            var checkedRights = _groupPicks.Where(p => p.IsChecked)
                .SelectMany(p => p.Group.Permissions).ToList();
            // The two lists are told apart by reference, which gives each grant set its scope.
            foreach (var rows in new[] { _connectionPermissions, _credentialPermissions })
            {
                var scope = ReferenceEquals(rows, _credentialPermissions)
                    ? "credentials"
                    : "connections";
                var merged = checkedRights.Where(p => p.Scope == scope)
                    .Select(p => (Path: NormalizePath(p.Path), p.CanView, p.CanEdit, p.CanRevealPasswords))
                    .ToList();

                // Wildcard and General grants are skipped here because both rows always exist.
                foreach (var grant in merged.Where(p => p.Path is not ("*" or "")))
                {
                    if (rows.Any(r => string.Equals(r.Path, grant.Path, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    EnsurePermissionRow(rows, scope, grant.Path);
                    var added = rows.First(r => string.Equals(r.Path, grant.Path, StringComparison.OrdinalIgnoreCase));
                    // Rows added here did not exist when the constructor attached handlers, so
                    // they get their own handler.
                    added.PropertyChanged += (_, e) => PermissionRowChanged(e);
                    var wildcard = rows.FirstOrDefault(r => r.IsWildcard);
                    if (wildcard is not null)
                    {
                        // Gives the new row the wildcard row's effective rights as its base until
                        // RecomputePartial computes the full base.
                        added.ApplyWildcard(wildcard.CanView, wildcard.CanEdit, wildcard.CanRevealPasswords);
                    }
                }

                foreach (var row in rows)
                {
                    var inherits = false;
                    var edit = false;
                    var reveal = false;
                    foreach (var p in merged)
                    {
                        if (p.Path == "*" || !row.IsWildcard && (string.Equals(row.Path, p.Path,
                                StringComparison.OrdinalIgnoreCase)
                            || row.Path.StartsWith(p.Path + "\\", StringComparison.OrdinalIgnoreCase)))
                        {
                            inherits |= p.CanView || p.CanEdit || p.CanRevealPasswords;
                            edit |= p.CanEdit;
                            reveal |= p.CanRevealPasswords;
                        }
                    }

                    row.ApplyInherited(inherits, edit, reveal);
                }
            }
        }
        finally
        {
            _bulkUpdating = wasBulk;
        }

        // Runs after bulk mode is restored, so the recount it queues is not suppressed.
        RecomputePartial();
        RefreshPermissionView();
    }

    private void PermissionRowChanged(PropertyChangedEventArgs e)
    {
        // Fired per rights change — a fresh count costs a scan of every rights row.
        if (_bulkUpdating)
        {
            return;
        }

        QueuePermissionCount();
        // Base and partial marks depend only on own rights. Other property events, such as expand
        // state, only need the recount.
        if (IsOwnRight(e))
        {
            RecomputePartial();
        }
    }

    /// <summary>
    /// Coalesces bursts of row events into one count at background dispatcher priority. The flag is
    /// cleared before counting, so events raised by the count can queue a new one.
    /// </summary>
    private void QueuePermissionCount()
    {
        if (_countQueued)
        {
            return;
        }

        _countQueued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _countQueued = false;
            UpdatePermissionCount();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private static bool IsOwnRight(PropertyChangedEventArgs e) => e.PropertyName
        is nameof(PermissionRow.CanView) or nameof(PermissionRow.CanEdit) or nameof(PermissionRow.CanRevealPasswords);

    /// <summary>
    /// The guard stops re-entry from row events. Bulk mode mutes those events while MarkPartial
    /// runs. A recount is queued only when this was not called inside another bulk step, because
    /// that outer step refreshes afterwards.
    /// </summary>
    private void RecomputePartial()
    {
        if (_recomputingPartial)
        {
            return;
        }
        _recomputingPartial = true;
        var wasBulk = _bulkUpdating;
        _bulkUpdating = true;
        try
        {
            MarkPartial(_connectionPermissions);
            MarkPartial(_credentialPermissions);
        }
        finally
        {
            _bulkUpdating = wasBulk;
            _recomputingPartial = false;
        }

        if (!wasBulk)
        {
            QueuePermissionCount();
        }
    }

    /// <summary>
    /// Pass one indexes folder rows by path, ignoring case; the first row wins on duplicates, and
    /// the wildcard and General rows are skipped. Pass two sets each row's base. Pass three gathers
    /// what descendants hold. Pass four applies partial marks.
    /// </summary>
    private static void MarkPartial(ObservableCollection<PermissionRow> rows)
    {
        var wildcard = rows.FirstOrDefault(r => r.IsWildcard);
        var own = new Dictionary<string, PermissionRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            if (!row.IsWildcard && row.Path.Length > 0)
            {
                own.TryAdd(row.Path, row);
            }
        }

        // Each folder's effective base: the wildcard floor plus the rights of the folders above it.
        foreach (var row in rows)
        {
            if (row.IsWildcard)
            {
                continue;
            }

            // The base starts from the wildcard row's own rights only. Group rights on "*" are
            // applied separately through ApplyInherited.
            var view = wildcard?.OwnView == true;
            var edit = wildcard?.OwnEdit == true;
            var reveal = wildcard?.OwnReveal == true;
            // Adds own rights of every ancestor that has a row. For example, own edit on "A" gives
            // "A\B\C" a base edit, even if "A\B" has no row.
            foreach (var ancestor in Ancestors(row.Path))
            {
                if (own.TryGetValue(ancestor, out var o))
                {
                    view |= o.OwnView;
                    edit |= o.OwnEdit;
                    reveal |= o.OwnReveal;
                }
            }

            row.ApplyWildcard(view, edit, reveal);
        }

        // A folder reads 'partly granted' when it lacks a right that one of its subfolders holds.
        var upward = new Dictionary<string, (bool view, bool edit, bool reveal)>(StringComparer.OrdinalIgnoreCase);
        var downward = new Dictionary<string, (bool view, bool edit, bool reveal)>(StringComparer.OrdinalIgnoreCase);
        // The wildcard row is partly granted when any folder holds a right it lacks. These two
        // tuples collect own and group-only rights across all folders.
        var wildAny = (view: false, edit: false, reveal: false);
        var wildDown = (view: false, edit: false, reveal: false);
        foreach (var row in rows)
        {
            if (row.IsWildcard)
            {
                continue;
            }

            var o = (view: row.OwnView, edit: row.OwnEdit, reveal: row.OwnReveal);
            // Group-only rights: the Inherited properties are false where an own copy exists, so
            // no right is counted twice.
            var b = (view: row.ViewInherited, edit: row.EditInherited, reveal: row.RevealInherited);
            // Rows holding nothing add nothing, so the ancestor walk is skipped for them.
            if (!(o.view || o.edit || o.reveal || b.view || b.edit || b.reveal))
            {
                continue;
            }

            wildAny = (wildAny.view | o.view, wildAny.edit | o.edit, wildAny.reveal | o.reveal);
            wildDown = (wildDown.view | b.view, wildDown.edit | b.edit, wildDown.reveal | b.reveal);
            // Pushes this row's rights to every ancestor path, including paths without a row.
            // Lookups in pass four ignore those paths.
            foreach (var ancestor in Ancestors(row.Path))
            {
                upward.TryGetValue(ancestor, out var u);
                upward[ancestor] = (u.view | o.view, u.edit | o.edit, u.reveal | o.reveal);
                downward.TryGetValue(ancestor, out var d);
                downward[ancestor] = (d.view | b.view, d.edit | b.edit, d.reveal | b.reveal);
            }
        }

        foreach (var row in rows)
        {
            // The General row has no subfolders, so its partial marks are always cleared.
            if (!row.IsWildcard && row.Path.Length == 0)
            {
                row.ApplyPartial(false, false, false, false, false, false);
                continue;
            }

            // Example: if "A\B" holds own view, then upward["A"] has view, and row "A" without
            // view shows an indeterminate view box.
            var o = row.IsWildcard
                ? wildAny
                : (upward.TryGetValue(row.Path, out var up) ? up : (false, false, false));
            var d = row.IsWildcard
                ? wildDown
                : (downward.TryGetValue(row.Path, out var down) ? down : (false, false, false));
            row.ApplyPartial(o.Item1, o.Item2, o.Item3, d.Item1, d.Item2, d.Item3);
        }
    }

    /// <summary>
    /// Yields each parent path, nearest first. For example, "A\B\C" gives "A\B" then "A". "", "*"
    /// and names without a backslash yield nothing. A leading backslash never produces an empty
    /// path, because the loop stops at index 0.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> Ancestors(string path)
    {
        var slash = path.LastIndexOf('\\');
        while (slash > 0)
        {
            path = path[..slash];
            yield return path;
            slash = path.LastIndexOf('\\');
        }
    }

    /// <summary>
    /// The trimmed name must not be empty. Only own rights with at least one right are saved,
    /// subject to the cloud cap. Id and Version carry over from the edited group, and are 0 and ""
    /// for a new one.
    /// </summary>
    private void SaveGroup()
    {
        var name = UsernameBox.Text.Trim();
        if (name.Length == 0)
        {
            AppDialog.Show(LocalizationService.T("Group name is required."), LocalizationService.T("Validation"), icon: MessageBoxImage.Warning);
            return;
        }

        var permissions = _connectionPermissions.Concat(_credentialPermissions).Select(NormalizePermissionRow).Where(p => p.CanView || p.CanEdit || p.CanRevealPasswords).ToList();
        if (TooManyGrants(permissions))
        {
            return;
        }

        GroupResult = new UserGroup
        {
            Id = _existingGroup?.Id ?? 0,
            Version = _existingGroup?.Version ?? "",
            Name = name,
            Description = DescriptionBox.Text.Trim(),
            CanManageSnippets = CanManageSnippetsCheck.IsChecked == true,
            Permissions = permissions,
            UserIds = GroupMembership.Merge(
                _existingGroup?.UserIds ?? new List<int>(),
                _memberPicks.Where(p => !p.IsCloudMember).Select(p => p.UserId),
                _memberPicks.Where(p => p.IsChecked && !p.IsCloudMember).Select(p => p.UserId)),
            MemberEmails = GroupMembership.Merge(
                _existingGroup?.MemberEmails ?? new List<string>(),
                _memberPicks.Where(p => p.IsCloudMember).Select(p => p.Email),
                _memberPicks.Where(p => p.IsChecked && p.IsCloudMember).Select(p => p.Email),
                StringComparer.OrdinalIgnoreCase),
        };
        DialogResult = true;
    }

    private void PermExpandAll_Click(object sender, RoutedEventArgs e) => SetAllExpanded(true);

    private void PermCollapseAll_Click(object sender, RoutedEventArgs e) => SetAllExpanded(false);

    /// <summary>
    /// Affects only the tree currently shown. The refresh re-filters so that newly opened or closed
    /// branches show or hide.
    /// </summary>
    private void SetAllExpanded(bool expanded)
    {
        foreach (var row in _permScope == "credentials"
            ? _credentialPermissions : _connectionPermissions)
        {
            row.IsExpanded = expanded;
        }

        RefreshPermissionView();
    }

    private void PermFolderToggle_Click(object sender, RoutedEventArgs e)
    {
        // The toggle's DataContext is the row it belongs to. Clicks from other elements are
        // ignored.
        if (sender is FrameworkElement { DataContext: PermissionRow row })
        {
            row.IsExpanded = !row.IsExpanded;
            RefreshPermissionView();
        }
    }

    /// <summary>
    /// Walks the Parent chain. Rows without a parent, such as top-level folders and stale rows with
    /// no listed ancestor, always count as expanded.
    /// </summary>
    private static bool AncestorsExpanded(PermissionRow row)
    {
        for (var p = row.Parent; p is not null; p = p.Parent)
        {
            if (!p.IsExpanded)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Uses the collection's default view and sets the filter on it again at each switch. The view
    /// is refreshed at once, so the new filter applies immediately.
    /// </summary>
    private void ShowScope(string scope)
    {
        _permScope = scope;
        EndPermissionEdit();
        var rows = scope == "credentials" ? _credentialPermissions : _connectionPermissions;
        var view = CollectionViewSource.GetDefaultView(rows);
        view.Filter = PermissionFilter;
        PermissionsGrid.ItemsSource = view;
        RefreshPermissionView();
    }

    /// <summary>
    /// Checks run in this order. The wildcard row always shows. "Only granted" hides rows with no
    /// effective right. A search matches path or display name and ignores collapsed branches.
    /// Otherwise a row shows only if its branch is open, unless "only granted" is on.
    /// </summary>
    private bool PermissionFilter(object item)
    {
        if (item is not PermissionRow row)
        {
            return false;
        }

        if (row.IsWildcard)
        {
            return true;   //* Baseline rights stay visible whatever else is filtered
        }

        if (OnlyGrantedCheck.IsChecked == true && !row.HasAnyRight)
        {
            return false;
        }

        var search = PermSearchBox.Text?.Trim();
        if (!string.IsNullOrEmpty(search))
        {
            return row.Path.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                || row.DisplayName.Contains(search, StringComparison.CurrentCultureIgnoreCase);
        }

        return OnlyGrantedCheck.IsChecked == true || AncestorsExpanded(row);
    }

    /// <summary>
    /// Returns while both lists are empty, as they are before a constructor has built them.
    /// </summary>
    private void ScopeTab_Checked(object sender, RoutedEventArgs e)
    {
        if (_connectionPermissions.Count == 0 && _credentialPermissions.Count == 0)
        {
            return;
        }

        ShowScope(ReferenceEquals(sender, CredScopeTab)
            ? "credentials" : "connections");
    }

    private void PermSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The hint is checked for null before use, so the handler does nothing to it while the
        // hint is not yet assigned.
        if (PermSearchHint is not null)
        {
            PermSearchHint.Visibility = string.IsNullOrEmpty(PermSearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        RefreshPermissionView();
    }

    private void OnlyGranted_Click(object sender, RoutedEventArgs e) => RefreshPermissionView();

    /// <summary>
    /// Commits the current row edit. If the commit fails, the edit is cancelled, so the grid never
    /// stays in edit mode when rows or the view change.
    /// </summary>
    private void EndPermissionEdit()
    {
        if (PermissionsGrid is not null && !PermissionsGrid.CommitEdit(DataGridEditingUnit.Row, true))
        {
            PermissionsGrid.CancelEdit(DataGridEditingUnit.Row);
        }
    }

    /// <summary>
    /// The count is updated only once the grid has a view to refresh.
    /// </summary>
    private void RefreshPermissionView()
    {
        EndPermissionEdit();
        if (PermissionsGrid?.ItemsSource is ICollectionView view)
        {
            view.Refresh();
            UpdatePermissionCount();
        }
    }

    /// <summary>
    /// The count covers the shown tree. Folder rows, General included, count when any right is
    /// effective, plus one when the wildcard row grants any right. The total counts only the
    /// non-wildcard rows.
    /// </summary>
    private void UpdatePermissionCount()
    {
        if (PermCountText is null)
        {
            return;
        }

        var rows = _permScope == "credentials" ? _credentialPermissions : _connectionPermissions;
        var real = rows.Where(r => !r.IsWildcard).ToList();
        var granted = real.Count(r => r.HasAnyRight) + (rows.Any(r => r.IsWildcard && r.HasAnyRight) ? 1 : 0);
        PermCountText.Text = LocalizationService.T("Granted {0} of {1}", granted, real.Count);
        // When nothing is granted, "only granted" is switched off so the grid is not left empty.
        // The nested refresh then finds the box off and does not come back here.
        if (OnlyGrantedCheck.IsChecked == true && granted == 0)
        {
            OnlyGrantedCheck.IsChecked = false;
            RefreshPermissionView();
        }
    }

    /// <summary>
    /// User mode, for a local account or, with cloudMember set, a cloud member. The setup order
    /// mirrors the group constructor. Existing rights are loaded before handlers are attached, then
    /// partial marks are computed, and group picks are set up only after the rows exist.
    /// </summary>
    public UserDialog(
        AppUser? existing,
        IEnumerable<string> connectionGroups,
        IEnumerable<string> credentialGroups,
        bool cloudMember = false,
        bool lockLogin = false,
        IReadOnlyList<UserGroup>? groups = null,
        IReadOnlyCollection<string>? collapsed = null,
        IReadOnlyCollection<string>? collapsedCredential = null)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        MonitorWorkAreas.CapHeightToMonitor(this);
        _existing = existing;
        _cloudMember = cloudMember;
        // Cloud members get no handle, because their login is their email.
        _userHandle = cloudMember ? "" : BuildUserHandle();
        ApplyHandleUi();
        UsernameBox.TextChanged += (_, _) => UpdateLoginPreview();
        BuildPermissionRows(_connectionPermissions, "connections", connectionGroups, LocalizationService.T("All connection folders"), includeNoFolder: true, collapsed: collapsed);
        BuildPermissionRows(_credentialPermissions, "credentials", credentialGroups, LocalizationService.T("All credential folders"), includeNoFolder: true, collapsed: collapsedCredential);
        ApplyExistingPermissions(existing);
        foreach (var row in _connectionPermissions.Concat(_credentialPermissions))
        {
            row.PropertyChanged += (_, e) => PermissionRowChanged(e);
        }

        RecomputePartial();

        ShowScope("connections");
        if (existing is not null)
        {
            TitleText.Text = _cloudMember ? LocalizationService.T("Edit member") : LocalizationService.T("Edit user");
            // Shows the login without the handle suffix. ComposeUsername adds it back on save.
            UsernameBox.Text = DisplayUsername(existing.Username);
            IsAdminCheck.IsChecked = existing.IsAdmin;
            CanManageSnippetsCheck.IsChecked = existing.CanManageSnippets;
            AiEnabledCheck.IsChecked = existing.AiEnabled;
            if (lockLogin && !_cloudMember)
            {
                UsernameBox.IsReadOnly = true;
                UsernameBox.ToolTip = LocalizationService.T("The login of an existing cloud user cannot be changed. Delete the user and create a new one instead.");
            }
        }

        if (_cloudMember)
        {
            if (existing is null)
            {
                TitleText.Text = LocalizationService.T("Add member");
            }

            PasswordPanel.Visibility = Visibility.Collapsed;
            LoginPreviewText.Visibility = Visibility.Collapsed;
            LoginLabel.Text = LocalizationService.T("Member email");
            if (existing is not null)
            {
                UsernameBox.IsReadOnly = true;  //# The email is the member's BURSUcloud identity
            }
        }
        // Starting value for the snippet choice that UpdateSnippetsCheckState restores when admin
        // is unticked.
        _snippetsBeforeAdmin = existing?.CanManageSnippets == true;
        // New accounts start with AI on. For an existing user this repeats the value already set
        // above.
        AiEnabledCheck.IsChecked = existing?.AiEnabled ?? true;
        // Needs the rows built, because RecomputeInherited applies the checked groups' rights to
        // them.
        SetupGroupPicks(groups, existing?.GroupIds);
        UpdateLoginPreview();
        UpdateAccessSection();
        UpdateSnippetsCheckState();
    }

    /// <summary>
    /// Without a handle, the badge and the name-field handle panel are hidden. The edit button
    /// appears only for non-cloud-member accounts in cloud mode.
    /// </summary>
    private void ApplyHandleUi()
    {
        if (string.IsNullOrWhiteSpace(_userHandle))
        {
            HandleBadge.Visibility = Visibility.Collapsed;
            UsernameHandlePanel.Visibility = Visibility.Collapsed;
            return;
        }

        var handle = "@" + _userHandle;
        HandleBadgeText.Text = handle;
        UsernameHandleText.Text = handle;
        EditHandleBtn.Visibility = !_cloudMember && SettingsService.Load().IsBraromexCloudMode
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Order of steps: ask, then trim and lowercase. Then stop if the value is unchanged, validate,
    /// and confirm. Only then is the handle changed remotely and saved locally. The wait cursor is
    /// always reset. Any failure along the way shows its message and leaves the current handle in
    /// place.
    /// </summary>
    private async void EditHandle_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new FolderDialog("Change database handle", "Handle (3-30 chars: lowercase letters, numbers, dash)", _userHandle) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var newHandle = dialog.FolderName.Trim().ToLowerInvariant();
        if (newHandle == _userHandle)
        {
            return;
        }

        // Requires a letter or digit first, then 2 to 29 of letters, digits or dashes, for 3 to 30
        // characters in total. For example, "a-b" passes, while "ab" and "-ab" fail.
        if (!Regex.IsMatch(newHandle, @"^[a-z0-9][a-z0-9-]{2,29}$"))
        {
            AppDialog.Show(LocalizationService.T("Handle must be 3-30 chars: lowercase letters, numbers, dash."), LocalizationService.T("BURSUcloud"), icon: MessageBoxImage.Warning);
            return;
        }

        if (AppDialog.Show(LocalizationService.T("Change the handle to @{0}? All user logins change to name@{0} immediately.", newHandle), LocalizationService.T("BURSUcloud"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            var settings = SettingsService.Load();
            var client = new BraromexCloudAccountClient(settings.BraromexCloudPortalUrl, settings.GetBraromexCloudApiToken());
            await client.SetDatabaseHandleAsync(settings.BraromexCloudDatabaseId, newHandle);
            // Runs only after the remote call succeeded, so a failed remote change leaves the
            // settings untouched.
            SettingsWriteFailures.TryUpdateQuiet(s => s.BraromexCloudDatabaseHandle = newHandle, "the new handle of the database");
            _userHandle = newHandle;
            ApplyHandleUi();
            UpdateLoginPreview();
        }
        catch (Exception ex)
        {
            AppDialog.Show(LocalizationService.T("Could not change the handle:\n{0}", ex.Message), LocalizationService.T("BURSUcloud"), icon: MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// With handle "team", "ann@team" becomes "ann", and "ann@other" stays as it is. The suffix
    /// match ignores case.
    /// </summary>
    private string DisplayUsername(string username)
    {
        if (string.IsNullOrWhiteSpace(_userHandle))
        {
            return username;
        }

        var suffix = "@" + _userHandle;
        return username.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
            ? username[..^suffix.Length]
            : username;
    }

    /// <summary>
    /// With handle "team", "ann" becomes "ann@team". A name that already contains '@' is kept as
    /// typed. An empty name stays empty, so Save's required-name check still fires.
    /// </summary>
    private string ComposeUsername(string username)
    {
        username = username.Trim();
        if (string.IsNullOrWhiteSpace(_userHandle) || username.Length == 0 || username.Contains('@'))
        {
            return username;
        }

        return username + "@" + _userHandle;
    }

    private void UpdateLoginPreview()
    {
        var username = UsernameBox.Text.Trim();
        LoginPreviewText.Text = string.IsNullOrWhiteSpace(username)
            ? LocalizationService.T("Full login will be shown here.")
            : LocalizationService.T("Full login: {0}", ComposeUsername(username));
    }

    /// <summary>
    /// Any failure while loading settings means no handle.
    /// </summary>
    private static string BuildUserHandle()
    {
        try
        {
            var settings = SettingsService.Load();
            return settings.IsBraromexCloudMode
                ? CleanHandle(settings.BraromexCloudDatabaseHandle)
                : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Keeps only letters, digits, '-', '.' and '_' after trimming. For example, " my team! "
    /// becomes "myteam".
    /// </summary>
    private static string CleanHandle(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        return new string(value.Trim().Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_').ToArray());
    }

    /// <summary>
    /// Adds the wildcard row, then the General row, then folders. Folders are normalized,
    /// de-duplicated ignoring case, and stripped of "" and "*". They are added depth-first, so each
    /// child follows its parent.
    /// </summary>
    private static void BuildPermissionRows(
        ObservableCollection<PermissionRow> target,
        string scope,
        IEnumerable<string> groups,
        string allLabel,
        bool includeNoFolder,
        IReadOnlyCollection<string>? collapsed = null)
    {
        target.Add(new PermissionRow { Scope = scope, Path = "*", DisplayName = allLabel, IsWildcard = true });
        if (includeNoFolder)
        {
            target.Add(new PermissionRow { Scope = scope, Path = "", DisplayName = LocalizationService.T("General") });
        }

        var all = groups.Select(NormalizePath).Where(g => g.Length > 0 && g != "*").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Group paths, traversed into nested parent/child groups so subfolders keep their place.
        var childrenByParent = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in all)
        {
            var slash = g.LastIndexOf('\\');
            // Groups each folder under its immediate parent path; top-level folders go under "".
            var parent = slash < 0 ? "" : g[..slash];
            if (!childrenByParent.TryGetValue(parent, out var list))
            {
                childrenByParent[parent] = list = new List<string>();
            }
            list.Add(g);
        }

        var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Dfs(string parent, PermissionRow? parentRow)
        {
            if (!childrenByParent.TryGetValue(parent, out var kids))
            {
                return;
            }

            foreach (var path in kids)
            {
                // The placed set keeps a path from being added twice.
                if (!placed.Add(path))
                {
                    continue;
                }

                var row = new PermissionRow
                {
                    Scope = scope,
                    Path = path,
                    DisplayName = path,
                    Parent = parentRow,
                };
                target.Add(row);
                Dfs(path, row);
            }
        }

        Dfs("", null);
        // A folder whose parent is not in the list is never reached from the root. For example,
        // "A\B" without "A" is appended here at the end, with no Parent.
        foreach (var g in all)
        {
            if (placed.Add(g))
            {
                target.Add(new PermissionRow { Scope = scope, Path = g, DisplayName = g });
            }
        }

        MarkParents(target);
        // With a collapsed list, every folder that has children starts open unless it is listed.
        // Without one, all folders start closed.
        if (collapsed is not null)
        {
            var collapsedSet = new HashSet<string>(collapsed, StringComparer.OrdinalIgnoreCase);
            foreach (var row in target)
            {
                if (row.HasChildren)
                {
                    row.IsExpanded = !collapsedSet.Contains(row.Path);
                }
            }
        }
    }

    /// <summary>
    /// Marks a row as having children when its path is a proper ancestor of any row's path. The
    /// wildcard row is never marked.
    /// </summary>
    private static void MarkParents(IEnumerable<PermissionRow> rows)
    {
        var all = rows.ToList();
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in all)
        {
            //# Every ancestor of a real folder is a parent, whether or not it carries rights of its own.
            var path = row.Path;
            int slash;
            while ((slash = path.LastIndexOf('\\')) > 0)
            {
                path = path[..slash];
                if (!folders.Add(path))
                {
                    break; //# the rest of the chain is already in
                }
            }
        }

        // A folder counts as a parent even when the child between them has no row. For example, a
        // row "A\B\C" marks "A" as well as "A\B".
        foreach (var row in all)
        {
            row.HasChildren = !row.IsWildcard && folders.Contains(row.Path);
        }
    }

    /// <summary>
    /// Finds or adds the row for each grant, adding it as a stale row when the folder is not
    /// listed. The grant is ORed into the row through the setters, so repeated grants for one path
    /// merge and edit or reveal brings view.
    /// </summary>
    private void ApplyPermissionRows(IEnumerable<AccessPermission> permissions)
    {
        foreach (var permission in permissions)
        {
            // Any scope other than "credentials" goes to the connection list.
            var rows = permission.Scope == "credentials" ? _credentialPermissions : _connectionPermissions;
            var path = NormalizePath(permission.Path);
            EnsurePermissionRow(rows, permission.Scope, path);
            if (rows.FirstOrDefault(row => string.Equals(row.Path, path, StringComparison.OrdinalIgnoreCase)) is { } row)
            {
                row.CanView = row.CanView || permission.CanView;
                row.CanEdit = row.CanEdit || permission.CanEdit;
                row.CanRevealPasswords = row.CanRevealPasswords || permission.CanRevealPasswords;
            }
        }
    }

    private void ApplyExistingPermissions(AppUser? existing)
    {
        if (existing is null)
        {
            return;
        }

        ApplyPermissionRows(existing.PermissionsForEditing);
    }

    /// <summary>
    /// Overwrites a row's three own rights through the setters, in view, edit, reveal order.
    /// Nothing happens when no row has that path.
    /// </summary>
    private static void SetPermission(IEnumerable<PermissionRow> rows, string path, bool canView, bool canEdit, bool canReveal)
    {
        var row = rows.FirstOrDefault(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
        if (row is null)
        {
            return;
        }

        row.CanView = canView;
        row.CanEdit = canEdit;
        row.CanRevealPasswords = canReveal;
    }

    /// Adds a grant's row without moving the rows already there, nested under the nearest folder above it that has a row.
    private static void EnsurePermissionRow(ObservableCollection<PermissionRow> rows, string scope, string path)
    {
        // A row for this path already exists, compared ignoring case, so nothing is added.
        if (rows.Any(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Only real folder paths are marked stale. A "*" path becomes a wildcard row, and ""
        // becomes the General row.
        var row = new PermissionRow
        {
            Scope = scope,
            Path = path,
            IsWildcard = path == "*",
            DisplayName = path == "*"
                ? (scope == "credentials" ? LocalizationService.T("All credential folders") : LocalizationService.T("All connection folders"))
                : (path.Length == 0 ? LocalizationService.T("General") : path + " — " + LocalizationService.T("this folder no longer exists")),
            IsStale = path != "*" && path.Length > 0,
        };

        //# Placed after the nearest ancestor that already has a row, or at the end when none has.
        var at = rows.Count;
        // Falls back to no parent and the end of the list when no ancestor has a row.
        PermissionRow? parent = null;
        // Ancestors come nearest first, so the deepest listed folder becomes the parent.
        foreach (var ancestor in Ancestors(path))
        {
            var found = IndexOfPath(rows, ancestor);
            if (found >= 0)
            {
                parent = rows[found];
                at = found + 1;
                // Skips past the ancestor's existing descendants. For example, with rows "A",
                // "A\X", "A\X\Y", inserting "A\B\C" finds "A", steps over both "A\X" rows, and
                // inserts after them with "A" as parent.
                while (at < rows.Count && IsInside(rows[at].Path, ancestor))
                {
                    at++;  //# an older, longer grant may already sit here as a child; it keeps its place
                }

                break;
            }
        }

        row.Parent = parent;
        rows.Insert(at, row);
        for (var p = parent; p is not null; p = p.Parent)
        {
            p.IsExpanded = true;   //# Open the folders above so the new row shows
        }

        // Recomputes HasChildren, since the new row can turn its ancestors into parents.
        MarkParents(rows);
    }

    /// <summary>
    /// Skips the wildcard row, so only folder rows can serve as an ancestor.
    /// </summary>
    private static int IndexOfPath(ObservableCollection<PermissionRow> rows, string path)
    {
        for (var i = 0; i < rows.Count; i++)
        {
            if (!rows[i].IsWildcard && string.Equals(rows[i].Path, path, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// True only for a strict descendant. "A\B" is inside "A", while "AB", "A" and "A\" are not.
    /// </summary>
    private static bool IsInside(string path, string folder) =>
        path.Length > folder.Length + 1 && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
        && path[folder.Length] == '\\';

    private void IsAdmin_Changed(object sender, RoutedEventArgs e)
    {
        UpdateAccessSection();
        UpdateSnippetsCheckState();
    }

    /// <summary>
    /// Hides the access tab for administrators. If that tab was selected, the first tab is selected
    /// instead, so no hidden tab stays in front.
    /// </summary>
    private void UpdateAccessSection()
    {
        var admin = IsAdminCheck.IsChecked == true;
        AccessTab.Visibility = admin ? Visibility.Collapsed : Visibility.Visible;  //# An administrator holds every right, so there is nothing to set here
        if (admin && AccessTab.IsSelected)
        {
            UserTabs.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// When admin is ticked, the current snippet choice is saved only while the box is still
    /// enabled. This keeps a second call from saving the forced value. The box is then forced on
    /// and disabled. Unticking admin re-enables the box and restores the saved choice.
    /// </summary>
    private void UpdateSnippetsCheckState()
    {
        if (IsAdminCheck.IsChecked == true)
        {
            if (CanManageSnippetsCheck.IsEnabled)
            {
                _snippetsBeforeAdmin = CanManageSnippetsCheck.IsChecked == true;
            }

            CanManageSnippetsCheck.IsChecked = true;
            CanManageSnippetsCheck.IsEnabled = false;
            CanManageSnippetsCheck.Opacity = 0.5;
            CanManageSnippetsCheck.ToolTip = LocalizationService.T("Administrators can always manage command snippets.");
        }
        else
        {
            CanManageSnippetsCheck.IsEnabled = true;
            CanManageSnippetsCheck.Opacity = 1.0;
            CanManageSnippetsCheck.ToolTip = null;
            CanManageSnippetsCheck.IsChecked = _snippetsBeforeAdmin;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Group mode has its own validation and result.
        if (_groupMode)
        {
            SaveGroup();
            return;
        }

        // Adds the handle before the empty check, so a blank name is still rejected.
        var username = ComposeUsername(UsernameBox.Text);
        if (string.IsNullOrEmpty(username))
        {
            AppDialog.Show(LocalizationService.T("Username is required."), LocalizationService.T("Validation"), icon: MessageBoxImage.Warning);
            return;
        }

        //# Cloud member rows store the email as the username and carry no password of their own.
        if (_cloudMember)
        {
            SaveCloudMember(username);
            return;
        }

        var password = _pendingPassword ?? "";
        // A new local account needs a password. An existing one may keep its stored hash.
        if (_existing is null && string.IsNullOrEmpty(password))
        {
            AppDialog.Show(LocalizationService.T("Password is required."), LocalizationService.T("Validation"), icon: MessageBoxImage.Warning);
            return;
        }

        var isAdmin = IsAdminCheck.IsChecked == true;
        // Only own rights are saved, as in group mode, and they are saved even for an
        // administrator.
        var permissions = _connectionPermissions.Concat(_credentialPermissions)
            .Select(NormalizePermissionRow)
            .Where(p => p.CanView || p.CanEdit || p.CanRevealPasswords)
            .ToList();
        if (TooManyGrants(permissions))
        {
            return;
        }
        var user = new AppUser
        {
            Id = _existing?.Id ?? 0,
            Username = username,
            IsAdmin = isAdmin,
            Permissions = permissions,
            CanEdit = !isAdmin && permissions.Any(p => p.CanEdit),
            CanRevealPasswords = !isAdmin && permissions.Any(p => p.CanRevealPasswords),
            CanManageSnippets = CanManageSnippetsCheck.IsChecked == true,
            AiEnabled = AiEnabledCheck.IsChecked == true,
            MustChangePassword = _existing?.MustChangePassword == true,
            GroupIds = _allGroups.Count > 0 ? SelectedGroupIds() : (_existing?.GroupIds.ToList() ?? new List<int>()),
        };
        // A new password gets a fresh salt and hash and clears the must-change flag.
        if (!string.IsNullOrEmpty(password))
        {
            user.Salt = AuthService.GenerateSalt();
            user.PasswordHash = AuthService.HashPassword(user.Salt, password);
            user.MustChangePassword = false;
        }
        else
        {
            // _existing cannot be null here, because a new account without a password already
            // returned above.
            user.Salt = _existing!.Salt;
            user.PasswordHash = _existing.PasswordHash;
        }

        // Administrators get null. Other accounts get the connection paths they can view.
        user.AllowedGroups = isAdmin ? null : LegacyAllowedGroups(permissions);
        Result = user;
        PlainPassword = password;
        DialogResult = true;
    }

    private void SaveCloudMember(string email)
    {
        // Requires an '@' in the login, because a cloud member is identified by email.
        if (!email.Contains('@'))
        {
            AppDialog.Show(LocalizationService.T("Enter the member's BURSUcloud account email."), LocalizationService.T("Validation"), icon: MessageBoxImage.Warning);
            return;
        }

        var isAdmin = IsAdminCheck.IsChecked == true;
        var permissions = _connectionPermissions.Concat(_credentialPermissions)
            .Select(NormalizePermissionRow)
            .Where(p => p.CanView || p.CanEdit || p.CanRevealPasswords)
            .ToList();
        if (TooManyGrants(permissions))
        {
            return;
        }
        // Saved without salt, hash or must-change flag, because a member carries no password of
        // its own here.
        var user = new AppUser
        {
            Id = _existing?.Id ?? 0,
            Username = email,
            IsCloudMember = true,
            IsAdmin = isAdmin,
            Permissions = permissions,
            CanEdit = !isAdmin && permissions.Any(p => p.CanEdit),
            CanRevealPasswords = !isAdmin && permissions.Any(p => p.CanRevealPasswords),
            CanManageSnippets = CanManageSnippetsCheck.IsChecked == true,
            AiEnabled = AiEnabledCheck.IsChecked == true,
            GroupIds = _allGroups.Count > 0 ? SelectedGroupIds() : (_existing?.GroupIds.ToList() ?? new List<int>()),
        };
        Result = user;
        PlainPassword = "";
        DialogResult = true;
    }

    /// <summary>
    /// Applies only in cloud mode. Over MaxGrants, for example 201 grants, it shows a warning and
    /// returns true, so the save stops and the dialog stays open for changes.
    /// </summary>
    private static bool TooManyGrants(IReadOnlyCollection<AccessPermission> permissions)
    {
        if (!SettingsService.IsBraromexCloudMode || permissions.Count <= MaxGrants)
        {
            return false;
        }

        AppDialog.Show(
            LocalizationService.T("An account can hold at most {0} per-folder permissions; this one has {1}. Grant a folder higher up instead of each of its subfolders.")
                .Replace("{0}", MaxGrants.ToString()).Replace("{1}", permissions.Count.ToString()),
            LocalizationService.T("Validation"), icon: MessageBoxImage.Warning);
        return true;
    }

    /// <summary>
    /// Saves only own rights, and sets view whenever edit or reveal is own. Base and group rights
    /// are not stored.
    /// </summary>
    private static AccessPermission NormalizePermissionRow(PermissionRow row)
    {
        var view = row.OwnView || row.OwnEdit || row.OwnReveal;
        return new AccessPermission
        {
            Scope = row.Scope,
            Path = NormalizePath(row.Path),
            CanView = view,
            CanEdit = row.OwnEdit,
            CanRevealPasswords = row.OwnReveal,
        };
    }

    /// <summary>
    /// Returns null when a connection view grant covers "*". Otherwise it returns the viewed
    /// connection paths, "" included for the General row; the list is empty when there are none.
    /// </summary>
    private static List<string>? LegacyAllowedGroups(List<AccessPermission> permissions)
    {
        var connectionViewers = permissions.Where(p => p.Scope == "connections" && p.CanView).ToList();
        if (connectionViewers.Any(p => p.Path == "*"))
        {
            return null;
        }

        return connectionViewers.Select(p => p.Path).ToList();
    }

    private static string NormalizePath(string path) => AppUser.NormalizePath(path);

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult already closes a modal window. The explicit Close also covers the
        // case where the dialog was not shown modally.
        DialogResult = false;
        Close();
    }

    private void SetPassword_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling or returning an empty password leaves any earlier pending password in place.
        var dialog = new ChangePasswordDialog(LocalizationService.T("This password lets the account sign in."), 0)
        {
            Owner = this,
            Title = LocalizationService.T("Set password"),
        };
        if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.NewPassword))
        {
            return;
        }

        _pendingPassword = dialog.NewPassword;
        ShowPasswordState();
    }

    private void ShowPasswordState()
    {
        // Shows a note only while a new password is pending.
        PasswordStateText.Text = _pendingPassword is null ? "" : LocalizationService.T("A new password will be saved.");
    }
}
