/*
 * Gives MainWindow a modal username and password prompt, plus the callbacks that tie SSH shell,
 * WinRM and ARD sessions to their tabs. Shell output passes through the echo filter, then the tmux
 * mark filter when tmux was typed, then the session log and the tap. On the dispatcher it is
 * written to the terminal, and a cwd parser may steer the SFTP panel. WinRM output takes a similar
 * path through the line editor and the command terminal. Session-end callbacks hop to the
 * dispatcher, wait briefly, then close the tab, promote a live second pane or report the loss.
 * Shell integration is typed by a background loop, with ShellIntegrationSent as a bitmask shared
 * with the tmux handler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using FluentFTP;
using Microsoft.Extensions.AI;
using Renci.SshNet;
using TerminalManager.Controls;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.Ai;
using TerminalManager.Services.WinRm;

namespace TerminalManager.Views;

public partial class MainWindow : Window
{
   /// <summary>Prompts for manual credentials for a protocol that cannot derive a username
   /// (IPMI, WinRM-NTLM). Returns false on cancel; <paramref name="saveCredentials"/> reflects the checkbox.</summary>
   private bool PromptAnyCredentials(string protocolName, out string? username, out string? password,
      out bool saveCredentials, string? defaultUsername = null, System.Threading.CancellationToken dismiss = default)
   {
      // These locals are captured by the OK handler and change only when its validation passes, so
      // closing the dialog any other way leaves null outputs and a false result.
      string? manualUsername = null;
      string? manualPassword = null;
      bool saveCreds = false;
      bool result = false;

      var promptWin = new Window {
         Title = protocolName,
         Width = 360, SizeToContent = SizeToContent.Height,
         WindowStartupLocation = WindowStartupLocation.CenterOwner,
         Owner = this,
         ResizeMode = ResizeMode.NoResize,
         Foreground = ThemePalette.Fg,
         Background = ThemePalette.Bg,
      };
      var _dl = new DialogLifetime(promptWin);
      var panel = new StackPanel { Margin = new Thickness(16) };

      panel.Children.Add(new TextBlock {
         Text = protocolName,
         Foreground = ThemePalette.Fg, FontSize = 13, FontWeight = FontWeights.SemiBold,
         Margin = new Thickness(0,0,0,12),
      });

      var userTb = new TextBox {
         Text = defaultUsername ?? "", Padding = new Thickness(6), BorderBrush = ThemePalette.Border,
         BorderThickness = new Thickness(1), Margin = new Thickness(0,0,0,8),
      };
      panel.Children.Add(new TextBlock { Text = "Username", Foreground = ThemePalette.Fg3, FontSize = 11, Margin = new Thickness(0,0,0,4) });
      panel.Children.Add(userTb);

      panel.Children.Add(new TextBlock { Text = "Password", Foreground = ThemePalette.Fg3, FontSize = 11, Margin = new Thickness(0,0,0,4) });
      var passRow = new Grid();
      passRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      passRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

      var passBox = new PasswordBox {
         Padding = new Thickness(6,6,36,6), BorderBrush = ThemePalette.Border,
         BorderThickness = new Thickness(1),
      };
      var passText = new TextBox {
         Padding = new Thickness(6,6,36,6), BorderBrush = ThemePalette.Border,
         Visibility = Visibility.Collapsed,
      };
      // passText sits in the same grid cell as passBox; the show toggle swaps which one is visible
      // and also copies the text across explicitly in each direction.
      passText.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding("Password")
         { Source = passBox, Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
      // Both boxes span both columns so the toggle button in the Auto column overlays their right
      // edge, inside the 36-pixel right padding.
      Grid.SetColumnSpan(passBox, 2);
      Grid.SetColumnSpan(passText, 2);
      passRow.Children.Add(passBox);
      passRow.Children.Add(passText);
      var showPassBtn = new ToggleButton {
         Width = 28, Height = 24,
         ToolTip = "Show password",
         HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
         VerticalAlignment = System.Windows.VerticalAlignment.Center,
         Margin = new Thickness(0,0,4,0),
         Content = new System.Windows.Shapes.Path {
            Width = 14, Height = 14,
            Data = Geometry.Parse("M1,7 C3,2.5 11,2.5 13,7 C11,11.5 3,11.5 1,7 Z M7,4.8 A2.2,2.2 0 1,0 7,9.2 A2.2,2.2 0 1,0 7,4.8 Z"),
            Stroke = ThemePalette.Fg3, StrokeThickness = 1.3,
         },
         Style = (Style)FindResource("ToolBtn"),
      };
      showPassBtn.Checked += (_, _) =>
      {
         passText.Text = passBox.Password;
         passText.Visibility = Visibility.Visible;
         passBox.Visibility = Visibility.Collapsed;
         // Focus after the Visibility switch: focusing a Collapsed TextBox is a silent no-op, which left
         // the caret blinking in the password box with no way back to it except clicking.
         passText.Focus();
         passText.CaretIndex = passText.Text.Length;
         passText.SelectAll();
      };
      showPassBtn.Unchecked += (_, _) =>
      {
         // Copies the plain-text edits back before the password box is shown again, so typing done
         // while revealed is kept.
         passBox.Password = passText.Text;
         passBox.Visibility = Visibility.Visible;
         passText.Visibility = Visibility.Collapsed;
         passBox.Focus();
         passBox.Password = passText.Text;
      };
      passRow.Children.Add(showPassBtn);

      panel.Children.Add(passRow);

      var saveCheck = new CheckBox { Content = "Save credentials", Margin = new Thickness(0,10,0,0), Foreground = ThemePalette.Fg3, FontSize = 11 };
      panel.Children.Add(saveCheck);

      // The cancel action only closes the window, so result stays false.
      var btns = CreateDialogButtons(out var okBtn, () => promptWin.Close());
      panel.Children.Add(btns);

      okBtn.Click += (_, _) =>
      {
         // Reads whichever box is currently showing, because edits in the revealed box reach
         // passBox only when the toggle is unchecked.
         var p = showPassBtn.IsChecked == true ? passText.Text : passBox.Password;
         // A blank or whitespace-only username or password leaves the dialog open; the username is
         // trimmed but the password is kept exactly as typed.
         if (string.IsNullOrWhiteSpace(userTb.Text) || string.IsNullOrWhiteSpace(p)) return;
         manualUsername = userTb.Text.Trim();
         manualPassword = p;
         saveCreds = saveCheck?.IsChecked == true;
         result = true;
         promptWin.Close();
      };

      // Enter in the username box moves on to the password.
      userTb.KeyDown += (_, e) =>
      {
         if (e.Key != Key.Enter) return;
         e.Handled = true;
         passBox.Focus();
      };

      promptWin.Content = panel;
      // This dialog can run on top of a hidden modal chain (the protocol picker opens it directly), where a
      // hard owner gets disabled on Show and every keystroke beeps. Activation relays to an active owner first.
      _dl.ShowOverModalChain();
      // The outputs are copied from the locals that the OK handler filled in.
      username = manualUsername;
      password = manualPassword;
      saveCredentials = saveCreds;
      return result;
   }

}

/// <summary>
/// A live shell tab backed by an SSH PTY.
/// </summary>
public partial class MainWindow
{
   /// <summary>
   /// A shell tab must have a terminal; tabs being auto-replaced are excluded here and in the
   /// session-tab check below.
   /// </summary>
   private static bool IsShellTabOf(ConnectionTabState t, Client c) =>
      t.Client.Id == c.Id && t.Terminal != null && !t.AutoReplacing;

   /// <summary>
   /// Unlike the shell check, this matches a client's tab whether or not it has a terminal.
   /// </summary>
   private static bool IsSessionTabOf(ConnectionTabState t, Client c) =>
      t.Client.Id == c.Id && !t.AutoReplacing;

   /// <summary>The SSH session ended: a clean exit closes the tab (or promotes a live second pane),
   /// anything else is reported as a lost session.</summary>
   private void OnShellSessionEnded(ConnectionTabState state, SshTerminalService ssh, bool clean) =>
      Dispatcher.InvokeAsync(() => HandleShellSessionEndedAsync(state, ssh, clean));

   /// <summary>
   /// A clean exit waits 700 ms and an unclean one 400 ms. After either delay the tab is looked up
   /// again, since it may have been closed meanwhile. A live second pane takes over in both cases,
   /// so the tab is closed or reported lost only when no other pane survives.
   /// </summary>
   private async Task HandleShellSessionEndedAsync(ConnectionTabState state, SshTerminalService ssh, bool clean)
   {
      SetTabStatus(state, TabStatus.Disconnected);
      if (clean)
      {
         await Task.Delay(700);
         if (!_tabs.Contains(state)) return;
         if (PaneIsLive(state.Second))
            PromoteSecondPane(state);
         else
            CloseTab(state, false);
         return;
      }
      await Task.Delay(400);
      if (!_tabs.Contains(state)) return;
      if (PaneIsLive(state.Second))
      {
         PromoteSecondPane(state);
         return;
      }
      // The service's LostReason is passed on so the loss report can show why the session dropped.
      SessionLost(state, true, ssh.LostReason);
   }

   private static bool IsShellConnected(SshTerminalService ssh) => ssh.IsConnected;

   /// <summary>
   /// Registers the tmux mark command with the echo filter so its echo can be removed from the
   /// output.
   /// </summary>
   private static void ExpectTmuxMarkEcho(ShellIntegrationEchoFilter shellIntegrationEcho) =>
      shellIntegrationEcho.Expect("true __FENNENEX_TMUX__;");

   private void OnShellTmuxStateChanged(ConnectionTabState state, TmuxState st) =>
      Dispatcher.InvokeAsync(() =>
      {
         // Starting counts as active, so the title reflects tmux while it is still coming up.
         state.TmuxActive = st is TmuxState.Active or TmuxState.Starting;
         UpdateTabTitle(state);
         // Inside a fresh tmux pane the shell integration has to be typed again.
         if (st == TmuxState.Active && state.ShellIntegrationSent != 0)
         {
            int sent = state.ShellIntegrationSent;
            state.ShellIntegrationSent = 0;
            EnsureShellIntegration(state, (sent & 1) != 0, (sent & 2) != 0);
         }
      });

   private void OnShellDataReceived(ConnectionTabState state, SshTerminalService ssh, ShellIntegrationEchoFilter shellIntegrationEcho,
      TmuxMarkDetector tmuxMarks, TerminalTap tap, TerminalControl terminal, CwdOscParser cwdParser, SftpPanel sftp, string data)
   {
      // TypeShellIntegrationAsync reads this timestamp to decide whether the shell has been quiet
      // for 300 ms.
      state.LastOutputUtc = DateTime.UtcNow;
      // The echo filter runs first; an empty result means the whole chunk was echo and nothing
      // further is done.
      string text = shellIntegrationEcho.Feed(data);
      if (text.Length == 0) return;
      // Tmux marks are stripped only when tmux was typed into this session.
      if (ssh.TmuxTyped)
         text = tmuxMarks.Filter(text);
      // The session log receives text after echo and tmux filtering but before the tap, so it may
      // hold output that the tap keeps off the screen.
      state.SessionLog?.Write(text);
      string shown = tap.Feed(text);
      if (shown.Length == 0) return;
      // The terminal write and the cwd parse run on the UI thread, and the parser only sees text
      // that was actually shown.
      Dispatcher.InvokeAsync(async () =>
      {
         await terminal.WriteDataAsync(shown);
         string? cwd = cwdParser.Feed(shown);
         if (cwd != null)
         {
            state.LastCwd = cwd;
            state.LastCwdUtc = DateTime.UtcNow;
            sftp.SyncToPath(cwd);
         }
      });
   }

   private void SendShellTabInput(ConnectionTabState state, string data) =>
      SendTerminalInput(data, () => state.Tap?.SendUserInput(data));

   private static void ResizeShellTab(ConnectionTabState state, uint cols, uint rows) =>
      state.SshSession?.Resize(cols, rows);

   private bool IsShellTabGone(ConnectionTabState state) =>
      _windowClosed || !_tabs.Contains(state);

   private RoutedEventHandler ShellIntegrationClickHandler(ConnectionTabState state, bool first, bool second) =>
      (_, _) => EnsureShellIntegration(state, first, second);

   private static void ConnectShellSession(SshTerminalService ssh, SshConnectOptions opt, uint cols, uint rows) =>
      ssh.Connect(opt, cols, rows);

   /// <summary>Duplicate with cwd: types the cd into the duplicated shell once it sits at an idle prompt.</summary>
   private static async Task TypeDuplicateCwdAsync(TerminalTap dupTap, SshTerminalService ssh, string quoted)
   {
      string line = "cd " + quoted + "\n";
      // Waits up to 6 s for an idle prompt while connected; on failure the cd is skipped and only
      // logged.
      if (!await dupTap.TypeAtIdlePromptAsync(line, () => ssh.IsConnected, TimeSpan.FromSeconds(6)))
         AppLog.Write("ssh", "Duplicate with cwd: no idle prompt within 6 s, the cd was not typed");
   }

   /// <summary>Types the shell integration line once the shell has gone quiet; gives up after 400 tries
   /// or when the session drops, restoring the previous mask.</summary>
   private async Task TypeShellIntegrationAsync(ConnectionTabState state, SshTerminalService ssh, int mask, int previousMask, string line)
   {
      // Bash detection is cached on the tab; null means not yet checked, so the check runs once
      // per tab.
      state.ShellIntegrationUsesBash ??= ssh.UsesBashLoginShell();
      if (state.ShellIntegrationUsesBash != true)
      {
         // The mask is rolled back only if it still equals this request's mask, so a newer request
         // is not overwritten.
         if (state.ShellIntegrationSent == mask)
            state.ShellIntegrationSent = previousMask;
         return;
      }
      // At 150 ms per try, 400 tries bound the wait to about 60 s of delays, and the loop ends
      // early on disconnect.
      for (int tries = 0; tries < 400 && ssh.IsConnected; tries++)
      {
         await Task.Delay(150);
         // Another request has changed ShellIntegrationSent, so this one is abandoned without
         // rollback.
         if (state.ShellIntegrationSent != mask) return;
         // Output within the last 300 ms means the shell is not quiet yet, so the loop waits for
         // the next tick.
         if (DateTime.UtcNow - state.LastOutputUtc <= TimeSpan.FromMilliseconds(300)) continue;
         // The send runs on the dispatcher; a false result means no tap or no automation slot, and
         // the loop retries.
         if (await Dispatcher.InvokeAsync(() => TrySendShellIntegrationLine(state, line)))
         {
            AppLog.Write("ssh", $"shell integration typed (mask {mask}) after {tries + 1} tries");
            return;
         }
      }
      AppLog.Write("ssh", $"shell integration not typed (mask {mask}): " + (state.Tap?.AutomationState ?? "no tap"));
      // Rolls back after a timeout or a dropped session, under the same still-current check as
      // above.
      if (state.ShellIntegrationSent == mask)
         state.ShellIntegrationSent = previousMask;
   }

   private static bool TrySendShellIntegrationLine(ConnectionTabState state, string line)
   {
      var tap = state.Tap;
      // Returns false when automation cannot begin, which the caller treats as try again later.
      if (tap == null || !tap.TryBeginAutomation()) return false;
      // The expected echo is registered before the line is sent, so the echoed marker is filtered
      // rather than shown.
      state.EchoFilter?.Expect(": __FENNENEX_SHELL_INTEGRATION__;");
      try
      {
         tap.SendInput(line);
      }
      finally
      {
         // Ending automation in finally releases the tap even if SendInput throws.
         tap.EndAutomation(true);
      }
      return true;
   }

   private static void RemoveAiPanelWidth(AppSettings s, string key) => s.AiPanelWidths.Remove(key);

   /// <summary>Asks about an unknown host key once per host, port and fingerprint; a dismissed prompt rejects.</summary>
   private HostKeyDecision DecideHostKeyOnce(HostKeyPromptInfo info, object gate, Dictionary<string, HostKeyDecision> decisions,
      Func<bool> dialOver, SessionWindow dialWindow)
   {
      // The key joins host, port and SHA-256 fingerprint; for host h on port 22 with fingerprint f
      // it is "h:22|f", so a changed key on the same host prompts again.
      string key = $"{info.Host}:{info.Port}|{info.FingerprintSha256}";
      // The lock is held while the dialog is open, so concurrent hops asking about the same key
      // share one prompt and one answer.
      lock (gate)
      {
         if (decisions.TryGetValue(key, out var known)) return known;
         var asked = AskHostKey(info, dialOver, dialWindow);
         // A dismissed prompt is not cached, so a later attempt for the same key asks again.
         if (!asked.HasValue) return HostKeyDecision.Reject;
         decisions[key] = asked.Value;
         return asked.Value;
      }
   }

   /// <summary>
   /// When the hop goes through a jump client, its label is passed so the prompt names that host; a
   /// direct hop gets null.
   /// </summary>
   private string[] AskSshAuthForHop(SshAuthChallenge challenge, System.Threading.CancellationToken dismiss, object gate,
      Client? jumpClient, Func<bool> dialOver, SessionWindow dialWindow) =>
      AskSshAuth(challenge, dismiss, gate, jumpClient == null ? null : ClientDialog.JumpHostLabel(jumpClient), dialOver, dialWindow);

   private void OnWinRmEcho(TerminalControl terminal, string echo) =>
      Dispatcher.InvokeAsync(() => terminal.WriteDataAsync(echo));

   private void OnWinRmOutput(ConnectionTabState state, WinRmLineEditor lineEditor, WinRmCommandTerminal aiTerminal,
      TerminalControl terminal, string text)
   {
      // WinRM logs the raw text before echo filtering, unlike the shell path, which logs after its
      // echo filter.
      state.LastOutputUtc = DateTime.UtcNow;
      state.SessionLog?.Write(text);
      // The line editor removes its own echo, then records the remaining output.
      string filtered = lineEditor.FilterEcho(text);
      lineEditor.NoteOutput(filtered);
      // The command terminal may hold text back; an empty result writes nothing.
      string shown = aiTerminal.Feed(filtered);
      if (shown.Length == 0) return;
      Dispatcher.InvokeAsync(() => terminal.WriteDataAsync(shown));
   }

   private static void ExpectWinRmSecret(WinRmLineEditor lineEditor, bool secret) => lineEditor.ExpectSecret(secret);

   private static void ExpectWinRmAnswer(WinRmLineEditor lineEditor, bool waiting) => lineEditor.ExpectAnswer(waiting);

   private void OnWinRmSessionEnded(ConnectionTabState state, bool clean) =>
      Dispatcher.InvokeAsync(async () =>
      {
         SetTabStatus(state, TabStatus.Disconnected);
         // After a 400 ms pause the loss is always reported, with ConnectionLoss.WinRmLost
         // deciding how the clean flag is presented.
         await Task.Delay(400);
         SessionLost(state, ConnectionLoss.WinRmLost(clean), null);
      });

   private void OnWinRmInput(ConnectionTabState state, WinRmLineEditor lineEditor, WinRmCommandTerminal aiTerminal,
      TerminalControl terminal, string data)
   {
      // The line editor edits input locally; its result carries the echo to draw, an interrupt
      // flag with the discarded text, and the lines to send.
      var key = lineEditor.OnInput(data);
      if (key.Echo.Length > 0)
         Dispatcher.InvokeAsync(() => terminal.WriteDataAsync(key.Echo));
      // An interrupt cancels pending input on the session, passing along what the editor
      // discarded.
      if (key.Interrupt)
         state.WinRmSession?.CancelInput(key.Discarded);
      // Completed lines go through the command terminal rather than straight to the session.
      foreach (string send in key.Sends)
         aiTerminal.SendUserInput(send);
   }

   private void SendWinRmTabInput(ConnectionTabState state, WinRmLineEditor lineEditor, WinRmCommandTerminal aiTerminal,
      TerminalControl terminal, string data) =>
      SendTerminalInput(data, () => OnWinRmInput(state, lineEditor, aiTerminal, terminal, data));

   private static void ResizeWinRmTab(ConnectionTabState state, uint cols, uint rows) =>
      state.WinRmSession?.Resize(cols, rows);

   private static void SetArdDiagnosticsOverlay(ArdControl ard, bool on) => ard.ShowDiagnosticsOverlay = on;

   /// <summary>
   /// Any status other than "connecting" or "connected", including unknown strings, maps to
   /// Disconnected.
   /// </summary>
   private void OnArdStatus(ConnectionTabState state, string s) =>
      Dispatcher.InvokeAsync(() => SetTabStatus(state, s switch
      {
         "connecting" => TabStatus.Connecting,
         "connected" => TabStatus.Connected,
         _ => TabStatus.Disconnected,
      }));

   private void CloseArdTabIfOpen(ConnectionTabState s)
   {
      // The tab may already have been closed by the user, so it is closed only if still listed.
      if (_tabs.Contains(s))
         CloseTab(s, false);
   }
}
