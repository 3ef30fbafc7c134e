/*
 * Builds the home-screen rows of the main window: rows for sessions that can be restored, rows for
 * the quick connection list, and the small pieces they share, such as type badges, toolbar
 * captions and accent brushes. Each row is a Border whose Tag holds its session or client. Click
 * handlers read that Tag back, pass it through ConfirmConnect and then hand it to HandleConnect,
 * with an "sftp" mode turning into the SFTP flag. Colours come from theme keys, either bound
 * through ThemeResource.Bind or looked up once with a fallback brush. Button handlers for
 * restoring all sessions and connecting the selected client, plus a save that keeps the current
 * selection, sit alongside.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TerminalManager.Controls;
using TerminalManager.Converters;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Views;


public partial class MainWindow
{
    // Row for a session that can be restored: type badge, name, host and an Open
    // button. Clicking the row or the button connects the session.
    private UIElement BuildRestoreSessionRow(RestorableSession session)
    {
        var c = session.Client;
        // Mode is compared exactly against lowercase "sftp". When it matches, the badge shows
        // "sftp" instead of the client's own glyph type and the name gets a "(SFTP)" suffix.
        var isSftp = session.Mode == "sftp";
        // TryFindResource returns null when the key is missing, so the grey and black brushes
        // stand in when no theme supplies these keys.
        var muted = (Brush)(TryFindResource("Brush.TextMuted") ?? Brushes.Gray);
        var text = (Brush)(TryFindResource("Brush.TextPrimary") ?? Brushes.Black);

        // The badge and the button columns size to their content. The star column takes what is
        // left, which is what lets the name and host trim with an ellipsis instead of pushing the
        // button out.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = TypeBadge(isSftp ? "sftp" : c.GlyphType, new Thickness(0, 0, 8, 0));
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var stack = new StackPanel { Orientation = Orientation.Vertical };
        var nameRow = new NameWithMark();
        nameRow.Children.Add(new TextBlock
        {
            Text = isSftp ? c.Name + "  (SFTP)" : c.Name,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = text,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        nameRow.Children.Add(ConnectionMark.For(c, 14));
        stack.Children.Add(nameRow);
        // The host line is left out entirely for an empty or whitespace host. The line that is
        // shown uses HostDisplay rather than Host.
        if (!string.IsNullOrWhiteSpace(c.Host))
        {
            stack.Children.Add(new TextBlock
            {
                Text = c.HostDisplay,
                FontSize = 10.5,
                Foreground = muted,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        // The session is stored in Tag so the click handler reads it from the button itself.
        var open = new Button
        {
            Content = LocalizationService.T("Open"),
            Style = (Style)Application.Current.FindResource("SecondaryBtn"),
            Padding = new Thickness(10, 4, 10, 4),
            MinHeight = 28,
            Margin = new Thickness(8, 0, 0, 0),
            Tag = session,
        };
        open.Click += (_, __) =>
        {
            // Connecting needs both a RestorableSession in Tag and a confirmation; declining the
            // prompt does nothing.
            if (open.Tag is RestorableSession s && ConfirmConnect(s.Client))
            {
                HandleConnect(s.Client, s.Mode == "sftp");
            }
        };
        Grid.SetColumn(open, 2);
        grid.Children.Add(open);

        // Alpha 22 of 255 gives roughly a 9% grey wash over the transparent background.
        var hover = new SolidColorBrush(Color.FromArgb(22, 128, 128, 128));
        var row = new Border
        {
            Child = grid,
            Tag = session,
            Cursor = System.Windows.Input.Cursors.Hand,
            CornerRadius = ThemeResource.ControlRadius,
            Padding = new Thickness(8, 6, 6, 6),
            Margin = new Thickness(0, 1, 0, 1),
            Background = Brushes.Transparent,
        };
        row.MouseEnter += (_, __) => row.Background = hover;
        row.MouseLeave += (_, __) => row.Background = Brushes.Transparent;
        PamClosedWay.Apply(row, c);
        PamClosedWay.ConnectControl(open, c);
        row.MouseLeftButtonUp += (_, e) =>
        {
            // A click that starts on the Open button is left to the button's own Click handler, so
            // the row does not connect a second time.
            if (e.OriginalSource is Button)
            {
                return;
            }

            if (row.Tag is RestorableSession s && ConfirmConnect(s.Client))
            {
                HandleConnect(s.Client, s.Mode == "sftp");
            }
        };
        return row;
    }

    // Fills the quick panel with one row per connection. The count shows
    // "shown / total" when fewer connections are listed than exist.
    private void FillConnectionList(StackPanel panel, System.Collections.Generic.IReadOnlyList<Client> clients, TextBlock count, int total)
    {
        // Clearing first lets the panel be refilled repeatedly without duplicating rows.
        panel.Children.Clear();
        for (var i = 0; i < clients.Count; i++)
        {
            // The first row gets no divider; every later row gets a one-pixel top border that
            // separates it from the row above.
            panel.Children.Add(BuildConnectionRow(clients[i], i > 0));
        }

        // Example: 5 of 12 connections listed gives "5 / 12", all 12 listed gives "12", and none
        // gives an empty count. A list longer than total also shows the plain count.
        count.Text = clients.Count == 0 ? ""
            : clients.Count < total ? $"{clients.Count} / {total}"
            : clients.Count.ToString();
    }

    /// <summary>
    /// Builds one quick-list row: badge, name, connection mark, an optional open-session dot and an
    /// optional right-docked host, with an optional label stripe on top.
    /// </summary>
    private UIElement BuildConnectionRow(Client c, bool divider)
    {
        var muted = (Brush)(TryFindResource("Brush.TextMuted") ?? Brushes.Gray);
        var text = (Brush)(TryFindResource("Brush.TextPrimary") ?? Brushes.Black);

        var nameStack = new StackPanel { Orientation = Orientation.Horizontal };
        nameStack.Children.Add(TypeBadge(c.GlyphType, new Thickness(0, 0, 10, 0)));
        nameStack.Children.Add(new TextBlock
        {
            Text = c.Name,
            FontSize = 13,
            Foreground = text,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        nameStack.Children.Add(MarkAfterName(c));

        // A dot after the name marks a connection that has an open session.
        var openDot = _vm.OpenDotOf(c);
        // SessionDot.None means there is no open session, so no dot is added; any other value is
        // coloured by PaintDot.
        if (openDot != SessionDot.None)
        {
            var dot = new Ellipse
            {
                Width = 6,
                Height = 6,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            PaintDot(dot, openDot);
            nameStack.Children.Add(dot);
        }

        // Hover is a translucent grey wash, so it reads on every theme.
        var hover = new SolidColorBrush(Color.FromArgb(22, 128, 128, 128));

        // Host sits late, dim, ellipsised: it exists for telling two similarly-named
        // connections apart, not as the headline of the row.
        var content = new DockPanel();
        // The host is added before the name stack on purpose. A DockPanel fills its remaining
        // space with the last child, so the name takes the rest of the width while the host keeps
        // to the right, capped at 220.
        if (!string.IsNullOrWhiteSpace(c.Host))
        {
            var host = new TextBlock
            {
                Text = c.HostDisplay,
                FontFamily = ThemeResource.MonoFont,
                FontSize = 11,
                Foreground = muted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
                MaxWidth = 220,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            DockPanel.SetDock(host, Dock.Right);
            content.Children.Add(host);
        }
        content.Children.Add(nameStack);

        // An optional label stripe is laid over the row.
        var grid = new Grid();
        // Content and stripe share the single grid cell, so the stripe, when LabelStripe returns
        // one, is drawn over the content.
        grid.Children.Add(content);
        var stripe = LabelStripe(c);
        if (stripe != null)
        {
            grid.Children.Add(stripe);
        }

        // The border brush is bound to the theme's border key, so the divider line follows theme
        // changes.
        var row = ThemeResource.Bind(new Border
        {
            Child = grid,
            Tag = c,
            Cursor = System.Windows.Input.Cursors.Hand,
            Padding = new Thickness(8, 7, 2, 7),
            BorderThickness = new Thickness(0, divider ? 1 : 0, 0, 0),
            Background = Brushes.Transparent,
        }, Border.BorderBrushProperty, "Brush.Border");
        row.MouseEnter += (_, __) => row.Background = hover;
        row.MouseLeave += (_, __) => row.Background = Brushes.Transparent;
        PamClosedWay.Apply(row, c);

        row.MouseLeftButtonUp += (_, __) =>
        {
            if (row.Tag is Client cl)
            {
                if (ConfirmConnect(cl))
                {
                    // Quick-list rows always pass false, so they connect in the normal mode and
                    // never in SFTP mode.
                    HandleConnect(cl, false);
                }
            }
        };
        return row;
    }

    // A record in Closed way connects without a prompt; any other asks first.
    private bool ConfirmConnect(Client c) =>
        PamClosedWay.IsClosed(c) || AppDialog.Show(
            LocalizationService.T("Connect to {0}?", c.Name),
            LocalizationService.T("Connect"),
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>
    /// Matching is case-sensitive, and any unlisted type falls to the ssh form. Example: ssh, user
    /// "root", HostDisplay "h", port 22 gives "  ssh  root@h:22". The same client with port 0 gives
    /// "  ssh  root@h". The rdp, telnet, vnc, web and serial forms carry no user. Serial puts its
    /// port after " @ ".
    /// </summary>
    internal static string ToolbarLabel(Client c, string effectiveUser = null)
    {
        switch (c.Type)
        {
            case "rdp":
                return $"  rdp  {c.HostDisplay}:{c.Port}";
            case "telnet":
                return $"  telnet  {c.HostDisplay}:{c.Port}";
            case "ftp":
                return $"  ftp  {Login(c, effectiveUser)}{c.HostDisplay}:{c.Port}";
            case "vnc":
                return $"  vnc  {c.HostDisplay}:{c.Port}";
            case "web":
                return "  web  " + c.HostDisplay;
            case "serial":
                return $"  serial  {c.HostDisplay} @ {c.Port}";
            case "winrm":
                return $"  winrm  {Login(c, effectiveUser)}{c.HostDisplay}:{c.Port}";
            case "ard":
                return $"  AppleRD  {Login(c, effectiveUser)}{c.HostDisplay}:{c.Port}";
            default:
                return c.Port > 0
                    ? $"  ssh  {Login(c, effectiveUser)}{c.HostDisplay}:{c.Port}"
                    : "  ssh  " + Login(c, effectiveUser) + c.HostDisplay;
        }
    }

    private static string Login(Client c, string effectiveUser)
    {
        // Only a null effectiveUser falls back to Username. An empty string is kept, and it
        // produces no "user@" prefix.
        var user = effectiveUser ?? c.Username;
        return string.IsNullOrEmpty(user) ? "" : user + "@";
    }

    private string ToolbarLabelFor(Client c) =>
        ToolbarLabel(c, _vm.GetEffectiveCredentials(c).Item1);

    private TextBlock SessionToolbarCaption(Client c) =>
        ThemeResource.Bind(new TextBlock
        {
            Text = ToolbarLabelFor(c),
            FontFamily = ThemeResource.MonoFont,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        }, TextBlock.ForegroundProperty, "Brush.TextMuted");

    private Border SessionToolbarFrame(UIElement child)
    {
        var frame = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10, 6, 10, 6),
            Child = child,
        };
        // Visibility is read from _isExtraFullscreen only when the frame is built; it does not
        // follow later changes here.
        frame.Visibility = _isExtraFullscreen ? Visibility.Collapsed : Visibility.Visible;
        return ThemeResource.Bind(frame,
            Border.BackgroundProperty, "Brush.Surface",
            Border.BorderBrushProperty, "Brush.Border");
    }

    private static FrameworkElement TypeBadge(string type, Thickness margin)
    {
        // Desk and File badge families get their own foreground keys. Every other family uses the
        // terminal colour.
        var foregroundKey = ProtocolDisplayNameConverter.BadgeFamily(type) switch
        {
            "Desk" => "Brush.BadgeDeskFg",
            "File" => "Brush.BadgeFileFg",
            _ => "Brush.BadgeTermFg",
        };
        return ThemeResource.Bind(new TerminalManager.Controls.Icon
        {
            Data = Application.Current?.TryFindResource("Icon." + ProtocolDisplayNameConverter.Glyph(type)) as Geometry,
            Size = 16,
            Margin = margin,
            VerticalAlignment = VerticalAlignment.Center,
            Filled = ProtocolDisplayNameConverter.GlyphIsFilled(type),
            ToolTip = ProtocolDisplayNameConverter.Badge(type),
        }, TerminalManager.Controls.Icon.ForegroundProperty, foregroundKey);
    }

    private static FrameworkElement MarkAfterName(Client c)
    {
        // The cast is needed to set Margin; the 6-pixel left margin separates the mark from the
        // name.
        var mark = (FrameworkElement)ConnectionMark.For(c, 14);
        mark.Margin = new Thickness(6, 0, 0, 0);
        return mark;
    }

    private static string GlyphForType(string type) => ProtocolDisplayNameConverter.Glyph(type);

    private Brush TypeAccent(string type)
    {
        // A null type becomes "" and gets the SSH accent, like any unknown type. Lowercasing lets
        // "RDP" match. "app" shares the RDP accent, and "sftp" shares the FTP accent.
        switch ((type ?? "").ToLowerInvariant())
        {
            case "rdp":
            case "app":
                return ThemeResource.Brush("Brush.AccentRDP");
            case "telnet":
                return ThemeResource.Brush("Brush.AccentTelnet");
            case "serial":
                return ThemeResource.Brush("Brush.AccentSerial");
            case "web":
                return ThemeResource.Brush("Brush.AccentWeb");
            case "ftp":
            case "sftp":
                return ThemeResource.Brush("Brush.AccentFtp");
            case "vnc":
                return ThemeResource.Brush("Brush.AccentVnc");
            case "winrm":
                return ThemeResource.Brush("Brush.AccentWinRm");
            case "ard":
                return ThemeResource.Brush("Brush.AccentArd");
            default:
                return ThemeResource.Brush("Brush.AccentSSH");
        }
    }

    private void RestoreAll_Click(object sender, RoutedEventArgs e)
    {
        // Settings are loaded fresh on each click. Every resolved session connects without the
        // confirmation that row clicks ask for.
        var settings = SettingsService.Load();
        foreach (var s in ResolveLastSessions(settings))
        {
            HandleConnect(s.Client, s.Mode == "sftp");
        }
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        var c = _vm.SelectedClient;
        // The handler does nothing when nothing is selected, and it connects without a
        // confirmation prompt.
        if (c != null)
        {
            HandleConnect(c, false);
        }
    }

    private void SaveKeepingSelection(Client c)
    {
        var selectedBefore = _vm.SelectedClient;
        _vm.Save(c, true);
        // Save can leave a different instance selected. The earlier selection is found again by Id
        // in Clients, or cleared when it is no longer in the list.
        if (!ReferenceEquals(_vm.SelectedClient, selectedBefore))
        {
            _vm.SelectedClient = selectedBefore == null
                ? null
                : _vm.Clients.FirstOrDefault(k => k.Id == selectedBefore.Id);
        }
    }
}
