/*
 * Holds part of the main window's code-behind: resuming a PAM gateway session from a stored token,
 * hooks for moving secrets, a warning about passwords that cannot be decrypted, and the sidebar's
 * width, label fitting and drag-and-drop. The auto-login path switches profile, reloads settings,
 * resumes a session and refreshes its catalog on a worker thread before signing the PAM user in.
 * Each handled failure goes through PamAutoLoginFailed, which may clear the token and then falls
 * back to the login view. The sidebar width is kept in _sidebarWidth: a grip drag or double click
 * sets and saves it, and HoldSidebarToRoom re-clamps the column to it whenever the main grid's
 * width changes. Strip labels are all shown, the visible cells measured without limits, and the
 * labels hidden again when SidebarLabelsFit says they do not fit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.Ai;
using TerminalManager.Services.PamGateway;
using TerminalManager.ViewModels;

namespace TerminalManager.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The banner is collapsed first, then the account's own PAM requests are opened.
    /// </summary>
    void PamGrantBannerOpen_Click(object sender, RoutedEventArgs e)
    {
        PamGrantBanner.Visibility = Visibility.Collapsed;
        OpenPamMyRequests();
    }

    // Resumes the PAM gateway session from the token stored in the settings,
    // so the account does not have to sign in again.
    async Task<bool> TryDeferredPamAutoLoginAsync(AppSettings settings)
    {
        // The settings object is replaced by a fresh load after the profile switch, so the token,
        // expiry and address read below come from that load rather than from the argument.
        ProfileFiles.SwitchTo(settings, settings.PamGatewayLogin);
        settings = SettingsService.Load();
        var token = settings.GetPamGatewayToken();
        // A missing token, a missing expiry or a gateway address that does not parse each end the
        // attempt and drop the stored token.
        if (token == null || settings.PamGatewayTokenExpiresUtc is not { } until ||
            !PamGatewayAddress.TryParse(settings.PamGatewayUrl, out var gateway, out _))
            return PamAutoLoginFailed(null, forgetToken: true);

        // If Resume returns null, the client is disposed here; once a session exists, only the
        // session is disposed on a later failure.
        var client = PamCalls.NewClient(gateway, PamCertificatePins.Default);
        var session = PamGatewaySession.Resume(client, settings.PamGatewayLogin,
                                               token, until, null);
        if (session == null)
        {
            client.Dispose();
            return PamAutoLoginFailed(null, forgetToken: true);
        }
        session.KeepTokenIn(PamSettingsTokenStore.Instance);

        Exception refusal = null;
        // The catalog refresh runs through Task.Run, off the UI thread; only API, certificate and
        // disposed-object errors are caught, and any other exception reaches the caller.
        try { await Task.Run(() => session.RefreshCatalogAsync()); }
        catch (Exception ex) when (ex is PamApiException or PamCertificateException
                                         or ObjectDisposedException)
        { refusal = ex; }
        if (refusal != null)
        {
            session.Dispose();
            // The log line carries the API code and status, the certificate code, or only the
            // exception type name.
            AppLog.Write("pam", refusal switch
            {
                PamApiException api => $"resume: {api.Code} ({api.Status})",
                PamCertificateException cert => $"resume: {cert.Code}",
                _ => $"resume: {refusal.GetType().Name}"
            });
            // Only a refusal that ends the session costs the token. A failure
            // to reach the gateway is not shown to the user.
            string said = refusal is PamCertificateException bad ? bad.Describe()
                        : refusal is PamApiException { Code: "network" } ||
                          refusal is ObjectDisposedException
                        ? null : refusal.Message;
            // The token is dropped only for an API error flagged EndsTheSession, so a certificate
            // or network failure keeps it for the next attempt.
            return PamAutoLoginFailed(said, refusal is PamApiException
                { EndsTheSession: true });
        }
        // On success the session is made current and the vault locked before the PAM user is
        // logged in, set on the view model and reflected in the window chrome.
        PamGatewaySession.SetCurrent(session);
        VaultService.Lock();
        var user = PamDesktopUser.For(settings.PamGatewayLogin);
        AuthService.Login(user);
        _vm.SetCurrentUser(user);
        ApplyUserChrome(user);
        return true;
    }
    /// <summary>
    /// Returns false so callers can return its result directly; the login view is always shown,
    /// with settings loaded again after any token change.
    /// </summary>
    bool PamAutoLoginFailed(string said, bool forgetToken)
    {
        if (forgetToken)
            SettingsWrite.TryUpdate(s => s.SetPamGatewayToken(null, null), "Sign out");
        if (said != null)
            AppDialog.Show(said, LocalizationService.T("PAM Gateway"), MessageBoxButton.OK,
                MessageBoxImage.Information);
        FallBackToLogin(SettingsService.Load(), false);
        return false;
    }

    internal DatabaseService SecretMoveDatabase => _vm.Db;

    internal void ShowSecretMoveNote(string text)
    {
        // An identical note (ordinal comparison, so two nulls also match) leaves the status bar
        // untouched.
        if (string.Equals(_secretMoveNote, text, StringComparison.Ordinal))
            return;

        _secretMoveNote = text;
        UpdateStatusBar();
    }
    void WarnUnreadablePasswords()
    {
        // The warning is only shown while the same database is still open.
        _unavailableWait?.Dispose();
        _unavailableWait = null;
        var db = _vm.Db;
        if (db == null)
            return;

        // The callback captures this database and ignores counts arriving after another one was
        // opened; work is queued to the window's dispatcher, so the dialog opens on the UI thread.
        _unavailableWait = UnreadableWarningGate.Watch(db, _vm.PasswordsUnreadableOutside,
            count =>
            {
                if (!ReferenceEquals(_vm.Db, db))
                    return;
                ShowUnavailableBox(count);
            },
            work => Dispatcher.BeginInvoke(work),
            null);
    }

    internal void ReloadAfterBackgroundMove()
    {
        var db = _vm.Db;
        // Only a database with IsBraromexCloud set has its cloud catalog invalidated before the
        // view model reloads.
        if (db != null && db.IsBraromexCloud)
            db.InvalidateCloudCatalog();
        _vm.ReloadAfterImport();
    }

    static void ShowUnavailableBox(int unavailableSecrets)
    {
        // A count of zero or less shows nothing.
        if (unavailableSecrets <= 0)
            return;

        // The message holds two forms split by '|', a singular and a plural one, and is passed to
        // N together with the count.
        AppDialog.Show(LocalizationService.N(
            "{0} stored password could not be decrypted.\n\nUsual causes: it was protected with Windows DPAPI on another Windows account or computer, or this database was opened before the master password was entered — reopening it usually resolves that.\n\nIf it stays unreadable, re-enter that password here, or on the original computer enable Settings > Security > Set master password before copying the database.|{0} stored passwords could not be decrypted.\n\nUsual causes: they were protected with Windows DPAPI on another Windows account or computer, or this database was opened before the master password was entered — reopening it usually resolves that.\n\nIf they stay unreadable, re-enter those passwords here, or on the original computer enable Settings > Security > Set master password before copying the database.",
            unavailableSecrets),
            LocalizationService.T("Stored passwords unavailable"),
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    internal void ReloadAfterSecretMove()
    {
        _vm.ReloadDatabase();
    }
    internal async Task<bool> EditSecretRowAsync(SecretRowInfo info)
    {
        // Only the "clients" and "credentials" tables are handled; an unknown table, or an id not
        // found in the loaded list, returns false without opening an editor.
        switch (info.Table)
        {
            case "clients":
            {
                var client = _vm.Clients.FirstOrDefault(x => x.Id == info.Id);
                return client != null && await EditClientAsync(client, info.Slot);
            }
            case "credentials":
            {
                var credential = _vm.Credentials.FirstOrDefault(x => x.Id == info.Id);
                return credential != null && await EditCredentialAsync(credential, info.Slot);
            }
        }

        return false;
    }

    /// <summary>The requested width settled into what the window can give:
    /// never wider than the maximum or than leaves the sessions side its
    /// minimum, never narrower than the sidebar's own minimum.</summary>
    internal static double ClampSidebarWidth(double requested, double windowWidth)
    {
        // An unusable request returns SidebarDefaultWidth as it is, without clamping it to the
        // window.
        if (double.IsNaN(requested) || double.IsInfinity(requested) || requested <= 0)
            return SidebarDefaultWidth;
        var ceiling = Math.Min(SidebarMaxWidth, windowWidth - SessionsMinWidth);
        // The outer Max wins over the ceiling: when windowWidth minus SessionsMinWidth is below
        // SidebarMinWidth, the sidebar still gets its minimum.
        return Math.Max(SidebarMinWidth, Math.Min(requested, ceiling));
    }

    // The space the tree can actually fill: the grid's width, or the window's
    // while the grid has not been laid out yet.
    double SidebarRoom()
    {
        return MainGrid.ActualWidth > 0 ? MainGrid.ActualWidth : ActualWidth;
    }

    internal static void HoldSidebarToRoom(Grid room, ColumnDefinition column,
        Func<double> wanted)
    {
        // wanted is called on every resize, so the latest stored width is used, and height-only
        // changes are ignored.
        room.SizeChanged += (_, e) =>
        {
            if (e.WidthChanged)
                FitSidebarColumn(column, wanted(), e.NewSize.Width);
        };
    }

    static void FitSidebarColumn(ColumnDefinition column, double wanted, double roomWidth)
    {
        // The negated test also rejects a NaN room, and a column already set to an absolute width
        // of zero or less is left as it is by resizes.
        if (!(roomWidth > 0)
            || column.Width.IsAbsolute && column.Width.Value <= 0)
            return;

        var clamped = ClampSidebarWidth(wanted, roomWidth);
        // Re-assigning an identical width is skipped.
        if (column.Width.IsAbsolute && column.Width.Value == clamped)
            return;
        column.Width = new GridLength(clamped);
    }

    /// <summary>Whether a strip of cells still fits its room. A strip of equal
    /// shares is limited by its widest cell, any other by the sum.</summary>
    internal static bool SidebarLabelsFit(double room, IReadOnlyList<double> needs,
                                          bool equalShares)
    {
        // No room to judge, or no cells, counts as fitting, so the labels stay shown.
        if (!(room > 0) || needs.Count == 0)
            return true;
        // The half-unit slack absorbs rounding: with room 200 and equal shares of needs 90 and
        // 101, 101 > 200/2 + 0.5 fails; without equal shares, 191 <= 200.5 fits.
        const double slack = 0.5;
        return equalShares ? needs.Max() <= room / needs.Count + slack
                           : needs.Sum() <= room + slack;
    }

    internal static void WireSidebarGrip(Thumb grip, ColumnDefinition column,
                                         Func<double> pointerX, Func<double> room,
                                         Action<double> given)
    {
        // Start width and pointer position are captured once per drag and shared by the three
        // handlers.
        double startWidth = 0, startX = 0;
        grip.DragStarted += (_, _) =>
        {
            // A column without an absolute width reports its actual one.
            startWidth = column.Width.IsAbsolute ? column.Width.Value : column.ActualWidth;
            startX = pointerX();
        };
        // Each delta rebuilds the width from the start width plus the pointer's travel, then
        // clamps it; for example, start 250 with the pointer moving from 400 to 430 requests 280.
        grip.DragDelta += (_, _) => column.Width =
            new GridLength(ClampSidebarWidth(startWidth + pointerX() - startX, room()));
        grip.DragCompleted += (_, e) =>
        {
            // A canceled drag, or one ending at the width it started with, is not reported, so
            // nothing is saved.
            if (e.Canceled || column.Width.Value == startWidth)
                return;
            given(column.Width.Value);
        };
    }

    void WireSidebarResize()
    {
        // Drags the column, but only saves the width once, when the drag ends.
        WireSidebarGrip(SidebarResizeGrip, SidebarColumn,
            () => Mouse.GetPosition(this).X, SidebarRoom,
            width =>
            {
                // Updating _sidebarWidth makes later grid resizes hold the column at the dragged
                // width.
                _sidebarWidth = width;
                RememberSidebarWidth(width);
            });

        // A double click snaps back to the default width.
        SidebarResizeGrip.MouseDoubleClick += (_, e) =>
        {
            // The unclamped default is stored and saved, while the column gets it clamped to the
            // current room; Handled stops the double click going any further.
            _sidebarWidth = SidebarDefaultWidth;
            SidebarColumn.Width =
                new GridLength(ClampSidebarWidth(SidebarDefaultWidth, SidebarRoom()));
            RememberSidebarWidth(SidebarDefaultWidth);
            e.Handled = true;
        };

        // Keeps the column at _sidebarWidth, re-clamped, each time the main grid's width changes.
        HoldSidebarToRoom(MainGrid, SidebarColumn, () => _sidebarWidth);

        // Labels are refitted when any of these cells, the count texts included, change width.
        SidebarTabsGrid.SizeChanged += (_, e) => { if (e.WidthChanged) FitSidebarLabels(); };
        FiltersGrid.SizeChanged += (_, e) => { if (e.WidthChanged) FitSidebarLabels(); };
        FavFilterCount.SizeChanged += (_, e) => { if (e.WidthChanged) FitSidebarLabels(); };
        RecentFilterCount.SizeChanged += (_, e) => { if (e.WidthChanged) FitSidebarLabels(); };
        ((FrameworkElement)CredentialActionsRow.Parent).SizeChanged +=
            (_, e) => { if (e.WidthChanged) FitSidebarLabels(); };
    }

    static void RememberSidebarWidth(double width)
    {
        // A failed write is reported quietly under this label rather than interrupting the drag.
        SettingsWriteFailures.TryUpdateQuiet(s => s.SidebarWidth = width,
            "the sidebar's width");
    }

    void FitSidebarLabels()
    {
        // The tab strip is judged by the sum of its cells and has no counts.
        FitStripLabels(SidebarTabsGrid, false, (ConnTabLabel, null), (CredTabLabel, null));
        FitFilterRow(FiltersGrid);
        FitCredentialActions(CredentialActionsRow);
    }

    /// <summary>The credentials tab's action row. Its room comes from the
    /// content area of the border around it.</summary>
    internal static void FitCredentialActions(Grid row)
    {
        // The room is the border's width less its horizontal padding, for example 300 − 8 − 8 =
        // 284; without a Border parent the room is 0, which keeps the labels shown.
        var tabBody = row.Parent as Border;
        FitStripLabels(row,
            tabBody != null ? tabBody.ActualWidth - tabBody.Padding.Left - tabBody.Padding.Right
                            : 0,
            false,
            ((TextBlock)row.FindName("CredExpandLabel"), null),
            ((TextBlock)row.FindName("CredCollapseLabel"), null));
    }

    /// <summary>The filter row: the labels are hidden when they do not fit,
    /// and the buttons are compacted when even the bare cells do not.</summary>
    internal static void FitFilterRow(Grid grid)
    {
        var favLabel = (TextBlock)grid.FindName("FavFilterLabel");
        // The normal layout is restored first, so the label check below measures the uncompacted
        // buttons.
        CompactFilters(grid, false);

        FitStripLabels(grid, true,
            (favLabel,
            (TextBlock)grid.FindName("FavFilterCount")),
            ((TextBlock)grid.FindName("RecentFilterLabel"),
            (TextBlock)grid.FindName("RecentFilterCount")));

        // All filter labels are toggled together, so the favourites label stands for the whole
        // row.
        var full = favLabel.Visibility == Visibility.Visible;
        var bareNeeds = new List<double>();
        if (!full)
        {
            // Let the strip settle after the pass above before its cells
            // are measured.
            grid.UpdateLayout();

            // Every child is measured here without a visibility check, to get each cell's width
            // with the labels hidden.
            var probe = new Size(double.PositiveInfinity, double.PositiveInfinity);
            foreach (UIElement child in grid.Children)
            {
                child.Measure(probe);
                bareNeeds.Add(child.DesiredSize.Width);
            }
            // Invalidating makes the grid measure again within its real bounds after the
            // unconstrained probe.
            grid.InvalidateMeasure();
        }

        // When the labels fit, FiltersCompact returns false and the row keeps its normal layout.
        CompactFilters(grid, FiltersCompact(full, grid.ActualWidth, bareNeeds));
    }

    /// <summary>Whether the filters must compact: only when the labels are
    /// hidden and the widest bare cell still exceeds its equal share.</summary>
    internal static bool FiltersCompact(bool labelsFit, double room,
                                        System.Collections.Generic.IReadOnlyList<double> bareNeeds)
    {
        // Example: room 150 with bare needs 40, 60 and 45 gives a share of 50 + 0.5; 60 exceeds
        // 50.5, so the row compacts.
        if (labelsFit || !(room > 0) || bareNeeds.Count == 0)
            return false;

        return bareNeeds.Max() > room / bareNeeds.Count + 0.5;
    }

    /// <summary>Switches the filter row between its normal and compact
    /// layout: column widths, button padding and icon and count margins.</summary>
    static void CompactFilters(Grid grid, bool compact)
    {
        T Named<T>(string name) where T : class => (T)grid.FindName(name);

        // Compact columns size to their content; normal ones split the room in equal star shares.
        var slot = compact ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
        Named<ColumnDefinition>("FavFilterColumn").Width = slot;
        Named<ColumnDefinition>("RecentFilterColumn").Width = slot;

        foreach (var name in new[] { "AllFilterButton", "FavoritesFilterButton", "RecentFilterButton" })
        {
            var button = Named<Button>(name);
            if (compact)
                button.Padding = new Thickness(3, 0, 3, 0);
            else
                button.ClearValue(Button.PaddingProperty);
        }

        var iconGap = new Thickness(0, 0, compact ? 3 : 5, 0);
        Named<FrameworkElement>("FavFilterIcon").Margin = iconGap;
        Named<FrameworkElement>("RecentFilterIcon").Margin = iconGap;
        Named<FrameworkElement>("AllFilterCount").Margin =
            new Thickness(compact ? 4 : 6, 0, 0, 0);
    }

    internal static void FitStripLabels(Panel strip, bool equalShares,
                                        params (TextBlock label, TextBlock count)[] cells)
        => FitStripLabels(strip, strip.ActualWidth, equalShares, cells);

    internal static void FitStripLabels(Panel strip, double room, bool equalShares,
                                        params (TextBlock label, TextBlock count)[] cells)
    {
        // Labels are shown before measuring, so a label hidden by an earlier pass is counted again
        // and can reappear when room grows.
        foreach (var (label, count) in cells)
            ShowStripLabel(label, count, true);

        // Measure the visible cells with their labels shown.
        var probe = new Size(double.PositiveInfinity, double.PositiveInfinity);
        var needs = new List<double>();
        foreach (UIElement child in strip.Children)
        {
            // Hidden cells count neither toward the needs nor toward the number of equal shares.
            if (child.Visibility != Visibility.Visible)
                continue;

            child.Measure(probe);
            needs.Add(child.DesiredSize.Width);
        }

        var showLabels = SidebarLabelsFit(room, needs, equalShares);
        foreach (var (label, count) in cells)
            ShowStripLabel(label, count, showLabels);
        // The strip is re-measured within its real bounds after the unconstrained probe.
        strip.InvalidateMeasure();
    }

    // The count keeps a gap of 6 from its label when the label shows, 1 otherwise.
    static void ShowStripLabel(TextBlock label, TextBlock count, bool show)
    {
        label.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (count != null)
            count.Margin = new Thickness(show ? 6 : 1, 0, 0, 0);
    }

    // --- Sidebar drag & drop ---

    void WireSidebarDrag()
    {
        // The connections tree is draggable only while the view model allows it, and its drops run
        // with credentials set to false; the fourth callback expands a group it is given.
        _connectionDrag = new SidebarTreeDrag(
            ConnectionsScroller, this,
            () => _vm.CanDragConnections,
            DescribeConnectionRow,
            row => _vm.ConnectionDropRules(row?.Data as Client),
            d => { if (d is ClientGroup g) g.IsExpanded = true; },
            (source, target, plan) => DropInTreeAsync(false, source, plan));
        // The credentials tree is always draggable.
        _credentialDrag = new SidebarTreeDrag(
            CredentialsList, this,
            () => true,
            DescribeCredentialRow,
            row => _vm.CredentialDropRules(row?.Data as Credential),
            d => { if (d is CredentialGroup g) g.IsExpanded = true; },
            (source, target, plan) => DropInTreeAsync(true, source, plan));

        // A drag consumes the recorded header press, so it does not collapse
        // a header afterwards.
        _connectionDrag.Started += () => _headerPressed = null;
        _credentialDrag.Started += () => _headerPressed = null;
    }

    SidebarRow DescribeConnectionRow(object data)
    {
        // Items carry their group path ("" when none) and id; groups give rows only when
        // ShowHeader is set, nameless ones as General and named ones as Folder with their first
        // subfolder; anything else gives no row.
        return data switch
        {
            Client c => new SidebarRow(TreeRowKind.Item, c.Group ?? "", c.Id, 0, false, null, c, c.Name),
            ClientGroup g when g.ShowHeader => string.IsNullOrEmpty(g.Name)
                ? new SidebarRow(TreeRowKind.General, "", 0, g.Level, g.IsExpanded, null, g, g.DisplayName)
                : new SidebarRow(TreeRowKind.Folder, g.Name, 0, g.Level, g.IsExpanded,
                                 _vm.FirstConnectionSubfolder(g.Name), g, g.DisplayName),
            _ => null
        };
    }

    SidebarRow DescribeCredentialRow(object data)
    {
        return data switch
        {
            Credential c => new SidebarRow(TreeRowKind.Item, c.Group ?? "", c.Id, 0, false, null, c, c.Name),
            CredentialGroup g when g.ShowHeader => string.IsNullOrEmpty(g.Name)
                ? new SidebarRow(TreeRowKind.General, "", 0, g.Level, g.IsExpanded, null, g, g.DisplayName)
                : new SidebarRow(TreeRowKind.Folder, g.Name, 0, g.Level, g.IsExpanded,
                                 _vm.FirstCredentialSubfolder(g.Name), g, g.DisplayName),
            _ => null
        };
    }

    async Task DropInTreeAsync(bool credentials, SidebarRow source, TreeDropPlan plan)
    {
        try
        {
            // Reorder actions only place the row; move actions ask for confirmation first.
            switch (plan.Action)
            {
                case TreeDropAction.ReorderFolder:
                    if (credentials)
                        _vm.PlaceCredentialFolder(source.Path, plan.Parent,
                                                  plan.AnchorFolder, plan.After);
                    else
                        _vm.PlaceConnectionFolder(source.Path, plan.Parent,
                                                  plan.AnchorFolder, plan.After);
                    break;

                case TreeDropAction.ReorderItem:
                    if (credentials)
                        _vm.PlaceCredential(source.ItemId, plan.Parent,
                                            plan.AnchorItem, plan.After);
                    else
                        _vm.PlaceClient(source.ItemId, plan.Parent,
                                        plan.AnchorItem, plan.After);
                    break;

                case TreeDropAction.MoveFolder:
                    var movedTo = plan.NewFolderPath;
                    // A missing new path, or a declined confirmation, ends the drop with nothing
                    // changed.
                    if (movedTo == null || !ConfirmTreeMove(credentials, source, plan))
                        return;

                    if (credentials)
                    {
                        // The rename runs before placing, because placement is addressed by the
                        // moved path.
                        _vm.RenameCredentialFolder(source.Path, movedTo);
                        _vm.PlaceCredentialFolder(movedTo, plan.Parent,
                                                  plan.AnchorFolder, plan.After);
                    }
                    else
                    {
                        _vm.RenameFolder(source.Path, movedTo);
                        _vm.PlaceConnectionFolder(movedTo, plan.Parent,
                                                  plan.AnchorFolder, plan.After);
                    }
                    break;

                case TreeDropAction.MoveItem:
                    // The dragged data must match the tree; a mismatched type falls through
                    // without any change.
                    if (source.Data is Client client && !credentials)
                    {
                        if (!ConfirmTreeMove(credentials, source, plan))
                            return;
                        // The client move is awaited, so placing runs only after it finished, and
                        // its errors reach the catch below.
                        await _vm.MoveClientToFolderAsync(client, plan.Parent);
                        _vm.PlaceClient(client.Id, plan.Parent,
                                        plan.AnchorItem, plan.After);
                    }
                    else if (source.Data is Credential credential && credentials)
                    {
                        if (!ConfirmTreeMove(credentials, source, plan))
                            return;
                        _vm.MoveCredentialByDrop(credential, plan.Parent);
                        _vm.PlaceCredential(credential.Id, plan.Parent,
                                            plan.AnchorItem, plan.After);
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any failure is shown as a warning whose title names the tree the drop happened in.
            AppDialog.Show(LocalizationService.T(ex.Message),
                LocalizationService.T(credentials ? "Remote credentials" : "Folder"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
