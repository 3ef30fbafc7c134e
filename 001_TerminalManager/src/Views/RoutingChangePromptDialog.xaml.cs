/*
 * Builds a warning window from two ConnectionRouting snapshots and a RoutingChangeKind flag set.
 * The constructor fills the fixed localized text, then the name line, then asks the static
 * Describe for an ordered list of ChangeLine records and turns each one into a row in
 * ChangesPanel. A line with a label becomes a before/after value row, and a line without one
 * becomes a sentence. The two buttons end the dialog, and Accepted becomes true only through
 * Continue.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Views
{
    /// <summary>
    /// The warning put in front of the password when a connection stops pointing at where
    /// it pointed before. The caller says what changed; this window lists each change,
    /// with the value recorded last time above the value now.
    /// </summary>
    public partial class RoutingChangePromptDialog : Window
    {
        /// <summary>
        /// Set to true only by Continue_Click. Cancel, or closing the window any other way, leaves
        /// it false.
        /// </summary>
        public bool Accepted { get; private set; }

        public RoutingChangePromptDialog(string connectionName, ConnectionRouting previous,
                                         ConnectionRouting current, RoutingChangeKind changed,
                                         bool isJumpHost, Func<string, string>? agentName = null)
        {
            // This must run before Localize and the panel additions, because the named elements
            // they write to (TitleText, NameText, ChangesPanel and the buttons) are created here.
            InitializeComponent();
            Icon = AppIcon.Default;
            Localize();

            // The connection name always goes through SafeForDisplay. For a jump host it is then
            // placed into the {0} slot of the sentence below.
            var name = ConnectionRoutingPins.SafeForDisplay(connectionName);
            NameText.Text = isJumpHost
                ? LocalizationService.T("Jump host \"{0}\", which this connection is tunnelled through", name)
                : name;

            // Lines keep the order Describe returns. A null Label picks the plain sentence style,
            // and anything else picks the labelled monospace row.
            foreach (var change in Describe(previous, current, changed, agentName))
                ChangesPanel.Children.Add(change.Label == null ? Sentence(change.Text) : AddressRow(change));
        }

        private void Localize()
        {
            Title = LocalizationService.T("Routing changed");
            TitleText.Text = LocalizationService.T("This connection no longer goes where it did");
            BodyText.Text = LocalizationService.T(
                "The server decides where this connection points, and that part of it is not " +
                "covered by the encryption that protects its password. Anyone allowed to edit " +
                "this connection — including someone who cannot read its password — can point it " +
                "at a machine of their own and have the password sent there.");
            AdviceText.Text = LocalizationService.T(
                "Continue only if you changed this connection yourself, or you know who did.");
            CancelBtn.Content = LocalizationService.T("Cancel");
            ContinueBtn.Content = LocalizationService.T("Connect anyway");
        }

        /// <summary>
        /// A null Label marks a prose line. IsCurrent marks the present value of a before/after
        /// pair, which AddressRow draws bold and spaced from the recorded value.
        /// </summary>
        public sealed record ChangeLine(string? Label, string Text, bool IsCurrent);

        /// <summary>One line per thing that changed, the address rows first and then a
        /// line of prose for anything else that changed, followed by its previous and current
        /// values where it has them. The agent line resolves the agent id to a name when a
        /// lookup is given.</summary>
        public static IReadOnlyList<ChangeLine> Describe(ConnectionRouting previous,
            ConnectionRouting current, RoutingChangeKind changed,
            Func<string, string?>? agentName = null)
        {
            var lines = new List<ChangeLine>();
            // The address pair also appears when no flag is set, so a None value still yields two
            // rows. For example, Credential | Gateway skips this block and yields four lines: the
            // credential sentence, the gateway sentence, and the two gateway rows.
            if (changed.HasFlag(RoutingChangeKind.Address) || changed == RoutingChangeKind.None)
            {
                lines.Add(new ChangeLine(LocalizationService.T("Previously connected to"),
                    ConnectionRoutingPins.FormatAddress(previous), false));
                lines.Add(new ChangeLine(LocalizationService.T("Now points to"),
                    ConnectionRoutingPins.FormatAddress(current), true));
            }
            if (changed.HasFlag(RoutingChangeKind.Credential))
            {
                // Credential and jump host changes get a sentence only, with no before or after
                // values.
                lines.Add(new ChangeLine(null, LocalizationService.T(
                    "The saved credential this connection uses is not the one recorded last time."), false));
            }
            if (changed.HasFlag(RoutingChangeKind.JumpHost))
            {
                lines.Add(new ChangeLine(null, LocalizationService.T(
                    "The jump host this connection is tunnelled through is not the one recorded last time."), false));
            }
            if (changed.HasFlag(RoutingChangeKind.Gateway))
            {
                lines.Add(new ChangeLine(null, LocalizationService.T(
                    "The RD Gateway this connection is relayed through is not the one recorded last time. " +
                    "The gateway is sent the same username and password as the server behind it."), false));
                lines.Add(new ChangeLine(LocalizationService.T("Gateway recorded last time"), GatewayText(previous), false));
                lines.Add(new ChangeLine(LocalizationService.T("Gateway now"), GatewayText(current), true));
            }
            if (changed.HasFlag(RoutingChangeKind.Type))
            {
                // A null Type on either side is shown as an empty string. Both values are passed
                // through SafeForDisplay before filling {0} and {1}.
                lines.Add(new ChangeLine(null, LocalizationService.T(
                    "The kind of connection is not the one recorded last time: it was \"{0}\" and is now \"{1}\". " +
                    "The same saved password would be sent over a different protocol.",
                    ConnectionRoutingPins.SafeForDisplay(previous.Type ?? ""),
                    ConnectionRoutingPins.SafeForDisplay(current.Type ?? "")), false));
            }
            if (changed.HasFlag(RoutingChangeKind.Security))
            {
                lines.Add(new ChangeLine(null, LocalizationService.T(
                    "The security switches of this connection are not the ones recorded last time. A switch that " +
                    "skips the certificate check or turns encryption off lets anyone on the network read the " +
                    "password this connection sends."), false));
                // Both switch sets are rendered by the same DescribeSecuritySwitches call, so the
                // two rows can be compared line for line.
                lines.Add(new ChangeLine(LocalizationService.T("Switches recorded last time"),
                    ConnectionRoutingPins.DescribeSecuritySwitches(previous.Security), false));
                lines.Add(new ChangeLine(LocalizationService.T("Switches now"),
                    ConnectionRoutingPins.DescribeSecuritySwitches(current.Security), true));
            }
            // Both agent rows use AgentText with the same optional lookup. Without a lookup, only
            // ids are shown.
            if (changed.HasFlag(RoutingChangeKind.LinkAgent))
            {
                lines.Add(new ChangeLine(null, LocalizationService.T(
                    "The BURSUlink agent this connection is relayed through is not the one recorded last time. " +
                    "The agent passes on everything this connection sends."), false));
                lines.Add(new ChangeLine(LocalizationService.T("Agent recorded last time"), AgentText(previous, agentName), false));
                lines.Add(new ChangeLine(LocalizationService.T("Agent now"), AgentText(current, agentName), true));
            }
            return lines;
        }

        /// <summary>
        /// An empty or whitespace id reads as "Direct". Otherwise the trimmed id is cut to its
        /// first 12 characters. For a 16-character id "abcdefghijklmnop" with no name found, the
        /// result is "abcdefghijkl…". If the lookup returns "Office", the result is "Office
        /// (abcdefghijkl)". An id of 12 characters or fewer is shown whole.
        /// </summary>
        private static string AgentText(ConnectionRouting routing, Func<string, string?>? agentName)
        {
            if (string.IsNullOrWhiteSpace(routing.LinkAgentId)) return LocalizationService.T("Direct");
            var id = routing.LinkAgentId.Trim();
            var numeral = id.Length > 12 ? id.Substring(0, 12) : id;
            var name = agentName?.Invoke(id);
            // A lookup that returns null or only whitespace is treated the same as having no
            // lookup.
            if (name == null || string.IsNullOrWhiteSpace(name))
                return ConnectionRoutingPins.SafeForDisplay(id.Length > 12 ? numeral + "…" : id);
            return ConnectionRoutingPins.SafeForDisplay(name) + " (" + ConnectionRoutingPins.SafeForDisplay(numeral) + ")";
        }

        /// <summary>
        /// An empty or whitespace gateway host reads as "(none)". Any other value is shown through
        /// SafeForDisplay.
        /// </summary>
        private static string GatewayText(ConnectionRouting routing)
        {
            return string.IsNullOrWhiteSpace(routing.GatewayHost)
                ? LocalizationService.T("(none)")
                : ConnectionRoutingPins.SafeForDisplay(routing.GatewayHost!);
        }

        private static UIElement AddressRow(ChangeLine line)
        {
            // The current value gets a 10-unit top margin, which separates it from the recorded
            // value above it.
            return new StackPanel
            {
                Margin = new Thickness(0, line.IsCurrent ? 10 : 0, 0, 0),
                Children =
                {
                    new TextBlock
                    {
                        // The label is muted and small. The value below it is monospace: the
                        // recorded value uses the hint brush at normal weight, and the current
                        // value uses the primary brush in bold.
                        Text = line.Label,
                        Foreground = (Brush)Application.Current.FindResource("Brush.TextMuted"),
                        FontSize = 11
                    },
                    new TextBlock
                    {
                        Text = line.Text,
                        Foreground = (Brush)Application.Current.FindResource(
                            line.IsCurrent ? "Brush.TextPrimary" : "Brush.TextHint"),
                        FontFamily = ThemeResource.MonoFont,
                        FontSize = 13,
                        FontWeight = line.IsCurrent ? FontWeights.Bold : FontWeights.Normal,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 2, 0, 0)
                    }
                }
            };
        }

        /// <summary>
        /// Prose lines wrap and use the primary brush with a small top gap. The brushes are looked
        /// up in application resources, so those keys must exist when rows are built.
        /// </summary>
        private static UIElement Sentence(string text) => new TextBlock
        {
            Text = text,
            Foreground = (Brush)Application.Current.FindResource("Brush.TextPrimary"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
        };

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            // Both Accepted and DialogResult are set, so a caller can read either the ShowDialog
            // return value or the property afterwards.
            Accepted = true;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Accepted is left false, so a caller checking only that property still sees a
            // refusal.
            DialogResult = false;
            Close();
        }
    }
}
