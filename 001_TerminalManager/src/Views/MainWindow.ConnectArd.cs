/*
 * Opens a remote-desktop tab for a client and connects it. It reuses an existing tab unless the
 * open check is skipped, checks that a host is set, lets manual credentials override stored ones
 * and resolves a link endpoint. The tab is built and registered only after the resolve succeeds,
 * the database is unchanged and no tab for the client appeared meanwhile. After each await the
 * code checks that the tab is still in _tabs and stops if it is gone. An optional media tunnel is
 * resolved and kept only when the control ends up on high performance. A failure closes the tab
 * and reports it with a retry, and a success may be followed by one-time notices.
 */
using System.Threading;
using System.Windows;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.BraromexLink;

namespace TerminalManager.Views;

public partial class MainWindow : Window
{
    private async Task ConnectArdAsync(Client c, string? manualUsername = null, string? manualPassword = null)
    {
        // Captured before any await so that a database switch during link resolution can be
        // detected below.
        var dbPath = _vm.Db?.DatabasePath;
        var skipOpenCheck = SkipAlreadyOpenCheck(c);
        // When skipOpenCheck is true, existing stays null and a second tab for the same client can
        // be opened.
        var existing = skipOpenCheck ? null : _tabs.FirstOrDefault(t => t.Client?.Id == c.Id);
        if (existing != null)
        {
            ShowTab(existing);
            return;
        }
        if (string.IsNullOrWhiteSpace(c.Host))
        {
            AppDialog.Show(LocalizationService.T("Host is not set for this connection."), LocalizationService.T("Connection Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var (user, pass) = _vm.GetEffectiveCredentials(c);
        // A manual value wins only when it is non-empty, so an empty string falls back to the
        // stored credential.
        var username = !string.IsNullOrEmpty(manualUsername) ? manualUsername : user;
        var password = !string.IsNullOrEmpty(manualPassword) ? manualPassword : pass;

        // The using disposes the resolved link on every early return, while Detach below hands it
        // to the tab state so it outlives this scope.
        using var resolved = await ResolveLinkAsync(c, null, false);
        if (resolved == null)
        {
            DropPlacement(c.Id);
            return;
        }
        // The database was switched while the link was being resolved.
        if (_vm.Db?.DatabasePath != dbPath)
        {
            DropPlacement(c.Id);
            return;
        }
        // Another tab for this client may have been opened during the await, so the open check is
        // repeated here.
        if (TabOpenedMeanwhile(c, skipOpenCheck, null))
        {
            DropPlacement(c.Id);
            return;
        }

        var ard = new ArdControl();
        var state = CreateConnectionTab(c, ard, null, false, true, false);
        state.ArdTab = ard;
        state.Link = resolved.Detach();
        var endpoint = state.Link;
        if (state.ArdDebugButton is { } debugButton)
        {
            // The overlay starts from the button's current state, and both unchecked and null mean
            // off.
            ard.ShowDiagnosticsOverlay = debugButton.IsChecked.GetValueOrDefault();
            SettingsWrite.BindToggle(debugButton, on => ard.ShowDiagnosticsOverlay = on,
                (AppSettings s, bool on) => s.ArdDiagnosticsOverlay = on, "Settings");
        }
        ard.StatusChanged += status => OnArdStatus(state, status);
        ard.Closed += reason => _ = EndDisplaySessionAsync(state, reason);
        ConnectionTabsCtrl.Items.Add(state.TabItem);
        _tabs.Add(state);
        ConnectionTabsCtrl.SelectedItem = state.TabItem;
        // A placement registered for this client is taken once and applied to the new tab item.
        if (TakePlacement(c.Id, out var place)) place(state.TabItem);
        UpdatePanels(false);

        // woke stays null when wake-on-LAN is skipped, and only an explicit false adds the wake
        // note to the error message.
        bool? woke = null;
        Exception? pairFailure = null;
        try
        {
            if (!LinkEndpointResolver.SkipsWakeOnLan(c))
                woke = await WakeArdIfAsleepAsync(c, state, ard);
            // A closed tab is no longer in _tabs, so this check stops work for a tab that was
            // dismissed during the await.
            if (!_tabs.Contains(state)) return;

            if (LinkEndpointResolver.WantsMediaTunnel(c.Protocol.Ard, endpoint))
            {
                try
                {
                    var media = await LinkResolver.ResolveMediaAsync(c, CancellationToken.None);
                    if (!_tabs.Contains(state))
                    {
                        // The tab closed while the media link was being resolved, so nothing else
                        // owns the link and it is disposed here.
                        media.Dispose();
                        return;
                    }
                    state.MediaLink = media;
                }
                catch (Exception ex)
                {
                    // A failed media pair is logged and remembered but does not end the attempt,
                    // and the connection goes on without the tunnel.
                    AppLog.Write("bursulink", $"connection {c.Id}: no High Performance pair ({ex.GetType().Name}: {(ex as BraromexLinkException)?.Failure.ToString() ?? BraromexLinkText.Clean(ex.Message)})");
                    pairFailure = ex;
                    if (!_tabs.Contains(state)) return;
                }
            }

            var mediaLink = state.MediaLink;
            await ard.ConnectAsync(endpoint.Host, endpoint.Port, username, password,
                LinkEndpointResolver.ArdOptionsFor(c.Protocol.Ard, endpoint, mediaLink),
                LinkEndpointResolver.IdentityHost(c), c.Port,
                LinkEndpointResolver.MediaEndpointOf(mediaLink));
            if (!_tabs.Contains(state)) return;

            // A resolved media link is released whenever the control is not on high performance.
            if (!ard.OnHighPerformance)
            {
                state.MediaLink?.Dispose();
                state.MediaLink = null;
            }
            else if (state.MediaLink != null)
            {
                WatchHighPerformancePair(state, ard);
            }
            _vm.MarkConnected(c);
            AutomaticAttemptSucceeded(state);
        }
        catch (Exception ex)
        {
            // The media link is disposed before the tab check so that it is released even when the
            // tab is already gone.
            state.MediaLink?.Dispose();
            state.MediaLink = null;
            if (!_tabs.Contains(state)) return;
            // When the automatic-attempt handling takes the failure, no dialog is shown.
            if (AutomaticAttemptFailed(state, ex.Message)) return;
            // A declined session selection closes the tab quietly, without an error dialog.
            if (ex is ArdSessionSelectDeclinedException)
            {
                CloseTab(state, false);
                return;
            }
            var message = LocalizationService.T("Could not connect (AppleRD):\n{0}", ex.Message);
            endpoint.Invalidate();
            if (woke == false)
            {
                message += "\n\n" + LocalizationService.N("This Mac did not answer for {0} second while this computer tried to wake it — it may be switched off, or on a network the wake-up packet cannot reach.|This Mac did not answer for {0} seconds while this computer tried to wake it — it may be switched off, or on a network the wake-up packet cannot reach.", 60L);
            }
            // The retry starts a new connect without the manual username and password, so it uses
            // the stored credentials.
            CloseFailedTabThenSay(state, message, endpoint, MessageBoxImage.Error, s => { _ = ConnectArdAsync(c); });
            return;
        }

        // The fallback notice appears only outside an automatic reconnect, for a tab that is still
        // open, and when _hpNotices allows it for this agent and failure.
        if (pairFailure != null && AutoReconnectGate.Ambient == null && _tabs.Contains(state)
            && _hpNotices.ShouldTell(c.LinkAgentId, pairFailure))
        {
            AppDialog.Show(BraromexLinkErrors.HighPerformanceFallback(pairFailure), "BURSUlink", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        if (ard.IntelKeptScreenOn && AutoReconnectGate.Ambient == null && _tabs.Contains(state)
            && _intelScreenTold.Add($"{c.Host}:{c.Port}"))
        {
            AppDialog.Show(LocalizationService.T("This Mac has an Intel processor, so its screen does not go dark — darkening works only on a Mac with Apple silicon."), "AppleRD", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
