/*
 * Connects, tears down and promotes an SSH session that runs in a split pane beside a tab's host
 * connection, and routes Enter and Escape for a tab's reconnect overlay. ConnectSecondPaneAsync
 * passes a series of gates, resolves a link, readies the terminal, wires SSH events and the pane's
 * input and resize handlers, then dials on a worker thread, checking PaneDialOver after each await
 * so a superseded attempt stops quietly. ConnectionTabState.Second is the shared state: the
 * Disconnected handler compares against it to tell a pane exit from a host exit. CloseSecondPane
 * disposes the pane, while PromoteSecondPane disposes the host's resources and moves the pane's
 * terminal, sessions, link and handlers into the host fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.Ai;
using TerminalManager.Services.BraromexLink;
using TerminalManager.Services.WinRm;
using TerminalManager.ViewModels;
using WinForms = System.Windows.Forms;

namespace TerminalManager.Views;

public partial class MainWindow : Window
{
   private async Task ConnectSecondPaneAsync( ConnectionTabState state, SecondPane pane )
   {
      var c = pane.Client;

      // Each early gate ends through EndPaneOrClose rather than closing directly, so an attempt
      // that belongs to a pane retry and a fresh split are both handled there.
      if (SecondPaneCredentialBlocked( c, pane ))
      {
         EndPaneOrClose( state, pane );
         return;
      }

      if ( !RoutingConfirmed( c ) )
      {
         EndPaneOrClose( state, pane );
         return;
      }

      // The callback lets the startup-command prompt see that this attempt has been superseded
      // while it is still open.
      var startup = AskStartupCommand( c, () => PaneDialOver( state, pane ) );

      if ( startup == StartupCommandAnswer.Cancel )
      {
         EndPaneOrClose( state, pane );
         return;
      }

      var (user, pass) = _vm.GetEffectiveCredentials( c );

      if ( string.IsNullOrWhiteSpace( c.Host ) || string.IsNullOrWhiteSpace( user ) )
      {
         // When PaneAttemptFailed reports it has taken the failure, no dialog is shown and the
         // pane is left in place; otherwise the user is told and the split closes.
         if ( PaneAttemptFailed( pane, LocalizationService.T( "Host or username is not set for this connection." ) ) )
         {
            return;
         }

         AppDialog.Show( LocalizationService.T("Host or username is not set for this connection."), LocalizationService.T("Connection Error"), MessageBoxButton.OK, MessageBoxImage.Warning );
         CloseSecondPane( state );
         return;
      }

      // Nothing owns the new link until it is stored on the pane below, so if the dial is already
      // over when it arrives it must be disposed right here.
      var link = await ResolveLinkAsync( c, pane, false );

      if (PaneDialOver( state, pane ))
      {
         link?.Dispose();
         return;
      }

      if (link == null)
      {
         EndPaneOrClose( state, pane );
         return;
      }

      // From here the pane owns the link: CloseSecondPane disposes it and PromoteSecondPane hands
      // it to the host.
      pane.Link = link;

      try
      {
         await pane.Terminal.InitializeAsync();
      }
      catch ( Exception ex )
      {
         if (PaneDialOver( state, pane ))
         {
            return;
         }

         if ( PaneAttemptFailed( pane, ex.Message ) )
         {
            return;
         }

         AppDialog.Show( LocalizationService.T("Could not open the terminal:\n{0}", ex.Message), LocalizationService.T("Connection Error"), MessageBoxButton.OK, MessageBoxImage.Error );
         CloseSecondPane( state );
         return;
      }

      if (PaneDialOver( state, pane ))
      {
         return;
      }

      // Focus is taken only when no pane attempt is in flight.
      if ( !PaneAttemptInFlight( pane ) )
      {
         pane.Terminal.FocusTerminal();
      }

      await pane.Terminal.SetRightClickModeAsync( c.TerminalRightClickMode );

      if (PaneDialOver( state, pane ))
      {
         return;
      }

      var ssh = new SshTerminalService();
      pane.Ssh = ssh;
      var paneEcho = new ShellIntegrationEchoFilter();
      // Each time the service types its tmux line, the echo filter is primed with that text so
      // Feed can drop its echo from the output.
      ssh.TmuxLineTyped += () => paneEcho.Expect( "true __FENNENEX_TMUX__;" );

      // Output is timestamped before filtering, and only the non-empty remainder is written,
      // posted through the Dispatcher.
      ssh.DataReceived += data =>
      {
         pane.LastOutputUtc = DateTime.UtcNow;
         var shown = paneEcho.Feed( data );

         if ( shown.Length == 0 )
         {
            return;
         }

         Dispatcher.InvokeAsync( async () => await pane.Terminal.WriteDataAsync( shown ) );
      };

      // The branch is chosen by identity: while this ssh backs state.Second the pane ended, and
      // once a promotion has made it state.SshSession the host ended. A clean pane exit sets
      // ClosingAfterExit and closes after 500 ms, but only if the pane is still second by then; an
      // unclean one goes to PaneLost.
      ssh.Disconnected += clean => Dispatcher.InvokeAsync( async () =>
      {
         if ( state.Second == pane )
         {
            pane.Ended = true;
            SetPaneStatus( pane, TabStatus.Disconnected );

            if ( clean )
            {
               pane.ClosingAfterExit = true;
               await Task.Delay( 500 );

               if (state.Second == pane)
               {
                  CloseSecondPane( state );
               }
            }
            else
            {
               PaneLost( state, pane, ssh.LostReason );
            }
         }
         else if (state.SshSession == ssh)
         {
            // After the delay the tab may already be gone. If a live pane remains it takes over
            // the tab; otherwise a clean exit closes the tab and an unclean one shows the
            // lost-session state with the service's reason.
            SetTabStatus( state, TabStatus.Disconnected );

            if ( clean )
            {
               await Task.Delay( 700 );

               if ( !_tabs.Contains( state ) )
               {
                  return;
               }

               if ( PaneIsLive( state.Second ) )
               {
                  PromoteSecondPane( state );
               }
               else
               {
                  CloseTab( state, false );
               }
            }
            else
            {
               await Task.Delay( 400 );

               if ( !_tabs.Contains( state ) )
               {
                  return;
               }

               if ( PaneIsLive( state.Second ) )
               {
                  PromoteSecondPane( state );
               }
               else
               {
                  SessionLost( state, true, reason: ssh.LostReason );
               }
            }
         }
      } );

      // Keyboard/paste from this pane's terminal go to its own channel, and a
      // window resize refits the shell — both stay tied to this pane alone.
      pane.InputHandler = data => SendTerminalInput( data, () => pane.Ssh?.SendInput( data ) );
      pane.ResizeHandler = ( columns, lines ) => pane.Ssh?.Resize( columns, lines );
      pane.Terminal.InputReceived += pane.InputHandler;
      pane.Terminal.ResizeReceived += pane.ResizeHandler;

      // Let the pane's layout finish so the measured size matches the pane.
      await Dispatcher.InvokeAsync( () => { }, System.Windows.Threading.DispatcherPriority.Loaded );

      if (PaneDialOver( state, pane ))
      {
         return;
      }

      // Measured after the layout pass above, so the shell starts with the pane's real column and
      // row count.
      var (cols, rows) = await pane.Terminal.FitAndGetSizeAsync();

      if (PaneDialOver( state, pane ))
      {
         return;
      }

      try
      {
         // The startup command is built with a flag for whether the user chose Skip, and dialOver
         // lets the login itself notice a superseded attempt.
         var opt = BuildSshOptions( c, user, pass, link: link, dialOver: () => PaneDialOver( state, pane ), startupCommand: StartupCommandForLogin( c, startup == StartupCommandAnswer.Skip ) );

         MarkPaneDialing( pane );
         // Connect blocks, so it runs on the thread pool to keep the UI responsive during the
         // dial.
         await Task.Run( () => ssh.Connect( opt, cols, rows ) );

         if (PaneDialOver( state, pane ))
         {
            return;
         }

         SetPaneStatus( pane, TabStatus.Connected );
         PaneAttemptSucceeded( pane );

         // The connection is only marked connected while this pane is still the tab's second and
         // the tab is still open.
         if ( state.Second == pane && _tabs.Contains( state ) )
         {
            _vm.MarkConnected( c );
         }

         if ( _broadcastInput )
         {
            UpdateBroadcastBanner();
         }
      }
      catch ( Exception ex )
      {
         if (PaneDialOver( state, pane ))
         {
            return;
         }

         // A cancelled sign-in is first offered to PaneAttemptStopped, then to PaneAttemptFailed;
         // if neither takes it, the split closes without an error dialog.
         if ( SignInCancelled( ex ) && PaneAttemptStopped( pane, ex.Message ) )
         {
            return;
         }

         if ( PaneAttemptFailed( pane, ex.Message ) )
         {
            return;
         }

         if (SignInCancelled( ex ))
         {
            CloseSecondPane( state );
            return;
         }

         ShowWithLink( LocalizationService.T("SSH connection failed:\n{0}", ex.Message), link, LocalizationService.T("Connection Error"), MessageBoxButton.OK, MessageBoxImage.Error );
         CloseSecondPane( state );
      }
   }


   /// <summary>
   /// A pane with no status dot skips everything, including the update to pane.Status.
   /// </summary>
   private void SetPaneStatus( SecondPane pane, TabStatus status )
   {
      if (pane.StatusDot == null)
      {
         return;
      }

      // The SSH worker posts this same call itself; invoked directly from a
      // click handler it would block the UI thread for the whole dial.
      Dispatcher.InvokeAsync( () =>
      {
         PaintDot( pane.StatusDot, DotOf( status, pane.Client ) );
         pane.Status = status;
         ScheduleOpenMarks();
         RefreshLostCards();
      } );
   }

   /// <summary>
   /// Callers pass a link as the hold only when a WinRM session exists, so the tunnel is given to
   /// the shutdown path together with the session.
   /// </summary>
   private static void DisposeWinRmInBackground(
      IWinRmTerminalSession session,
      IDisposable? tunnelHold = null )
      => WinRmShutdown.DisposeThenRelease( session, tunnelHold );

   /// <summary>
   /// Checked in order: a tab not on screen never owns the key, an Enter on an overlay button stays
   /// with the button, and anything typed in the split pane goes to the pane.
   /// </summary>
   private bool OverlayOwnsKey( ConnectionTabState st, KeyEventArgs e, Window from )
   {
      if ( !TabOnScreen( st ) )
      {
         return false;
      }

      var src = e.OriginalSource as DependencyObject;

      // A focused button on the tab's own overlay keeps its Enter.
      if ( src is ButtonBase && e.Key == Key.Enter && IsWithin( st.ReconnectOverlay, src ) )
      {
         return false;
      }

      // Keys typed inside the split pane belong to the pane.
      if ( IsWithin( st.Second?.Container, src ) )
      {
         return false;
      }

      var inOverlay = IsWithin( st.ReconnectOverlay, src );

      // While a pane holds the whole tab, only keys typed on the overlay count.
      if ( PaneHoldsTheTab( st.Second ) )
      {
         // Example: if the pane holds the whole tab and Escape is pressed in the tab body, this
         // returns false and the key goes on to the terminal.
         return inOverlay;
      }

      // Otherwise the key counts when it comes from the overlay, the body or the tab header, has
      // no source, comes from the sending window itself, or, for the main window, from the tabs
      // control.
      return inOverlay || IsWithin( st.Body, src ) || IsWithin( st.TabItem, src ) || src == null || ReferenceEquals( src, from ) || ( Equals( from, this ) && ReferenceEquals( src, ConnectionTabsCtrl ) );
   }

   private void OverlayKey( ConnectionTabState st, KeyEventArgs e, Window from )
   {
      var overlay = st.ReconnectOverlay;

      if ( overlay == null || overlay.Visibility != Visibility.Visible )
      {
         return;
      }

      if ( !OverlayOwnsKey( st, e, from ) )
      {
         return;
      }

      // Only unmodified Enter and Escape are handled, so shortcuts like Ctrl+Enter pass through.
      if ( Keyboard.Modifiers != ModifierKeys.None )
      {
         return;
      }

      if ( e.Key == Key.Enter )
      {
         e.Handled = true;

         // When the card does not take the reconnect, the tab reconnects itself.
         if ( !ReconnectFromCard( st.AutoReconnect ) )
         {
            ReconnectTab( st, false, confirm: true );
         }
      }
      else if ( e.Key == Key.Escape )
      {
         e.Handled = true;

         // Escape first stops a running countdown; only when none is running does it close the
         // dead tab.
         if ( !CancelCountdown( st.AutoReconnect ) )
         {
            CloseDeadTab( st );
         }
      }
   }

   private void CloseFailedTab( ConnectionTabState state )
   {
      // The link is invalidated before any branch, so neither a promotion nor a reconnect reuses
      // it as it was.
      state.Link?.Invalidate();

      if ( PaneIsLive( state.Second ) )
      {
         PromoteSecondPane( state );
         return;
      }

      // A pane that holds the tab, or any pane reconnect entry for this tab that is running,
      // waiting on a question or about to ask, keeps the tab open in the lost state so that work
      // can carry on.
      if ( PaneHoldsTheTab( state.Second ) ||
         _autoEntries.Any( e => e.IsPane && e.Tab == state &&
            ( e.Machine.Phase != AutoReconnectPhase.Stopped || e.QuestionWaiting || e.AskPending ) ) )
      {
         SessionLost( state );
         return;
      }

      CloseTab( state, false );
   }

   private void CloseDeadTab( ConnectionTabState state )
   {
      // Confirmation is asked only when the pane holds the tab; declining leaves everything as it
      // is.
      if (state.Second is { } spd && PaneHoldsTheTab( spd )
         && AppDialog.Show( LocalizationService.T("The session in the split pane ({0}) will be closed. Continue?", PaneLabel( spd )), LocalizationService.T("Close"), MessageBoxButton.YesNo, MessageBoxImage.Question ) != MessageBoxResult.Yes )
      {
         return;
      }

      CloseTabAsked( state );
   }

   private static string PaneLabel( SecondPane pane ) => pane.Client.NameOrHostShown;

   /// <summary>
   /// replacing keeps the pane's reconnect entry and skips resuming, and resumeParked false skips
   /// resuming only.
   /// </summary>
   private void CloseSecondPane( ConnectionTabState state, bool replacing = false, bool resumeParked = true )
   {
      if ( state.Second is not { } pane || state.SplitHost is not { } grid )
      {
         return;
      }
      // Second is cleared before disposal, so a Disconnected event raised while disposing matches
      // neither branch of the handler and does nothing.
      state.Second = null;
      ScheduleOpenMarks();

      // Unless the pane is being replaced, its own reconnect card goes with it.
      if ( !replacing && pane.AutoReconnect != null )
      {
         ForgetPaneEntry( pane.AutoReconnect );
      }

      if ( pane.InputHandler != null )
      {
         pane.Terminal.InputReceived -= pane.InputHandler;
      }

      if ( pane.ResizeHandler != null )
      {
         pane.Terminal.ResizeReceived -= pane.ResizeHandler;
      }

      try { pane.Ssh?.Dispose(); } catch { }
      var winRm = pane.WinRm;
      // Never wait on WinRM here (UI thread → close-session hang).
      DisposeWinRmInBackground( winRm, winRm != null ? pane.Link : null );
      pane.WinRmInput = null;
      try { pane.Terminal?.Dispose(); } catch { }

      if ( winRm == null )
      {
         pane.Link?.Dispose();
      }

      pane.Link = null;
      if ( pane.Splitter != null )
      {
         grid.Children.Remove( pane.Splitter );
      }
      if ( pane.Container != null )
      {
         grid.Children.Remove( pane.Container );
      }
      // Clearing the definitions returns the split host to one cell, and the host body is placed
      // back in it.
      grid.ColumnDefinitions.Clear();
      grid.RowDefinitions.Clear();

      if ( state.Body != null )
      {
         Grid.SetColumn( state.Body, 0 );
         Grid.SetRow( state.Body, 0 );
      }

      UpdateTabTitle( state );

      if ( !replacing && resumeParked )
      {
         ResumeParkedTab( state );
      }
   }

   private void PromoteSecondPane( ConnectionTabState state )
   {
      if ( state.Second is not { } pane || state.SplitHost is not { } grid )
      {
         return;
      }
      // Clearing Second first means the pane's ssh, once it becomes state.SshSession, reports
      // later disconnects through the host branch of its handler.
      state.Second = null;
      ScheduleOpenMarks();

      // Once the pane is promoted, its own reconnect card is no longer needed.
      if ( pane.AutoReconnect is { } promotedEntry )
      {
         ForgetPaneEntry( promotedEntry );
      }

      // Detach the host's own input handlers if they were attached.
      if ( state.Terminal != null && state.InputHandler != null )
      {
         state.Terminal.InputReceived -= state.InputHandler;
      }

      if ( state.Terminal != null && state.ResizeHandler != null )
      {
         state.Terminal.ResizeReceived -= state.ResizeHandler;
      }

      var oldSsh = state.SshSession;
      var oldAi = state.AiPanel;

      // The AI panel may still be running commands on this channel, so it is
      // disposed before the SSH session it uses.
      if ( oldAi is not null && oldSsh is not null )
      {
         DisposeAiPanelThenSshAsync( oldAi, oldSsh );
      }
      else
      {
         try { oldAi?.Dispose(); } catch { }
         try { oldSsh?.Dispose(); } catch { }
      }
      try { state.SftpPanel?.Dispose(); } catch { }

      // Captured before the field is cleared so it can be shut down together with the old link
      // below.
      var oldWinRm = state.WinRmSession;
      try { state.TelnetSession?.Dispose(); } catch { }
      state.TelnetSession = null;
      try { state.SerialSession?.Dispose(); } catch { }
      state.SerialSession = null;
      state.WinRmSession = null;
      state.WinRmInput = null;
      state.AiPanel = null;
      state.AiAgent = null;
      state.Tap = null;
      state.AiTerminal = null;

      var oldTerminal = state.Terminal;

      state.SshSession = null;
      state.SftpPanel = null;

      // The host drops its own link and adopts the pane's.
      var oldLink = state.Link;
      state.Link = pane.Link;
      pane.Link = null;

      if ( oldWinRm != null )
      {
         DisposeWinRmInBackground( oldWinRm, oldLink );
      }
      else
      {
         oldLink?.Dispose();
      }

      if ( state.Body != null )
      {
         grid.Children.Remove( state.Body );
      }

      if ( pane.Splitter != null )
      {
         grid.Children.Remove( pane.Splitter );
      }
      if ( pane.Container != null )
      {
         grid.Children.Remove( pane.Container );
      }
      grid.ColumnDefinitions.Clear();
      grid.RowDefinitions.Clear();

      // Adopt the surviving pane's resources as the host connection.
      var newTerminal = pane.Terminal;

      // The pane's terminal still sits in the pane's container, and a WPF element can have only
      // one parent, so it is removed before being added to the split host.
      if ( newTerminal.Parent is Grid parentGrid )
      {
         parentGrid.Children.Remove( newTerminal );
      }

      Grid.SetColumn( newTerminal, 0 );
      Grid.SetRow( newTerminal, 0 );
      grid.Children.Add( newTerminal );

      // The pane's terminal replaces the host's; the detached host terminal goes.
      if ( !ReferenceEquals( oldTerminal, newTerminal ) )
      {
         try { oldTerminal?.Dispose(); } catch { }
      }

      state.Client = pane.Client;
      state.Terminal = newTerminal;
      state.SshSession = pane.Ssh;
      state.WinRmSession = pane.WinRm;
      state.WinRmInput = pane.WinRmInput;

      state.InputHandler = pane.InputHandler;
      state.ResizeHandler = pane.ResizeHandler;

      state.Body = newTerminal;

      // The promoted session brings no files or AI panel of its own.
      if ( state.FilesButton != null )
      {
         state.FilesButton.Visibility = Visibility.Collapsed;
      }

      if ( state.AiButton != null )
      {
         // The suppression flag together with unchecking keeps the AI panel closed for the
         // promoted session.
         state.AiButtonSuppressed = true;
         state.AiButton.IsChecked = false;
         state.AiButton.Visibility = Visibility.Collapsed;
      }

      // A card from the old connection must not outlive the session that
      // just took over the tab.
      if ( state.ReconnectOverlay != null )
      {
         state.ReconnectOverlay.Visibility = Visibility.Collapsed;
      }

      newTerminal.Visibility = Visibility.Visible;

      if ( state.ToolbarTitle != null )
      {
         state.ToolbarTitle.Text = ToolbarLabelFor( state.Client );
      }

      if ( state.TitleIcon is { Parent: Panel titleIconParent } oldIcon )
      {
         // The new badge is inserted at the old one's index so the header keeps its order.
         var titleIconIndex = titleIconParent.Children.IndexOf( oldIcon );
         var newIcon = TypeBadge( state.Client.GlyphType, oldIcon.Margin );

         titleIconParent.Children.RemoveAt( titleIconIndex );
         titleIconParent.Children.Insert( titleIconIndex, newIcon );
         state.TitleIcon = newIcon;
      }

      state.TitleMark?.Follow( state.Client );

      UpdateTabTitle( state );

      if ( state.LabelStripe != null )
      {
         PaintLabelStripe( state.LabelStripe, state.Client );
      }

      // The tab takes the pane's current state, so promoting a pane that has dropped shows the tab
      // as disconnected.
      SetTabStatus( state, pane.IsConnected ? TabStatus.Connected : TabStatus.Disconnected );
   }
}
