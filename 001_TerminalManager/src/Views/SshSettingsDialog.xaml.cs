/*
 * Edits one SSH connection's per-connection options in a modal window: keep-alive and connect
 * timeouts, right-click behaviour, a jump host and whether this connection may serve as one, port
 * forwards, tmux persistence and a one-time startup command. The constructor fills the controls
 * from the values passed in. The caller reads the results from the public properties once the
 * window closes with DialogResult true. Ok_Click assigns those properties only after every field
 * passes validation, so a cancelled or rejected edit leaves them as they were. Port-forward rules
 * are cloned on the way in, so list edits never reach the caller's objects until it takes
 * Forwards.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Views;

public partial class SshSettingsDialog : Window
{
    /// <summary>
    /// Null means the box was left empty and the global default applies; otherwise a value from 0
    /// to 86400 accepted by TryParseOptionalSeconds.
    /// </summary>
    public int? KeepAliveSeconds { get; private set; }
    public int? ConnectTimeoutSeconds { get; private set; }
    /// <summary>
    /// Holds the Tag of the chosen combo item, with "copy" as the fallback when nothing is selected
    /// or the item carries no Tag.
    /// </summary>
    public string RightClickMode { get; private set; } = "copy";

    /// <summary>Jump host (SSH ProxyJump) settings changed in the dialog.</summary>
    public int? JumpHostId { get; private set; }
    /// <summary>
    /// Read from its own check box, independent of whether this connection itself goes through a
    /// jump host.
    /// </summary>
    public bool IsJumpHost { get; private set; }

    /// <summary>Port forwards changed in the dialog (copies of the rules passed in).</summary>
    public List<PortForward> Forwards { get; private set; } = new();

    /// <summary>Whether the session is kept alive in tmux on reconnect.</summary>
    public bool Tmux { get; private set; }

    /// <summary>The tmux session name. Null = FenneNex — the default name is not
    /// written to a workspace every time the dialog is opened and saved.</summary>
    public string? TmuxSession { get; private set; }

    /// <summary>The command run once after login, or null to clear it.</summary>
    public string? StartupCommand { get; private set; }

    /// <summary>The command as it was when this dialog opened, or null. Kept as it is when
    /// tmux is on, since the startup box is not used then.</summary>
    private readonly string? _startupLoaded;

    /// <summary>
    /// When true, the jump-host picker is disabled and UpdateJumpHint stops overwriting the hint
    /// that ApplyLinkRoute wrote.
    /// </summary>
    private readonly bool _linkAgentChosen;

    /// <summary>Jump hosts that themselves go through a BURSUlink agent, by id, with the
    /// host name shown in the hint when one of them is picked.</summary>
    private readonly IReadOnlyDictionary<int, string> _linkedJumpHosts;

    /// <summary>
    /// Every parameter after the first three has a default (no candidates, no forwards, tmux off,
    /// no agent), so a caller can pass only the transport settings.
    /// </summary>
    public SshSettingsDialog(
        int? keepAliveSeconds,
        int? connectTimeoutSeconds,
        string? rightClickMode,
        IEnumerable<(int Id, string Label)>? jumpCandidates = null,
        int? currentJumpHostId = null,
        bool isJumpHost = false,
        IEnumerable<PortForward>? forwards = null,
        bool tmux = false,
        string? tmuxSession = null,
        bool linkAgentChosen = false,
        IReadOnlyDictionary<int, string>? linkedJumpHosts = null,
        string? startupCommand = null)
    {
        _linkAgentChosen = linkAgentChosen;
        _startupLoaded = startupCommand;
        StartupCommand = startupCommand;
        // After this line the dictionary is never null, so JumpHintFor can call TryGetValue on it
        // without a check.
        _linkedJumpHosts = linkedJumpHosts ?? new Dictionary<int, string>();
        InitializeComponent();
        Icon = AppIcon.Default;
        // Localize writes the general jump hint; UpdateJumpHint below may replace it once a
        // selection exists.
        Localize();

        KeepAliveBox.Text = keepAliveSeconds?.ToString() ?? "";
        TimeoutBox.Text = connectTimeoutSeconds?.ToString() ?? "";
        TmuxBox.IsChecked = tmux;
        // A blank or whitespace name shows the default name, so the box already holds a usable
        // name when tmux is switched on later.
        TmuxNameBox.Text = string.IsNullOrWhiteSpace(tmuxSession) ? "FenneNex" : tmuxSession;
        TmuxNameBox.IsEnabled = tmux;

        StartupBox.Text = startupCommand ?? "";
        StartupBox.IsEnabled = !tmux;        // over tmux the server ignores it — see StartupHint

        // The Direct entry always sits at index 0 with a null Id, which is exactly what JumpHostId
        // reports for a direct connection.
        JumpHostBox.Items.Add(new JumpOption(null, TerminalManager.Localization.LocalizationService.T("Direct (no jump host)")));
        foreach (var (id, label) in jumpCandidates ?? Enumerable.Empty<(int, string)>())
            JumpHostBox.Items.Add(new JumpOption(id, label));
        // A null currentJumpHostId matches the Direct entry; an id absent from the candidates
        // makes FirstOrDefault return null and Direct is chosen. For example, id 7 with candidates
        // 3 and 5 selects Direct.
        JumpHostBox.SelectedItem = JumpHostBox.Items.Cast<JumpOption>()
                                         .FirstOrDefault(o => o.Id == currentJumpHostId)
                                   ?? JumpHostBox.Items[0];
        IsJumpHostBox.IsChecked = isJumpHost;
        UpdateJumpHint();
        // Attached after the initial selection, so setting SelectedItem above does not run it; the
        // explicit call just before covers the first display.
        JumpHostBox.SelectionChanged += (_, _) => UpdateJumpHint();

        // With an agent route UpdateJumpHint returned early, so this call is what replaces the
        // general hint from Localize with the refusal text.
        ApplyLinkRoute(JumpHostBox, JumpHint, linkAgentChosen);

        // Each rule is cloned, so adding or removing items here changes only the dialog's list and
        // never the caller's collection.
        foreach (var f in forwards ?? Enumerable.Empty<PortForward>())
            ForwardsList.Items.Add(f.Clone());
        UpdateForwardsEmpty();

        // A blank mode falls back to "copy"; a mode matching no item's Tag leaves nothing
        // selected, and the check after the loop then picks the first item.
        var mode = string.IsNullOrWhiteSpace(rightClickMode) ? "copy" : rightClickMode;
        foreach (ComboBoxItem item in RightClickModeBox.Items)
            if (item.Tag?.ToString() == mode) { RightClickModeBox.SelectedItem = item; break; }
        if (RightClickModeBox.SelectedItem == null) RightClickModeBox.SelectedIndex = 0;
    }

    /// <summary>
    /// A connection that goes through a BURSUlink agent cannot also use a jump host: the
    /// picker is disabled and the hint says why.
    /// </summary>
    public static void ApplyLinkRoute(ComboBox jumpHostBox, TextBlock hint, bool agentChosen)
    {
        // Only interaction is blocked; whatever the picker holds is still read into JumpHostId on
        // OK.
        jumpHostBox.IsEnabled = !agentChosen;
        if (agentChosen) hint.Text = TerminalManager.Localization.LocalizationService.T(
            "A connection that goes through a BURSUlink agent cannot also use a jump host.");
    }

    /// <summary>The line shown beside the jump-host picker. A picked jump host that itself
    /// goes through a BURSUlink agent is named and refused; otherwise the usual help text.</summary>
    public static string JumpHintFor(int? selectedId, IReadOnlyDictionary<int, string> linkedJumpHosts)
    {
        // Only a selected id present in the dictionary yields the refusal text, with its host name
        // filled into {0}; null (Direct) or an unlisted id gets the general help line.
        if (selectedId is int id && linkedJumpHosts.TryGetValue(id, out var host))
            return TerminalManager.Localization.LocalizationService.T(
                "The jump host \"{0}\" goes through a BURSUlink agent, and a jump host is dialled directly. Refusing to connect through it.", host);
        return TerminalManager.Localization.LocalizationService.T(
            "Tunnel this SSH session through another connection (a bastion). Leave as “Direct” for a normal connection.");
    }

    private void UpdateJumpHint()
    {
        if (_linkAgentChosen) return;        // ApplyLinkRoute's copy is the accurate line
        JumpHint.Text = JumpHintFor((JumpHostBox.SelectedItem as JumpOption)?.Id, _linkedJumpHosts);
    }

    /// <summary>
    /// Every named control is addressed here, so this must run after InitializeComponent has
    /// created them.
    /// </summary>
    private void Localize()
    {
        Title = TerminalManager.Localization.LocalizationService.T("SSH options");
        TitleText.Text = TerminalManager.Localization.LocalizationService.T("SSH options");
        SubtitleText.Text = TerminalManager.Localization.LocalizationService.T("Per-connection transport settings. Leave timeouts empty to use the global defaults.");
        JumpLabel.Text = TerminalManager.Localization.LocalizationService.T("Connect via (jump host)");
        IsJumpHostBox.Content = TerminalManager.Localization.LocalizationService.T("This connection can be used as a jump host");
        ForwardsLabel.Text = TerminalManager.Localization.LocalizationService.T("Port forwards (tunnels)");
        ForwardsEmpty.Text = TerminalManager.Localization.LocalizationService.T("No tunnels yet — add one below.");
        FwdAddBtn.Content = TerminalManager.Localization.LocalizationService.T("+ Add tunnel");
        ForwardsHint.Text = TerminalManager.Localization.LocalizationService.T("Local (-L): a port on this PC leads to the target through the server. Remote (-R): a port on the server leads back to the target from this PC.");
        FwdKindLocal.Content = TerminalManager.Localization.LocalizationService.T("Local (-L)");
        FwdKindRemote.Content = TerminalManager.Localization.LocalizationService.T("Remote (-R)");
        FwdKindDynamic.Content = TerminalManager.Localization.LocalizationService.T("Dynamic (-D)");
        FwdListenBox.ToolTip = TerminalManager.Localization.LocalizationService.T("Listen port");
        FwdHostBox.ToolTip = TerminalManager.Localization.LocalizationService.T("Target host");
        FwdPortBox.ToolTip = TerminalManager.Localization.LocalizationService.T("Target port");
        JumpHint.Text = TerminalManager.Localization.LocalizationService.T("Tunnel this SSH session through another connection (a bastion). Leave as “Direct” for a normal connection.");
        KeepAliveLabel.Text = TerminalManager.Localization.LocalizationService.T("Keep-alive (seconds)");
        TimeoutLabel.Text = TerminalManager.Localization.LocalizationService.T("Connect timeout (seconds)");
        OverrideHint.Text = TerminalManager.Localization.LocalizationService.T("Leave empty to use the global SSH defaults from Settings.");
        CancelBtn.Content = TerminalManager.Localization.LocalizationService.T("Cancel");
        OkBtn.Content = TerminalManager.Localization.LocalizationService.T("OK");
        RightClickLabel.Text = TerminalManager.Localization.LocalizationService.T("Right-click in terminal");
        TmuxText.Text = TerminalManager.Localization.LocalizationService.T("Keep the session in tmux (attach to an existing one if there is one)");
        TmuxNameLabel.Text = TerminalManager.Localization.LocalizationService.T("tmux session name");
        TmuxHint.Text = TerminalManager.Localization.LocalizationService.T("tmux starts on the server when the shell opens, so the session survives a lost connection and the next connection attaches to it. Detach with Ctrl+B, then D, to return to the plain shell. Needs tmux installed on the server; the mouse wheel scrolls tmux's own history.");
        StartupLabel.Text = TerminalManager.Localization.LocalizationService.T("Run after login");
        StartupHint.Text = TerminalManager.Localization.LocalizationService.T("Typed into the shell once, right after sign-in. Not used with tmux.");
        RightClickPaste.Content = TerminalManager.Localization.LocalizationService.T("Copy selection, paste on right-click");
        RightClickCopy.Content = TerminalManager.Localization.LocalizationService.T("Copy if selected, otherwise paste (default)");
        RightClickMenu.Content = TerminalManager.Localization.LocalizationService.T("Show a Copy/Paste context menu");
    }

    /// <summary>
    /// Validates in two steps, startup command then timeouts; either failure shows a warning and
    /// returns with the dialog open and no public property changed.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Starts from the loaded command so that with tmux checked the command is handed back
        // unchanged, since the disabled box is not read then.
        string? startup = _startupLoaded;
        // EditorValue receives the box text and the loaded value and outputs the value to keep; a
        // false result shows the one-line warning below and keeps the dialog open.
        if (TmuxBox.IsChecked != true && !SshStartupConsent.EditorValue(StartupBox.Text, _startupLoaded, out startup))
        {
            AppDialog.Show(TerminalManager.Localization.LocalizationService.N(
                "Enter one line of text, up to {0} character.|Enter one line of text, up to {0} characters.",
                1024L), TerminalManager.Localization.LocalizationService.T("Validation"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // Focus goes back to the startup box so the rejected text can be corrected in place.
            StartupBox.Focus();
            return;
        }
        // Both boxes are parsed before either property is set, so a bad timeout also leaves
        // KeepAliveSeconds untouched.
        if (!TryParseOptionalSeconds(KeepAliveBox.Text, out var keepAlive) ||
            !TryParseOptionalSeconds(TimeoutBox.Text, out var timeout))
        {
            AppDialog.Show(TerminalManager.Localization.LocalizationService.T("Keep-alive and timeout must be whole numbers of seconds (or empty)."), TerminalManager.Localization.LocalizationService.T("Validation"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        KeepAliveSeconds = keepAlive;
        ConnectTimeoutSeconds = timeout;
        JumpHostId = (JumpHostBox.SelectedItem as JumpOption)?.Id;   // null = direct
        IsJumpHost = IsJumpHostBox.IsChecked == true;
        // The list holds the cloned and newly added PortForward objects, handed to the caller in
        // display order.
        Forwards = ForwardsList.Items.Cast<PortForward>().ToList();
        RightClickMode = (RightClickModeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "copy";
        Tmux = TmuxBox.IsChecked == true;
        // The comparison below is made on the sanitized name, so input that sanitizes to the
        // default name is also stored as null.
        var session = TerminalManager.Services.TmuxSession.SanitizeName(TmuxNameBox.Text);
        // Null, not the default name: a workspace saved with the recommended
        // name should not write that name into every connection.
        TmuxSession = session == "FenneNex" ? null : session;
        StartupCommand = startup;
        // A true DialogResult is what tells the caller the properties now hold the edited values.
        DialogResult = true;
        Close();
    }

    // ---- tmux -------------------------------------------------------------

    private void Tmux_Changed(object sender, RoutedEventArgs e)
    {
        // Both fire when the window is constructed, before the fields exist.
        if (TmuxNameBox != null) TmuxNameBox.IsEnabled = TmuxBox.IsChecked == true;
        // The name box and the startup box always end up in opposite enabled states, matching how
        // the constructor set them.
        if (StartupBox != null) StartupBox.IsEnabled = TmuxBox.IsChecked != true;
    }

    /// <summary>
    /// Empty or whitespace text succeeds with null; otherwise the trimmed text must be a whole
    /// number from 0 to 86400. For example " 30 " gives 30, while "-5", "90000" or "1.5" fail.
    /// </summary>
    private static bool TryParseOptionalSeconds(string text, out int? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (int.TryParse(text.Trim(), out var n) && n >= 0 && n <= 86400) { value = n; return true; }
        return false;
    }

    // ---- port forwards -----------------------------------------------------

    private sealed record JumpOption(int? Id, string Label)
    {
        /// <summary>
        /// The combo box displays items through ToString, so Label is the text shown in the picker.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Any tag other than "remote" or "dynamic", including no selection at all, maps to "local".
    /// </summary>
    private string SelectedFwdKind()
    {
        var tag = (FwdKindBox.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        return tag == "remote" ? "remote" : tag == "dynamic" ? "dynamic" : "local";
    }

    /// <summary>Dynamic (-D) needs only a listen port, so the target fields are disabled then.</summary>
    private void FwdKind_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The selection event can fire during InitializeComponent, before these named controls are
        // assigned.
        if (FwdHostBox == null || FwdPortBox == null || ForwardsHint == null) return;
        var dynamic = SelectedFwdKind() == "dynamic";
        FwdHostBox.IsEnabled = !dynamic;
        FwdPortBox.IsEnabled = !dynamic;
        // Switching away from dynamic refills an empty target host with the loopback address, so a
        // local or remote rule starts with a usable host.
        if (!dynamic && string.IsNullOrWhiteSpace(FwdHostBox.Text)) FwdHostBox.Text = "127.0.0.1";
        ForwardsHint.Text = dynamic
            ? TerminalManager.Localization.LocalizationService.T("SOCKS5 proxy on 127.0.0.1. Applications that speak SOCKS5 reach the server's network through this session.")
            : TerminalManager.Localization.LocalizationService.T("Local (-L): a port on this PC leads to the target through the server. Remote (-R): a port on the server leads back to the target from this PC.");
    }

    private void FwdAdd_Click(object sender, RoutedEventArgs e)
    {
        var kind = SelectedFwdKind();
        var dynamic = kind == "dynamic";

        // The listen port must be 1 to 65535 for every kind; local and remote rules also need a
        // target port in that range and a non-blank host, while dynamic rules skip those target
        // checks.
        if (!int.TryParse(FwdListenBox.Text.Trim(), out var listenPort) || listenPort is < 1 or > 65535
            || (!dynamic && (!int.TryParse(FwdPortBox.Text.Trim(), out var targetPortCheck) || targetPortCheck is < 1 or > 65535
                             || string.IsNullOrWhiteSpace(FwdHostBox.Text))))
        {
            AppDialog.Show(dynamic
                ? TerminalManager.Localization.LocalizationService.T("Enter a listen port (1-65535).")
                : TerminalManager.Localization.LocalizationService.T("Enter a listen port, target host and target port (1-65535)."), TerminalManager.Localization.LocalizationService.T("Validation"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Parsed again because the port read during validation exists only inside the non-dynamic
        // branch; dynamic rules store port 0 and an empty host.
        var targetPort = dynamic ? 0 : int.Parse(FwdPortBox.Text.Trim());
        ForwardsList.Items.Add(new PortForward
        {
            Kind = kind,
            ListenPort = listenPort,
            TargetHost = dynamic ? "" : FwdHostBox.Text.Trim(),
            TargetPort = targetPort
        });
        // Clears the port boxes for the next entry while the target host is left as typed.
        FwdListenBox.Text = "";
        if (!dynamic) FwdPortBox.Text = "";
        UpdateForwardsEmpty();
    }

    private void FwdRemoveItem_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext identifies the rule to remove; a sender with any other
        // DataContext is ignored.
        if ((sender as FrameworkElement)?.DataContext is PortForward f)
        {
            ForwardsList.Items.Remove(f);
            UpdateForwardsEmpty();
        }
    }

    private void UpdateForwardsEmpty()
    {
        // Called once at construction and after every add and remove, so the empty-list text is
        // visible exactly when no rules remain.
        ForwardsEmpty.Visibility = ForwardsList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // A false DialogResult leaves every public property as it was before the dialog's edits.
        DialogResult = false;
        Close();
    }
}
