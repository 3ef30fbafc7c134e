using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Views
{
    /// <summary>
    /// Answers the SSH server's keyboard-interactive challenge: whatever named fields a sshd
    /// keyboard-interactive module invented (one-time codes, second factors), shown as an
    /// ordinary masked field each. A modal like every credential prompt here, with one extra
    /// duty: once the challenge is abandoned this dialog dismisses itself.
    /// </summary>
    public partial class SshAuthPromptDialog : Window
    {
        /// <summary>Widest answer accepted per field.</summary>
        public const int AnswerMax = 4096;

        /// <summary>
        /// One challenge field: the masked input with its reveal toggle for secret
        /// answers, or the clear <see cref="Shown"/> box for prompts sent with
        /// <c>echo=true</c>, which is displayed and typed in the clear.
        /// </summary>
        private sealed record Field(PasswordBox? Hidden, TextBox Shown, ToggleButton? Reveal)
        {
            /// <summary>The field's current answer.</summary>
            public string Value => Hidden is { } h && Reveal?.IsChecked != true ? h.Password : Shown.Text;

            /// <summary>The box that takes keyboard focus — the one presently displaying.</summary>
            public Control Focusable => Hidden is { } h && Reveal?.IsChecked != true ? h : Shown;

            /// <summary>Blanks both boxes ahead of the secret leaving this object's care.</summary>
            public void Clear()
            {
                // Each box is cleared, whichever of the two is currently on screen.
                Hidden?.Clear();
                Shown.Clear();
            }
        }

        private readonly System.Collections.Generic.List<Field> _fields = new();
        private string[]? _answers;
        // _dismissed: the challenge was abandoned and the dialog closed itself.
        // _closed: the modal loop has returned; no further dismissal is attempted.
        private bool _dismissed;
        private bool _closed;

        public SshAuthPromptDialog(SshAuthChallenge challenge, string? jumpHost = null)
        {
            ArgumentNullException.ThrowIfNull(challenge);
            InitializeComponent();
            Icon = AppIcon.Default;
            MonitorWorkAreas.CapHeightToMonitor(this);

            // Hosts, user names and server text are shown exactly as given, never translated.
            foreach (var wired in new DependencyObject[] { TitleText, JumpHostText, InstructionText, UsernameBox, PromptsList })
                LocalizationService.SetSkip(wired, true);
            // The displayed host is passed through SafeForDisplay, as are the jump host and user
            // name below, before it reaches the window.
            var host   = ConnectionRoutingPins.SafeForDisplay(Services.BraromexLink.LinkEndpointResolver.HostOfIdentity(challenge.Host) ?? challenge.Host);
            // The default port 22, or a port of zero or less, is left out, so the title reads
            // "host" rather than "host:22".
            var dest   = challenge.Port <= 0 || challenge.Port == 22 ? host : $"{host}:{challenge.Port}";
            Title            = LocalizationService.T("Sign-in to {0}", dest);
            TitleText.Text   = Title;
            if (!string.IsNullOrWhiteSpace(jumpHost))
            {
                JumpHostText.Text       = LocalizationService.T("Through the jump host {0}",
                                                                ConnectionRoutingPins.SafeForDisplay(jumpHost));
                JumpHostText.Visibility = Visibility.Visible;
            }
            SubText.Text     = LocalizationService.T("The server asks:");
            UsernameBox.Text = ConnectionRoutingPins.SafeForDisplay(challenge.Username);
            if (!string.IsNullOrWhiteSpace(challenge.Instruction))
            {
                InstructionText.Text       = challenge.Instruction.Trim();
                InstructionText.Visibility = Visibility.Visible;
            }
            CancelButton.Content = LocalizationService.T("Cancel");
            OkButton.Content     = LocalizationService.T("OK");

            // Fields are added in the server's prompt order, and answers are read back in that
            // same order, so answer i matches prompt i.
            for (var i = 0; i < challenge.Prompts.Count; i++)
                PromptsList.Items.Add(BuildField(challenge.Prompts[i], i == challenge.Prompts.Count - 1));

            // Focus lands in the first answer box.
            Loaded += (_, _) =>
            {
                if (_fields.Count > 0)
                {
                    var first = _fields[0].Focusable;
                    FocusManager.SetFocusedElement(this, first);
                    first.Focus();
                }
            };
        }

        /// <summary>
        /// One challenge: the server's own question text above the answer box.
        /// </summary>
        private FrameworkElement BuildField(SshAuthPrompt prompt, bool last)
        {
            var panel = new StackPanel();
            var question = new TextBlock
            {
                Text          = prompt.Text.Trim(),
                FontSize      = 11,
                TextWrapping  = TextWrapping.Wrap,
                Margin        = new Thickness(0, 0, 0, 4)
            };
            question.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
            panel.Children.Add(question);

            // The last field has no bottom margin, so the list ends flush with the scroll area.
            var shell = new Border
            {
                Margin = new Thickness(0, 0, 0, last ? 0 : 12)
            };
            shell.SetResourceReference(FrameworkElement.StyleProperty, "FieldShell");
            var grid = new Grid();
            var shown = new TextBox { MaxLength = AnswerMax };
            shown.SetResourceReference(FrameworkElement.StyleProperty, "FieldInput");
            shown.SetResourceReference(TextBoxBase.CaretBrushProperty, "Brush.Primary");
            AutomationNamed(shown, question.Text);

            Field field;
            if (prompt.Echo)
            {
                shown.Padding = new Thickness(12, 0, 12, 0);
                grid.Children.Add(shown);
                field = new Field(null, shown, null);
            }
            else
            {
                var hidden = new PasswordBox { Padding = new Thickness(12, 0, 40, 0), MaxLength = AnswerMax };
                hidden.SetResourceReference(FrameworkElement.StyleProperty, "FieldInput");
                hidden.SetResourceReference(PasswordBox.CaretBrushProperty, "Brush.Primary");
                AutomationNamed(hidden, question.Text);
                shown.Padding    = new Thickness(12, 0, 40, 0);
                shown.Visibility = Visibility.Collapsed;
                var reveal = new ToggleButton();
                reveal.SetResourceReference(FrameworkElement.StyleProperty, "RevealToggle");
                grid.Children.Add(hidden);
                grid.Children.Add(shown);
                grid.Children.Add(reveal);
                field             = new Field(hidden, shown, reveal);
                // Only one box holds the secret at any time: revealing moves it into the clear box
                // and blanks the masked one, and hiding moves it back.
                reveal.Checked   += (_, _) =>
                {
                    shown.Text = hidden.Password;
                    hidden.Clear();
                    hidden.Visibility = Visibility.Collapsed;
                    shown.Visibility  = Visibility.Visible;
                    shown.Focus();
                    // The caret goes to the end so typing after a reveal continues the answer
                    // instead of inserting at the start.
                    shown.CaretIndex  = shown.Text.Length;
                };
                reveal.Unchecked += (_, _) =>
                {
                    hidden.Password  = shown.Text;
                    shown.Clear();
                    shown.Visibility = Visibility.Collapsed;
                    hidden.Visibility = Visibility.Visible;
                    hidden.Focus();
                };
            }
            shell.Child = grid;
            panel.Children.Add(shell);
            _fields.Add(field);
            return panel;
        }

        /// <summary>Gives a box its accessible name — the question each field answers.</summary>
        private static void AutomationNamed(Control box, string name)
            => AutomationProperties.SetName(box, name);

        /// <summary>
        /// Modal, cancellable, and dismissible: the token closes the dialog once sshd
        /// abandons the challenge, and a dismissed dialog returns null.
        /// </summary>
        public string[]? RunModal(CancellationToken dismiss)
        {
            // A challenge already abandoned returns at once, without ever showing the window.
            if (dismiss.IsCancellationRequested)
                return null;
            // The token callback can run on any thread, so Dismiss is posted to this window's
            // dispatcher; disposing the registration stops late callbacks after the dialog
            // returns.
            using var registration = dismiss.Register(() => Dispatcher.BeginInvoke(Dismiss));
            try
            {
                ShowDialog();
                // A dismissal that races with OK still returns null, because the token is checked
                // again after the modal loop ends.
                return _dismissed || dismiss.IsCancellationRequested ? null : _answers;
            }
            finally
            {
                // The typed secrets must not outlive the prompt itself.
                _closed = true;
                foreach (var field in _fields)
                    field.Clear();
                _answers = null;
            }
        }

        /// <summary>
        /// Closes the dialog after the challenge was abandoned. While a window owned by this
        /// one is still visible, the close waits until that window has closed.
        /// </summary>
        private void Dismiss()
        {
            if (_dismissed || _closed)
                return;
            // Closing while an owned window such as a message box is open would pull it down with
            // this one, so the close waits for that window to go away.
            var covering = OwnedWindows.OfType<Window>().FirstOrDefault(w => w.IsVisible);
            if (covering is not null)
            {
                // Dismiss runs again after the covering window closes, which also handles a second
                // owned window that is still open.
                covering.Closed += (_, _) => Dispatcher.BeginInvoke(Dismiss);
                return;
            }
            // The flag is set before Close so RunModal reports a dismissal and not an ordinary
            // cancel.
            _dismissed = true;
            Close();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The answers are captured before DialogResult ends the modal loop, since the fields
            // are blanked as soon as it returns.
            _answers = _fields.Select(f => f.Value).ToArray();
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _answers = null;
            DialogResult = false;
        }
    }
}
