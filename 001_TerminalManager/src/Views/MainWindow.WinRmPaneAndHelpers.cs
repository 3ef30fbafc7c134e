using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.PamGateway;
using TerminalManager.Services.WinRm;

namespace TerminalManager.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// A remote display dropped: release its media link, mark the tab disconnected
    /// and, after a short settle, report the loss. A tab that is already gone is
    /// left alone.
    /// </summary>
    private async Task EndDisplaySessionAsync(ConnectionTabState state, string? reason)
    {
        if (!_tabs.Contains(state))
            return;
        // The link is released and cleared before the status change, so nothing sees a
        // disconnected tab still holding it.
        state.MediaLink?.Dispose();
        state.MediaLink = null;
        SetTabStatus(state, TabStatus.Disconnected);
        // The short settle comes before the loss is reported, after the disconnected state is set.
        await Task.Delay(400);
        if (_tabs.Contains(state))
            SessionLost(state, ConnectionLoss.DisplayLost(), reason);
    }

    private Client? VisibleClientById(int id) =>
        _vm.VisibleClients.FirstOrDefault(x => x.Id == id);

    /// <summary>
    /// Wraps the host-key check and the keyboard-interactive answers of an SSH
    /// connect, and those of its jump hosts, so that a refused host key or a
    /// dismissed prompt is reported through <paramref name="onDeclined"/>.
    /// </summary>
    private static SshConnectOptions WatchForDecline(SshConnectOptions o, Action onDeclined)
    {
        Func<HostKeyPromptInfo, HostKeyDecision>? ask = o.VerifyHostKey;
        Func<SshAuthChallenge, CancellationToken, string[]>? answer = o.AnswerAuthPrompts;
        return o with
        {
            VerifyHostKey = ask == null ? null : new Func<HostKeyPromptInfo, HostKeyDecision>(info =>
            {
                HostKeyDecision decision = ask(info);
                // A default decision counts as a decline; the decision is still passed back
                // unchanged.
                if (decision == default)
                    onDeclined();
                return decision;
            }),
            AnswerAuthPrompts = answer == null ? null : new Func<SshAuthChallenge, CancellationToken, string[]>((challenge, dismiss) =>
            {
                string[] answers = answer(challenge, dismiss);
                // A null answer array means the prompt was dismissed, so it is reported before
                // being returned as is.
                if (answers == null)
                    onDeclined();
                return answers;
            }),
            JumpHost = o.JumpHost == null ? null : WatchForDecline(o.JumpHost, onDeclined)
        };
    }

    private void ReopenPamFilesTab(Client c, PamTreeRow? pamFilesRow, PamCatalogAccount? pamFilesAccount)
    {
        // The stored account is cleared first, so it is gone whether the tab is reopened or not.
        _pamAccountForReconnect.Remove(c.Id);
        if (pamFilesRow != null && pamFilesAccount != null)
        {
            OpenPamFilesTab(c, pamFilesRow, pamFilesAccount);
            return;
        }
        SayPamFilesTabGone();
    }

    /// <summary>
    /// Puts a re-created tab back at its former position and restores its pin.
    /// </summary>
    private void RestoreTabPlacement(TabItem item, int dest, bool wasPinned)
    {
        // Count - 1 keeps the last tab slot out of range, so a destination in that slot or beyond
        // leaves the tab where it was re-created.
        if (dest >= 0 && dest < ConnectionTabsCtrl.Items.Count - 1)
        {
            ConnectionTabsCtrl.Items.Remove(item);
            ConnectionTabsCtrl.Items.Insert(dest, item);
            ConnectionTabsCtrl.SelectedItem = item;
        }
        if (wasPinned)
        {
            ConnectionTabState? restored = StateFor(item);
            if (restored != null && !restored.IsPinned)
                TogglePinTab(restored);
        }
    }

    private void WriteWinRmPaneOutput(SecondPane pane, WinRmLineEditor lineEditor, string text)
    {
        // The output time is stamped even when everything is filtered out as echo.
        pane.LastOutputUtc = DateTime.UtcNow;
        // Echo is filtered before output is noted, so the line editor only records what the
        // terminal actually shows.
        string visible = lineEditor.FilterEcho(text);
        lineEditor.NoteOutput(visible);
        if (visible.Length == 0)
            return;
        _ = Dispatcher.InvokeAsync(async () => await pane.Terminal.WriteDataAsync(visible));
    }

    /// <summary>
    /// A WinRM session ended. In a second pane the pane is marked ended and either
    /// reported lost or the parked tab resumed; for the tab's own session the tab is
    /// marked disconnected and, after a short settle, reported lost if still open.
    /// </summary>
    private void OnWinRmPaneClosed(ConnectionTabState state, SecondPane pane, IWinRmTerminalSession session, bool clean)
    {
        _ = Dispatcher.InvokeAsync(async () =>
        {
            // The pane check comes first, so a closing second-pane session never touches the tab's
            // own status.
            if (ReferenceEquals(state.Second, pane))
            {
                pane.Ended = true;
                SetPaneStatus(pane, TabStatus.Disconnected);
                if (ConnectionLoss.WinRmLost(clean))
                    PaneLost(state, pane, null);
                else
                    ResumeParkedTab(state);
                return;
            }
            // A session that is no longer the tab's current one has already been replaced, so its
            // close must not disconnect the newer session.
            if (state.WinRmSession != session)
                return;
            SetTabStatus(state, TabStatus.Disconnected);
            await Task.Delay(400);
            // The tab may have been closed during the delay, so it is checked again before the
            // loss is reported.
            if (_tabs.Contains(state))
                SessionLost(state, ConnectionLoss.WinRmLost(clean), null);
        });
    }

    private void SendWinRmPaneInput(SecondPane pane, WinRmLineEditor lineEditor, IWinRmTerminalSession session, string data)
    {
        WinRmLineEditor.KeyResult key = lineEditor.OnInput(data);
        if (key.Echo.Length > 0)
            _ = Dispatcher.InvokeAsync(async () => await pane.Terminal.WriteDataAsync(key.Echo));
        // An interrupt cancels pending input before any sends from the same keystroke go out.
        if (key.Interrupt)
            session.CancelInput(key.Discarded);
        foreach (string send in key.Sends)
            session.SendInput(send);
    }

    private void OnWinRmPaneInput(SecondPane pane, WinRmLineEditor lineEditor, IWinRmTerminalSession session, string data) =>
        SendTerminalInput(data, () => SendWinRmPaneInput(pane, lineEditor, session, data));

    private static Button MakeFullscreenBarButton(string content, double fontSize, string tip, string? icon, Style darkStyle, RoutedEventHandler onClick)
    {
        var button = new Button
        {
            FontSize = fontSize,
            ToolTip = tip,
            Style = darkStyle,
            Margin = new Thickness(0, 0, 8, 0)
        };
        if (icon != null)
            TerminalManager.Controls.Icon.SetData(button, IconOf(icon));
        else
            button.Content = content;
        button.Click += onClick;
        return button;
    }

    private void ToggleFullscreenBarPin()
    {
        // The icon shows the action the next click takes: unpin while pinned, pin while unpinned.
        _fsBarPinned = !_fsBarPinned;
        if (_fsPinBtn != null)
            TerminalManager.Controls.Icon.SetData(_fsPinBtn, IconOf(_fsBarPinned ? "unpin" : "pin"));
    }

    private void ApplyFolderCredential(string path, int? credentialId)
    {
        try
        {
            _vm.SetFolderCredential(path, credentialId);
        }
        catch (InvalidOperationException x)
        {
            // The exception message is used as a localization key.
            AppDialog.Show(LocalizationService.T(x.Message), LocalizationService.T("Folder"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The menu item's Tag must hold an int; any other value makes the cast throw.
    /// </summary>
    private void FolderCredentialItem_Click(string path, object sender) =>
        ApplyFolderCredential(path, (int)((MenuItem)sender).Tag);

    /// <summary>
    /// Delay tick of a connecting placeholder: keeps waiting, shows the card, or
    /// stops once the placeholder no longer needs one.
    /// </summary>
    private void OnConnectingPlaceholderDelay(ConnectingPlaceholder p, DispatcherTimer delay)
    {
        PlaceholderStep step = ConnectingCardRules.OnDelay(p.Taken, p.Closed, _connectingPlaceholders.Contains(p),
            ComponentDispatcher.IsThreadModal && !CertificateQuestionUp());
        if (step == PlaceholderStep.Wait)
            return;
        // Once the step is anything other than Wait, the timer is stopped so it fires no further
        // ticks.
        delay.Stop();
        if (step == PlaceholderStep.Show)
            ShowConnectingPlaceholder(p);
    }
}
