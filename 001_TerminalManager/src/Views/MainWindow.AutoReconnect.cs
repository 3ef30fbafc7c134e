using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Views;

public partial class MainWindow
{
    // ---- Auto-reconnect across the whole window -------------------------
    // Every lost connection — a tab's or a split pane's — becomes an entry
    // in _autoEntries and runs the same contract: count it down on the tab
    // (or pane) card, then try again until the machine says the user is
    // needed.

    // Put every moving part of `entry` onto `fresh`: which tab the entry
    // means afterwards, where the tab is placed, which tab is selected
    // afterwards.
    private void SwapInReplacement(MainWindow.AutoReconnectEntry entry, MainWindow.ConnectionTabState fresh)
    {
        var dead = entry.Tab;
        // If the fresh tab already closed there is nothing to swap in. The entry is left as it is.
        if (!this._tabs.Contains(fresh))
        {
            return;
        }

        if (!this._tabs.Contains(dead))
        {
            // The old tab closed itself while the new one was in flight:
            // there is no row left to land on, so close the fresh tab rather
            // than orphan it.
            fresh.AutoReplacing = false;
            this.CloseTab(fresh, replacing: false);
            return;
        }

        // This is checked before any swapping. A pane that is up, or still opening for the first
        // time, keeps the old tab alive, so the fresh tab is thrown away instead of replacing it.
        if (PaneHoldsTheTab(dead.Second))
        {
            // A live pane still holds the old tab: keep it, park the entry
            // beside the pane and drop the fresh tab.
            fresh.AutoReplacing = false;
            entry.NewTab = null;
            entry.Attempt?.Finish();
            entry.Watchdog?.Stop();
            this.ParkBesidePane(entry);
            dead.AutoReplacing = false;
            // Held true across the close and the reselect below. The finally clears it even if
            // CloseTab throws.
            this._quietTabSwap = true;
            try
            {
                // The entry was already parked and its attempt finished above, so closing the
                // fresh tab here does not end the entry.
                this.CloseTab(fresh, replacing: true);

                // The saved selection is only put back if that row still exists in the strip.
                if (entry.SelectionToRestore is { } sel && this.ConnectionTabsCtrl.Items.Contains(sel))
                {
                    this.ConnectionTabsCtrl.SelectedItem = sel;
                }
            }
            finally
            {
                this._quietTabSwap = false;
            }

            this.UpdateStatusBar();
            this.UpdateViewedTab();
            if (this._isExtraFullscreen)
            {
                this.RebuildFsBar();
            }

            this.RestoreUserFocus(entry.FocusToRestore);
            return;
        }

        // This list is taken while the dead tab is still open. These are the split-pane entries
        // that must follow it to the replacement.
        var carried = this._autoEntries
            .Where(e => e.IsPane && e.Tab == dead)
            .ToList();
        if (dead.IsDetached)
        {
            // A detached tab owns its own window: the reconnected tab goes
            // into that window, not into the main tab strip.
            this.SwapIntoSessionWindow(entry, fresh, dead, carried);
            return;
        }

        // Held true for the whole swap, from the first selection change to the last. The finally
        // always clears it.
        this._quietTabSwap = true;
        try
        {
            // The fresh tab is selected before the dead one closes. UpdateLayout applies that
            // selection before the old row's index is read.
            if (!ReferenceEquals(this.ConnectionTabsCtrl.SelectedItem, fresh.TabItem))
            {
                this.ConnectionTabsCtrl.SelectedItem = fresh.TabItem;
            }

            this.ConnectionTabsCtrl.UpdateLayout();
            // Both values are read before CloseTab, because closing removes the dead row and its
            // pin.
            var oldIndex = this.ConnectionTabsCtrl.Items.IndexOf(dead.TabItem);
            var wasPinned = dead.IsPinned;

            fresh.AutoReplacing = false;
            // From here on the entry means the fresh tab. NewTab is cleared so nothing treats the
            // fresh tab as an attempt still in flight.
            entry.Tab = fresh;
            entry.NewTab = null;
            // The dead tab's pane entry is one of the carried ones. It is unlinked so the dead
            // pane no longer points at an entry that is about to move to the fresh tab.
            if (dead.Second?.AutoReconnect is { } deadPaneEntry && carried.Contains(deadPaneEntry))
            {
                dead.Second.AutoReconnect = null;
            }

            this.HandOnHiddenWindow(dead, fresh);
            try
            {
                this.CloseTab(dead, replacing: true);
            }
            finally
            {
                // This runs in the finally, so the fresh tab's window leaves _windowsKeptOnClose
                // even when closing the dead tab fails.
                if (fresh.Window is { } win)
                {
                    this._windowsKeptOnClose.Remove(win);
                }
            }

            // Other entries that meant the dead tab now mean the fresh one.
            foreach (var other in this._autoEntries)
            {
                // The entry being swapped is skipped here. Its own saved selection is resolved
                // below.
                if (!ReferenceEquals(other, entry))
                {
                    other.SelectionToRestore =
                        ReconnectSelection.AfterSwap(other.SelectionToRestore, dead.TabItem, fresh.TabItem);
                }
            }

            // Closing removes the row; put the healthy tab back where it was
            // so it sits in the slot it left, not at the end. A pinned tab is
            // pinned again.
            if (oldIndex >= 0 && oldIndex < this.ConnectionTabsCtrl.Items.Count)
            {
                this.ConnectionTabsCtrl.Items.Remove(fresh.TabItem);
                this.ConnectionTabsCtrl.Items.Insert(oldIndex, fresh.TabItem);
            }

            // The pin is only toggled when the fresh tab is not already pinned, so a pinned state
            // is never flipped off.
            if (wasPinned && !fresh.IsPinned)
            {
                this.TogglePinTab(fresh);
            }

            // A saved selection that pointed at the dead row now means the fresh row. A saved row
            // that has since closed falls back to the fresh tab, and so does an empty one.
            object? selectAfter = ReferenceEquals(entry.SelectionToRestore, dead.TabItem)
                ? fresh.TabItem
                : entry.SelectionToRestore;
            if (selectAfter is not null && !this.ConnectionTabsCtrl.Items.Contains(selectAfter))
            {
                selectAfter = fresh.TabItem;
            }

            this.ConnectionTabsCtrl.SelectedItem = selectAfter ?? fresh.TabItem;
        }
        finally
        {
            this._quietTabSwap = false;
        }

        // Text focus goes to the terminal only when the reconnected tab is
        // the selected one.
        if (ReferenceEquals(this.ConnectionTabsCtrl.SelectedItem, fresh.TabItem))
        {
            this.ActiveTabState?.Terminal?.FocusTerminal();
        }
        else
        {
            this.RestoreUserFocus(entry.FocusToRestore);
        }
        entry.FocusToRestore = null;

        this.UpdatePanels(followTreeSelection: false);
        this.UpdateStatusBar();
        this.UpdateViewedTab();
        if (this._isExtraFullscreen)
        {
            this.RebuildFsBar();
        }

        // Panes move only after the fresh tab is placed, selected and pinned, so each pane lands
        // on its final tab.
        foreach (var child in carried)
        {
            this.CarryPaneIntoNewTab(child, fresh);
        }
    }

    // Put text focus back where it was, if that element is still on screen
    // and does not belong to a tab other than the selected one.
    private void RestoreUserFocus(IInputElement? element)
    {
        if (element is not UIElement ui || !ui.IsVisible ||
            System.Windows.PresentationSource.FromVisual(ui) is null)
        {
            return;
        }

        // The focused element is either a tab header itself or something inside one.
        // ContainerFromElement finds the TabItem that hosts it, and that result is null for
        // elements outside the strip.
        var host = (ui as TabItem)
                   ?? System.Windows.Controls.ItemsControl.ContainerFromElement(
                       this.ConnectionTabsCtrl, ui) as TabItem;
        // Focus is never pulled into a tab that is not the selected one. Elements outside the
        // strip have no host and are always refocused.
        if (host is not null && !ReferenceEquals(host, this.ConnectionTabsCtrl.SelectedItem))
        {
            return;
        }

        ui.Focus();
    }

    /// <summary>
    /// This finds another entry whose in-flight replacement tab is the selected row. The entry
    /// passed as except is never returned.
    /// </summary>
    private MainWindow.AutoReconnectEntry? ShowingAttempt(MainWindow.AutoReconnectEntry except)
        => this._autoEntries.FirstOrDefault(e => !ReferenceEquals(e, except) &&
            e.NewTab is not null &&
            ReferenceEquals(e.NewTab.TabItem, this.ConnectionTabsCtrl.SelectedItem));

    private bool AutomaticAttemptFailed(MainWindow.ConnectionTabState? state, string reason)
    {
        // Find the running automatic attempt and count its failure.
        var attempt = AutoReconnectGate.Ambient;
        // False means no automatic attempt is running on this call path, or it already succeeded.
        // The caller then handles the failure the normal way.
        if (attempt is null || attempt.Succeeded)
        {
            return false;
        }

        state?.Link?.Invalidate();
        if (state is not null && this._tabs.Contains(state))
        {
            this.SetTabStatus(state, TabStatus.Disconnected);
            this.ShowReconnectOverlay(state);
        }

        // The status and overlay change even if no entry owns the ambient attempt any more. Only
        // the counting needs the entry.
        if (this._autoEntries.FirstOrDefault(e => ReferenceEquals(e.Attempt, attempt)) is { } entry)
        {
            this.ReportAttemptFailed(entry, attempt, reason);
        }

        return true;
    }

    // A classified refusal ended the countdown: the tab shows its card and
    // automatic attempts stop.
    private bool AutomaticAttemptStopped(MainWindow.ConnectionTabState? state, string reason)
    {
        var attempt = AutoReconnectGate.Ambient;
        if (attempt is null || attempt.Succeeded)
        {
            return false;
        }

        if (state is not null && this._tabs.Contains(state))
        {
            this.SetTabStatus(state, TabStatus.Disconnected);
            this.ShowReconnectOverlay(state);
        }

        if (this._autoEntries.FirstOrDefault(e => ReferenceEquals(e.Attempt, attempt)) is { } entry)
        {
            this.StopAutomaticAttempts(entry, attempt, reason);
        }

        return true;
    }

    private void StopAutomaticAttempts(MainWindow.AutoReconnectEntry entry, AutoReconnectAttempt attempt, string reason)
    {
        // Only a stop for the entry's current attempt counts. TakeStop lets just the first outcome
        // of an attempt through, so a stop that comes after a failure or a success is ignored.
        if (!ReferenceEquals(entry.Attempt, attempt) || !attempt.TakeStop())
        {
            return;
        }

        entry.Watchdog?.Stop();
        if (!entry.IsPane)
        {
            entry.Tab.AutoReplacing = false;
        }

        entry.Machine.Cancel();
        AppLog.Write("reconnect", entry.Label + ": attempt refused for good (" + reason +
            ") - automatic attempts stop");
        this.UpdateViewedTab();
    }

    // One attempt failed. The machine decides whether another one starts.
    private void ReportAttemptFailed(MainWindow.AutoReconnectEntry entry, AutoReconnectAttempt attempt, string reason)
    {
        // Same guard as above: a failure counts once, and only for the current attempt.
        if (!ReferenceEquals(entry.Attempt, attempt) || !attempt.TakeFailure())
        {
            return;
        }

        entry.Watchdog?.Stop();
        // Only a tab entry marks its tab as being replaced. Pane entries leave the tab flag alone.
        if (!entry.IsPane)
        {
            entry.Tab.AutoReplacing = false;
        }

        entry.Machine.AttemptFailed(ConnectionLoss.Reason(reason));
        AppLog.Write("reconnect", $"{entry.Label}: attempt failed ({reason}) — phase {entry.Machine.Phase}");
        this.UpdateViewedTab();
        // The machine may have begun another countdown, so the timer is started if it is not
        // already running.
        this.EnsureAutoTimer();
    }

    private void AutomaticAttemptSucceeded(MainWindow.ConnectionTabState state)
    {
        var entry = state.AutoReconnect;
        // A success only counts while the attempt is still open. A late success after a failure,
        // stop or finish is ignored.
        if (entry?.Attempt?.Finished == false)
        {
            entry.Attempt.MarkSucceeded();
            entry.Watchdog?.Stop();
            entry.Machine.AttemptSucceeded();
            AppLog.Write("reconnect", entry.Label + ": reconnected");
            this.RefreshLostCards();
        }
    }

    private void AttemptNeedsUser(MainWindow.AutoReconnectEntry entry, AutoReconnectAttempt attempt)
    {
        // The first of stop, failure or needs-user wins for a given attempt.
        if (!ReferenceEquals(entry.Attempt, attempt) || !attempt.TakeNeedsUser())
        {
            return;
        }

        entry.Watchdog?.Stop();
        if (entry.IsPane)
        {
            if (entry.Pane is { } pane)
            {
                pane.Ended = true;
                this.SetPaneStatus(pane, TabStatus.Disconnected);
            }
        }
        else
        {
            // While a replacement tab is in flight it keeps the replacing flag. The card is shown
            // on that replacement if it is still open, and otherwise on the original tab.
            if (entry.NewTab is null)
            {
                entry.Tab.AutoReplacing = false;
            }

            var shown = entry.NewTab is { } n && this._tabs.Contains(n) ? n : entry.Tab;
            if (this._tabs.Contains(shown))
            {
                this.SetTabStatus(shown, TabStatus.Disconnected);
                this.ShowReconnectOverlay(shown);
            }
        }

        AppLog.Write("reconnect", entry.Label + ": needs the user — automatic attempts stop");
        // The question is only raised when the machine answers AskUser.
        if (entry.Machine.NeedsUser() == AutoReconnectEffect.AskUser)
        {
            this.AskUser(entry);
        }

        this.RefreshLostCards();
    }

    // Ask once the window can hear it. While a modal dialog runs or the
    // window is minimized, ask again shortly; a tab that is not on screen
    // keeps its question waiting.
    private void AskUser(MainWindow.AutoReconnectEntry entry)
    {
        // The question runs at ApplicationIdle, after pending work. AskPending marks it as queued
        // until it either runs or is parked.
        entry.AskPending = true;
        this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
        {
            var state = entry.NewTab is { } n && this._tabs.Contains(n) ? n : entry.Tab;
            if (!this._tabs.Contains(state))
            {
                entry.AskPending = false;
                return;
            }

            // A modal dialog or a minimized window cannot show the question, so it is tried again
            // after one second with a one-shot timer. A tab that is not on screen skips the timer
            // and waits instead, and ApplyViewedTab asks it later.
            if (System.Windows.Interop.ComponentDispatcher.IsThreadModal ||
                this.WindowOf(state).WindowState == WindowState.Minimized)
            {
                if (!this.TabOnScreen(state))
                {
                    entry.QuestionWaiting = true;
                    entry.AskPending = false;
                    return;
                }

                var retry = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                retry.Tick += (_, _) =>
                {
                    retry.Stop();
                    this.AskUser(entry);
                };
                retry.Start();
                return;
            }

            if (!this.TabOnScreen(state))
            {
                entry.QuestionWaiting = true;
                entry.AskPending = false;
                return;
            }

            entry.QuestionWaiting = false;
            entry.AskPending = false;
            if (entry.IsPane)
            {
                this.AskUserForPane(entry);
            }
            else if (PaneHoldsTheTab(state.Second))
            {
                this.ParkBesidePane(entry);
            }
            else
            {
                state.AutoReplacing = false;
                // The manual reconnect runs outside the automatic gate, so its outcome is not
                // counted as an automatic attempt.
                using (AutoReconnectGate.Suppress())
                {
                    this.ReconnectTab(state, false, false);
                }
            }
        });
    }

    // Drop the auto-reconnect entries a closing tab owns: its panes' entries
    // and its own. When the tab is being replaced, the entries move on with it.
    private void ForgetAutoReconnect(MainWindow.ConnectionTabState state, bool replacing)
    {
        // A tab that is closing for good drops its panes' entries. A tab being replaced keeps
        // them, because they move with it.
        if (!replacing)
        {
            foreach (var pane in this._autoEntries.Where(e => e.IsPane && e.Tab == state).ToList())
            {
                this.ForgetPaneEntry(pane);
            }
        }

        if (replacing || state.AutoReconnect is not { } entry)
        {
            return;
        }

        // The entry belongs to another tab and this tab was only its replacement in flight. The
        // link is cleared and the entry lives on.
        if (!ReferenceEquals(entry.Tab, state))
        {
            if (ReferenceEquals(entry.NewTab, state))
            {
                entry.NewTab = null;
            }

            return;
        }

        entry.Machine.TabClosed();
        entry.Watchdog?.Stop();
        entry.Attempt?.Finish();
        this._autoEntries.Remove(entry);
    }

    private void UpdateViewedTab()
    {
        // Many calls in one pass post a single update. The flag is cleared just before it runs, so
        // calls made during the run post a fresh one.
        if (this._viewedTabPosted)
        {
            return;
        }

        this._viewedTabPosted = true;
        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
        {
            this._viewedTabPosted = false;
            this.ApplyViewedTab();
        });
    }

    // Which tab is on screen just changed. Every entry this window owns is
    // told, so the ones whose tab appeared can ask the user.
    private void ApplyViewedTab()
    {
        // Nothing is applied while a selection put-back is still pending. The selected row is not
        // final until then.
        if (this._selectionPutBackPending > 0)
        {
            return;
        }

        // ToList because asking the user can edit _autoEntries.
        foreach (var entry in this._autoEntries.ToList())
        {
            // This uses entry.Tab, not NewTab, so whether the tab is viewed follows the tab the
            // entry means.
            var viewed = this.TabOnScreen(entry.Tab);
            if (entry.Machine.SetViewed(viewed) == AutoReconnectEffect.AskUser)
            {
                this.AskUser(entry);
            }
            else if (viewed && entry.QuestionWaiting &&
                     entry.Machine.Phase == AutoReconnectPhase.Stopped)
            {
                // A question that waited for the tab to be on screen is
                // asked now.
                this.AskUser(entry);
            }
        }

        this.RefreshLostCards();
    }

    // Whether a tab's card is actually on screen: the selected row of a
    // visible tab strip, or a detached tab's own visible, non-minimized window.
    private bool TabOnScreen(MainWindow.ConnectionTabState tab)
    {
        if (!tab.IsDetached)
        {
            return this.ConnectionTabsCtrl.Visibility == Visibility.Visible &&
                   ReferenceEquals(this.ConnectionTabsCtrl.SelectedItem, tab.TabItem) &&
                   this._tabs.Contains(tab);
        }

        return tab.Window.IsVisible &&
               tab.Window.WindowState != WindowState.Minimized &&
               this._tabs.Contains(tab);
    }

    // Refill every lost-connection card that is showing, for tabs and
    // their second panes.
    private void RefreshLostCards()
    {
        foreach (var state in this._tabs)
        {
            if (state.ReconnectOverlay is { } overlay && overlay.Visibility == Visibility.Visible)
            {
                this.FillTabCard(state);
            }

            this.RefreshPaneCard(state);
        }
    }

    // The card for one tab, read out of its entry. A tab without a card has
    // nothing to show.
    private void FillTabCard(MainWindow.ConnectionTabState state)
    {
        if (state.LostCard is not { } card)
        {
            return;
        }

        FillCard(card, state.AutoReconnect, state.EndedReason ?? EndedLine(state.Client));
    }

    // One card, whatever it is on: a countdown, a run that gave up, an
    // attempt in flight, or a connection that simply ended. Used for both
    // tabs and the second pane the same way.
    private static void FillCard(LostConnectionCard card, AutoReconnectEntry? entry, string endedLine)
    {
        var machine = entry?.Machine;
        switch (LostCardRules.StateFor(machine?.Phase))
        {
            case LostCardState.Countdown:
                card.ShowCountdown(entry!.Label, machine!.SecondsLeft, machine.Attempt, machine.MaxAttempts,
                    machine.Reason ?? "", machine.CountdownFraction);
                break;
            case LostCardState.GaveUp:
                card.ShowGaveUp(entry!.Label, machine!.Attempt, machine.Reason ?? "");
                break;
            case LostCardState.Attempting:
                card.ShowAttempting();
                break;
            default:
                card.ShowEnded(endedLine);
                break;
        }
    }

    // A second pane with a lost channel shows its own overlay, not the tab
    // overlay. Once the pane is back, the overlay goes and the terminal returns.
    private void RefreshPaneCard(MainWindow.ConnectionTabState state)
    {
        // Only a second pane that has both an overlay and a card is handled.
        if (state.Second is not { LostOverlay: { } overlay, LostCard: { } card } pane)
        {
            return;
        }

        // Once the pane stops showing the card, the overlay is hidden and the terminal shown once.
        // When the overlay is already hidden, nothing changes.
        if (!PaneShowsLostCard(pane))
        {
            if (overlay.Visibility != Visibility.Visible)
            {
                return;
            }

            overlay.Visibility = Visibility.Collapsed;
            pane.Terminal.Visibility = Visibility.Visible;
            return;
        }

        FillCard(card, pane.AutoReconnect, EndedLine(pane.Client));

        // The card is refilled every time, but the swap from terminal to overlay happens only
        // once.
        if (overlay.Visibility == Visibility.Visible)
        {
            return;
        }

        // Focus is read before the terminal collapses, because collapsing loses it. The card takes
        // focus only if the pane had it and the tab is on screen.
        var hadFocus = (pane.Container?.IsKeyboardFocusWithin ?? false) ||
                       pane.Terminal.HasNativeFocus();
        pane.Terminal.Visibility = Visibility.Collapsed;
        overlay.Visibility = Visibility.Visible;
        if (hadFocus && this.TabOnScreen(state))
        {
            card.FocusPrimary();
        }

        CursorVisibility.RestoreIfHidden();
    }

    // One rule for both the native overlay surface and its placeholder card.
    private static bool PaneShowsLostCard(MainWindow.SecondPane? pane)
        => pane is { Ended: true, ClosingAfterExit: false };

    private bool ReconnectFromCard(MainWindow.AutoReconnectEntry? entry)
    {
        var action = LostCardRules.PrimaryAction(
            LostCardRules.StateFor(entry?.Machine.Phase));
        // True means the press was handled. Here there is nothing to do for this state, so it is
        // consumed. False means the caller handles the press itself.
        if (action == LostCardAction.None)
        {
            return true;
        }

        if (entry is null || action != LostCardAction.ReconnectNow)
        {
            return false;
        }

        // The timer is started before the attempt, so the countdown keeps ticking while the
        // attempt runs.
        if (entry.Machine.ReconnectNow() == AutoReconnectEffect.StartAttempt)
        {
            this.EnsureAutoTimer();
            this.StartAutomaticAttempt(entry);
        }

        this.RefreshLostCards();
        return true;
    }

    private bool CancelCountdown(MainWindow.AutoReconnectEntry? entry)
    {
        var action = LostCardRules.SecondaryAction(
            LostCardRules.StateFor(entry?.Machine.Phase));
        if (action == LostCardAction.None)
        {
            return true;
        }

        if (entry is null || action != LostCardAction.Cancel)
        {
            return false;
        }

        entry.Machine.Cancel();
        AppLog.Write("reconnect", entry.Label + ": stopped by the user");
        this.RefreshLostCards();
        return true;
    }

    // A file tab's terminal is never wired, so its file panel is what reports
    // a failed connect or a lost connection.
    private void WireFileTabLoss(
        MainWindow.ConnectionTabState state, SftpFilePanel panel)
    {
        // Failures stay quiet only while an automatic attempt is running and has not succeeded.
        // The card reports them instead.
        panel.QuietConnectFailures = AutoReconnectGate.Ambient is { Succeeded: false };
        panel.ConnectFailed += reason =>
        {
            if (!this._tabs.Contains(state))
            {
                return;
            }

            // A refusal ends the countdown rather than counting another failure.
            if (PamRdpLaunch.IsChannelOff(panel.PamRefusalCode) &&
                this.AutomaticAttemptStopped(state, reason))
            {
                return;
            }

            // A cancelled sign-in stops automatic attempts rather than counting as a failure. It
            // falls through to counting only when no automatic attempt is running.
            if (panel.SignInWasCancelled && this.AutomaticAttemptStopped(state, reason))
            {
                return;
            }

            this.AutomaticAttemptFailed(state, reason);
        };
        panel.ConnectionLost += reason =>
        {
            if (!this._tabs.Contains(state))
            {
                return;
            }

            this.SetTabStatus(state, TabStatus.Disconnected);
            this.SessionLost(state, ConnectionLoss.FileTabLost(), reason);
        };
    }

    // A split pane lost its connection: start (or restart) its own countdown.
    private void PaneLost(MainWindow.ConnectionTabState state, MainWindow.SecondPane pane, string reason)
    {
        if (!this._tabs.Contains(state) || !ReferenceEquals(state.Second, pane))
        {
            return;
        }

        // A pane that never came up counts only while its own attempt runs.
        if (!pane.WasUp && pane.AutoReconnect?.Attempt is not { Finished: false })
        {
            return;
        }

        var entry = pane.AutoReconnect;
        if (entry is null)
        {
            entry = new MainWindow.AutoReconnectEntry
            {
                Tab = state,
                Label = LabelOf(pane.Client),
                PaneClient = pane.Client,
                PaneHorizontal = pane.Horizontal,
                Pane = pane,
            };
            pane.AutoReconnect = entry;
            this._autoEntries.Add(entry);
        }

        // Reused entries take the pane's current split direction and drop any question that was
        // left over.
        entry.PaneHorizontal = pane.Horizontal;
        entry.QuestionWaiting = false;
        entry.AskPending = false;
        // The number 30 is passed to the machine with every loss, including on restart.
        entry.Machine.Lost(ConnectionLoss.Reason(reason), 30);
        this.ResumeParkedTab(state);
        AppLog.Write("reconnect",
            $"{entry.Label} (split pane): lost ({ConnectionLoss.Reason(reason)}) — phase {entry.Machine.Phase}");
        this.UpdateViewedTab();
        this.EnsureAutoTimer();
    }

    private void StartPaneAttempt(MainWindow.AutoReconnectEntry entry)
    {
        var state = entry.Tab;
        if (entry.PaneClient is { } known)
        {
            // The pane's client is re-read on every attempt, so edits to the connection apply. The
            // label follows it.
            entry.PaneClient = this.CurrentClient(known);
            entry.Label = LabelOf(entry.PaneClient);
        }

        if (!CanOpenInSplit(entry.PaneClient))
        {
            this.ForgetPaneEntry(entry);
            return;
        }

        if (!this._tabs.Contains(state) || entry.PaneClient is not { } client || state.SplitHost is null ||
            (state.Second is not null && !ReferenceEquals(state.Second, entry.Pane)))
        {
            this.ForgetPaneEntry(entry);
            return;
        }

        // The callback captures the variable, not its value. It is assigned before any attempt can
        // raise needs-user, so the callback sees the real attempt.
        AutoReconnectAttempt attempt = null!;
        attempt = new AutoReconnectAttempt(() =>
            this.Dispatcher.BeginInvoke(() => this.AttemptNeedsUser(entry, attempt)));
        entry.Attempt = attempt;
        entry.AttemptOpenedTab = false;
        AppLog.Write("reconnect",
            $"{entry.Label} (split pane): attempt {entry.Machine.Attempt} of {entry.Machine.MaxAttempts}");
        this.RefreshLostCards();

        entry.Watchdog?.Stop();
        entry.Watchdog = new DispatcherTimer { Interval = AttemptWatchdog };
        entry.Watchdog.Tick += (_, _) =>
        {
            entry.Watchdog?.Stop();
            // The watchdog fails the attempt only if it is still the current one, still open, and
            // has not opened a tab.
            if (ReferenceEquals(entry.Attempt, attempt) && !attempt.Finished && !entry.AttemptOpenedTab)
            {
                this.FailPaneAttempt(entry, attempt, LocalizationService.T("The host did not answer."));
            }
        };
        entry.Watchdog.Start();

        try
        {
            // The attempt is ambient only while the call runs up to its first await. The catch
            // here covers exceptions thrown before that point.
            using (AutoReconnectGate.Enter(attempt))
            {
                _ = this.RunPaneAttemptAsync(entry, attempt, client, state);
            }
        }
        catch (Exception ex)
        {
            this.FailPaneAttempt(entry, attempt, ex.Message);
        }
    }

    private async Task RunPaneAttemptAsync(
        MainWindow.AutoReconnectEntry entry, AutoReconnectAttempt attempt, Client client,
        MainWindow.ConnectionTabState state)
    {
        try
        {
            // The task is discarded by the caller, so every exception has to be caught and
            // reported here.
            await this.OpenInSplitAsync(client, state, entry.PaneHorizontal);
        }
        catch (Exception ex)
        {
            this.FailPaneAttempt(entry, attempt, ex.Message);
        }
    }

    private void FailPaneAttempt(MainWindow.AutoReconnectEntry entry, AutoReconnectAttempt attempt, string reason)
    {
        // Nothing is done when the attempt is stale, already finished, or has already raised
        // needs-user.
        if (!ReferenceEquals(entry.Attempt, attempt) || attempt.Finished || attempt.NeedsUserRaised)
        {
            return;
        }

        // The pane is marked ended only if it is still the tab's second pane.
        if (entry.Pane is { } pane && ReferenceEquals(entry.Tab.Second, pane))
        {
            pane.Ended = true;
            this.SetPaneStatus(pane, TabStatus.Disconnected);
        }

        this.ReportAttemptFailed(entry, attempt, reason);
    }

    // A pane that is up and not in the middle of its own attempt.
    private static bool PaneIsLive(MainWindow.SecondPane? pane)
        => pane is { Ended: false, WasUp: true } &&
           pane.AutoReconnect?.Attempt is not { Finished: false };

    // A live pane, or one still opening for the first time, keeps its tab.
    private static bool PaneHoldsTheTab(MainWindow.SecondPane? pane)
        => PaneIsLive(pane) || pane is { Ended: false, WasUp: false, AutoReconnect: null };

    private List<MainWindow.AutoReconnectEntry> TakePaneEntriesOff(MainWindow.ConnectionTabState tab)
    {
        var taken = this._autoEntries
            .Where(e => e.IsPane && e.Tab == tab)
            .ToList();
        // The pane is unlinked from its entry so that closing the tab does not forget an entry
        // that has been taken away.
        if (tab.Second?.AutoReconnect is { } paneEntry && taken.Contains(paneEntry))
        {
            tab.Second.AutoReconnect = null;
        }

        foreach (var child in taken)
        {
            this._autoEntries.Remove(child);
        }

        return taken;
    }

    // Hand the panes taken off a dead tab to the tab that replaced it. When
    // the replacement is still being dialled, they wait for it.
    private void GiveCarriedPanes(
        List<MainWindow.AutoReconnectEntry> carried, MainWindow.ConnectionTabState dead,
        HashSet<MainWindow.ConnectionTabState> before, bool winRmDialStarted)
    {
        // An empty list leaves any earlier waiting panes for this client untouched.
        if (carried.Count == 0)
        {
            return;
        }

        // The replacement is the one tab opened since the before snapshot whose connection matches
        // the dead tab's.
        var fresh = this._tabs.FirstOrDefault(t => !before.Contains(t) && SameConnection(t.Client, dead.Client));
        if (fresh is null && winRmDialStarted)
        {
            // Only one waiting list is kept per client id. An older list is replaced and its
            // entries are forgotten.
            if (this._panesAwaitingTab.Remove(dead.Client.Id, out var stale))
            {
                foreach (var old in stale.Item1)
                {
                    this.ForgetPaneEntry(old);
                }
            }

            // While a WinRM dial is still running, the panes wait under the client id until the
            // tab arrives.
            this._panesAwaitingTab[dead.Client.Id] = (carried, dead.Client);
            return;
        }

        foreach (var child in carried)
        {
            this._autoEntries.Add(child);
            if (fresh is not null)
            {
                this.CarryPaneIntoNewTab(child, fresh);
            }
            else
            {
                // With no replacement and no dial, the entries go back into the list only so they
                // can be forgotten through the usual path.
                this.ForgetPaneEntry(child);
            }
        }
    }

    private void GiveAwaitingPanes(MainWindow.ConnectionTabState state)
    {
        // Panes are not handed over while an automatic attempt is still undecided.
        if (AutoReconnectGate.Ambient is { Succeeded: false })
        {
            return;
        }

        // Matching by id alone is not enough. The connection must also match the one that was
        // saved.
        if (!this._panesAwaitingTab.TryGetValue(state.Client.Id, out var waiting) ||
            !SameConnection(waiting.Item2, state.Client))
        {
            return;
        }

        this._panesAwaitingTab.Remove(state.Client.Id);
        // The handover is posted, so it runs after the current tab setup finishes. The tab is
        // checked again because it may have closed by then.
        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
        {
            foreach (var child in waiting.Item1)
            {
                this._autoEntries.Add(child);
                if (this._tabs.Contains(state))
                {
                    this.CarryPaneIntoNewTab(child, state);
                }
                else
                {
                    this.ForgetPaneEntry(child);
                }
            }
        });
    }

    private void DropAwaitingPanes(int clientId)
    {
        if (!this._panesAwaitingTab.Remove(clientId, out var waiting))
        {
            return;
        }

        foreach (var child in waiting.Item1)
        {
            this.ForgetPaneEntry(child);
        }
    }

    /// <summary>
    /// Only ssh and winrm clients can open in a split, and the type is compared without regard to
    /// case. A null client never can.
    /// </summary>
    private static bool CanOpenInSplit(Client? c)
        => c is not null &&
           (string.Equals(c.Type, "ssh", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(c.Type, "winrm", StringComparison.OrdinalIgnoreCase));
}
