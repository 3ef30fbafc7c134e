/*
 * Hosts the AI chat transcript for one connection, driving either a terminal command agent or an
 * RDP visual agent. Attach or AttachRdp stores the host callbacks, refills the key and chat
 * choosers, and subscribes to agent events through On, which records each unsubscribe so
 * DetachAgent can undo them before the next attach. Agent events arrive off the UI thread: text
 * deltas are batched and drained on the dispatcher, and Ui flushes pending text before each
 * event's action so the transcript keeps stream order. Proposals become cards keyed by their
 * proposal, and approvals are TaskCompletionSources completed by card buttons, Stop, disposal or a
 * timeout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using TerminalManager.Localization;
using TerminalManager.Services.Ai;
using TerminalManager.Views;

namespace TerminalManager.Controls;

public sealed partial class AiChatPanel : UserControl, IDisposable
{
    /// <summary>
    /// At most one agent is set at a time: Attach clears the RDP agent, AttachRdp clears the
    /// terminal agent, and sending, compaction, reporting and IsBusy branch on which one is
    /// present.
    /// </summary>
    private AiTerminalAgent? _agent;
    private RdpAiAgent? _rdpAgent;
    /// <summary>
    /// Used only by command cards' Ctrl+C button to interrupt the running command; AttachRdp sets
    /// it to null, so the interrupt becomes a no-op in RDP mode.
    /// </summary>
    private TerminalCommandRunner? _runner;
    /// <summary>
    /// Token for whatever is running now: a turn, a compaction or a rollback. A new source is
    /// created at each start, Stop and CancelCurrentTurn cancel it, and EndTurn disposes it and
    /// sets it to null.
    /// </summary>
    private CancellationTokenSource? _turnCts;
    /// <summary>
    /// FinalizeStreaming sets this to null after rebuilding its bubble as formatted content, so the
    /// next answer delta starts a fresh bubble.
    /// </summary>
    private TextBox? _streaming;     // currently-streaming assistant text
    private TextBox? _thinkingText;  // currently-streaming reasoning text
    private Border? _thinkingStatus; // "AI is thinking…" with animated dots
    private DispatcherTimer? _thinkingTimer;
    /// <summary>
    /// Only the most recent unanswered approval is held; Stop, CancelCurrentTurn and disposal
    /// complete it with false, and a card's Run or Skip clears it.
    /// </summary>
    private TaskCompletionSource<bool>? _pendingApproval;
    private readonly AiAttachmentComposer _attachmentComposer;
    /// <summary>
    /// Cards are looked up by the proposal object each agent event carries, so started, waiting,
    /// finished and change-update events reach the card that AddCommandCard created for the same
    /// proposal.
    /// </summary>
    private readonly Dictionary<ProposedCommand, CommandCard> _cards = new();
    private readonly Dictionary<ProposedRdpAction, RdpActionCard> _rdpCards = new();
    /// <summary>
    /// Finished terminal commands for the session report. ClearTranscript keeps them during
    /// compaction (clearReport false) and ResetForNewAgent clears them by default.
    /// </summary>
    private readonly List<AiReportCommand> _reportCommands = new();
    /// <summary>
    /// One audit entry per RDP action, feeding the action ledger in the RDP report; approval,
    /// finish, cancel, PowerShell result and rollback each update the entry for their action.
    /// </summary>
    private readonly Dictionary<ProposedRdpAction, RdpAuditEntry> _rdpActions = new();
    /// <summary>
    /// Holds streamed deltas until the dispatcher drains them; when Push returns true,
    /// QueueStreamedText schedules a background flush.
    /// </summary>
    private readonly StreamedTextBuffer _stream = new();
    /// <summary>
    /// Unsubscribe actions recorded by On; DetachAgent runs each one and empties the list.
    /// </summary>
    private readonly List<Action> _detachAgent = new();
    /// <summary>
    /// Raised while LoadKeyChooser refills the combo box so KeyChooser_Changed does not report the
    /// programmatic selection back to the host as a key switch.
    /// </summary>
    private bool _loadingChooser;
    private Action<int>? _onSwitchKey;
    /// <summary>
    /// Same guard for the chat chooser and the provider-store check box, whose change handlers
    /// would otherwise call the host callbacks while the panel itself sets them.
    /// </summary>
    private bool _loadingChats, _loadingProviderStore;
    private Action<string>? _onSwitchChat;
    private Action? _onNewChat, _onArchiveChat, _onRestoreChat, _onDeleteChat;
    private Action<string>? _onRenameChat;
    private Action<bool>? _onProviderStore;
    private Action<bool>? _onPinPanel;
    private Action? _onResetWidth;
    private bool _panelPinned;
    /// <summary>
    /// Whether the composer had keyboard focus when the current turn started; EndTurn refocuses the
    /// input only if this is still true, and YieldKeyboardToTerminal clears it.
    /// </summary>
    private bool _composerHadFocus;
    /// <summary>
    /// Fallback context window used when no key is active and when ContextMeter gets a zero or
    /// negative limit.
    /// </summary>
    internal const int RecommendedContextTokens = 32_000;
    private int _contextLimit = RecommendedContextTokens;
    private string _activeProvider = "";
    private string _activeModel = "";

    public AiChatPanel()
    {
        InitializeComponent();
        // The composer gets the input box and attachment area, a callback that writes its messages
        // as transcript notes, and a predicate that reports true only while neither agent is busy.
        _attachmentComposer = new AiAttachmentComposer(
            InputBox,
            AttachmentArea,
            AttachmentsPanel,
            (text, error) => AddNote(text, error),
            () => !IsBusy);
        // Localized strings are applied to the control tree each time the panel is loaded.
        Loaded += (_, _) => LocalizationService.Instance.ApplyTo(this);
        // A static event holds a reference to this panel until Dispose or DisposeAsync removes the
        // handler again.
        AiChatStore.PersistenceFailed += OnChatPersistenceFailed;
    }

    /// <summary>
    /// The store may raise this off the UI thread, so the note is added through Ui.
    /// </summary>
    private void OnChatPersistenceFailed(string message) =>
        Ui(() => AddNote(LocalizationService.T("Error: {0}", message), true));

    /// <summary>Attach a standard agent and wire its events to the transcript.</summary>
    public void Attach(AiTerminalAgent agent, TerminalCommandRunner runner, IReadOnlyList<TerminalManager.Models.AiKey> keys,
        int activeId, Action<int> onSwitchKey, bool autoRun,
        IReadOnlyList<AiSavedChat> chats, string? activeChatId, Action<string> onSwitchChat, Action onNewChat,
        Action<string> onRenameChat, Action onArchiveChat, Action onRestoreChat, Action onDeleteChat,
        bool providerStoreAvailable, bool providerStoreEnabled, Action<bool> onProviderStore,
        bool panelPinned, Action<bool> onPinPanel, Action onResetWidth)
    {
        // Switching to terminal mode drops the RDP agent and hides its options; the callbacks
        // below are kept for the chooser and chat buttons.
        _agent = agent; _rdpAgent = null; RdpOptionsPanel.Visibility = Visibility.Collapsed; _runner = runner;
        _onSwitchKey = onSwitchKey; _onSwitchChat = onSwitchChat; _onNewChat = onNewChat;
        _onRenameChat = onRenameChat; _onArchiveChat = onArchiveChat; _onRestoreChat = onRestoreChat;
        _onDeleteChat = onDeleteChat; _onProviderStore = onProviderStore;
        _onPinPanel = onPinPanel; _onResetWidth = onResetWidth;
        SetPinned(panelPinned);
        LoadKeyChooser(keys, activeId);
        LoadChatChooser(chats, activeChatId);
        // While the flag is up, ProviderStore_Changed ignores the check-box changes made here; the
        // box is checked only when the store is both available and enabled.
        _loadingProviderStore = true;
        ProviderStorePanel.Visibility = providerStoreAvailable ? Visibility.Visible : Visibility.Collapsed;
        ProviderStoreCheck.IsEnabled = providerStoreAvailable;
        ProviderStoreCheck.IsChecked = providerStoreAvailable && providerStoreEnabled;
        _loadingProviderStore = false;
        // The mode line states the run policy fixed by autoRun for this attach.
        ModeText.Text = autoRun
            ? LocalizationService.T("read-only commands run automatically") : LocalizationService.T("every command waits for your click");

        // Handlers on a previously attached agent are removed first; otherwise both agents would
        // write into this transcript and the old one would keep the panel referenced.
        DetachAgent();
        // Answer and thinking deltas go straight to the batching buffer instead of through Ui, so
        // a token does not cost its own dispatcher post; the kind strings must match
        // AppendStreamedText's "thinking" check.
        On<Action<string>>(t => QueueStreamedText("answer", t), h => agent.AssistantText += h, h => agent.AssistantText -= h);
        On<Action<string>>(t => QueueStreamedText("thinking", t), h => agent.AssistantThinking += h, h => agent.AssistantThinking -= h);
        // A reply the provider dropped mid-stream must not linger in the panel.
        On<Action>(() => Ui(DiscardStreaming), h => agent.AssistantTextRetracted += h, h => agent.AssistantTextRetracted -= h);
        // Every other event is marshalled through Ui, which first paints any deltas queued before
        // it, so a card or status never appears ahead of text the agent emitted earlier.
        On<Action<bool>>(on => Ui(() => ShowThinkingStatus(on)), h => agent.Thinking += h, h => agent.Thinking -= h);
        On<Action<ProposedCommand>>(p => Ui(() => AddCommandCard(p)), h => agent.CommandProposed += h, h => agent.CommandProposed -= h);
        On<Action<ProposedCommand>>(p => Ui(() => SetCardState(p, LocalizationService.T("Running…"), true)), h => agent.CommandStarted += h, h => agent.CommandStarted -= h);
        // The command is still running but the shell is waiting for input —
        // say so instead of implying the command is done.
        On<Action<ProposedCommand, bool>>((p, waiting) => Ui(() => SetCardState(p,
            waiting ? LocalizationService.T("Waiting for your input in the terminal") : LocalizationService.T("Running…"), true)),
            h => agent.CommandWaiting += h, h => agent.CommandWaiting -= h);
        // FinishCard also appends the command and result to the report list.
        On<Action<ProposedCommand, CommandResult>>((p, r) => Ui(() => FinishCard(p, r)), h => agent.CommandFinished += h, h => agent.CommandFinished -= h);
        On<Action<ProposedCommand>>(p => Ui(() => SetCardState(p, LocalizationService.T("Skipped"), false)), h => agent.CommandSkipped += h, h => agent.CommandSkipped -= h);
        On<Action<AiChangeUpdate>>(update => Ui(() => UpdateChangeTransaction(update)), h => agent.ChangeTransactionUpdated += h, h => agent.ChangeTransactionUpdated -= h);
        // The agent's error text is itself looked up as a localization key before it is wrapped in
        // the localized "Error: {0}" note.
        On<Action<string>>(e => Ui(() => AddNote(LocalizationService.T("Error: {0}", LocalizationService.T(e)), true)), h => agent.Error += h, h => agent.Error -= h);
        On<Action>(() => Ui(EndTurn), h => agent.TurnFinished += h, h => agent.TurnFinished -= h);
        On<Action<int, bool>>((tokens, exact) => Ui(() => UpdateContextUsage(tokens, exact)), h => agent.ContextUsageChanged += h, h => agent.ContextUsageChanged -= h);
        On<Action<Microsoft.Extensions.AI.UsageDetails>>(usage => Ui(() => UpdateUsage(usage)), h => agent.UsageChanged += h, h => agent.UsageChanged -= h);
        On<Action<int, int>>((_, total) => Ui(() => UpdateSecretShield(total)), h => agent.SecretsRedacted += h, h => agent.SecretsRedacted -= h);
        // The meter and shield are seeded from the agent's current totals so a re-attached agent
        // shows its existing usage before its next event.
        var usage = agent.ContextUsage;
        UpdateContextUsage(usage.Tokens, usage.Exact);
        UpdateSecretShield(agent.SecretsHidden);
    }

    /// <summary>Attach the RDP/GUI visual agent and wire screenshot-action events to the thread.</summary>
    public void AttachRdp(RdpAiAgent agent, IReadOnlyList<TerminalManager.Models.AiKey> keys,
        int activeId, Action<int> onSwitchKey, IReadOnlyList<AiSavedChat> chats, string? activeChatId,
        Action<string> onSwitchChat, Action onNewChat, Action<string> onRenameChat, Action onArchiveChat,
        Action onRestoreChat, Action onDeleteChat,
        bool providerStoreAvailable, bool providerStoreEnabled, Action<bool> onProviderStore,
        bool panelPinned, Action<bool> onPinPanel, Action onResetWidth)
    {
        // RDP mode clears the terminal agent and runner, so command-card interrupts and terminal
        // rollbacks do nothing while this agent is attached.
        _agent = null; _runner = null; _rdpAgent = agent;
        _onSwitchKey = onSwitchKey; _onSwitchChat = onSwitchChat; _onNewChat = onNewChat;
        _onRenameChat = onRenameChat; _onArchiveChat = onArchiveChat; _onRestoreChat = onRestoreChat;
        _onDeleteChat = onDeleteChat; _onProviderStore = onProviderStore;
        _onPinPanel = onPinPanel; _onResetWidth = onResetWidth;
        RdpOptionsPanel.Visibility = Visibility.Visible;
        ModeText.Text = LocalizationService.T("Visual RDP mode: screenshots, GUI actions, and persistent PowerShell.");
        SetPinned(panelPinned);
        LoadKeyChooser(keys, activeId);
        LoadChatChooser(chats, activeChatId);
        _loadingProviderStore = true;
        ProviderStorePanel.Visibility = providerStoreAvailable ? Visibility.Visible : Visibility.Collapsed;
        ProviderStoreCheck.IsEnabled = providerStoreAvailable;
        ProviderStoreCheck.IsChecked = providerStoreAvailable && providerStoreEnabled;
        _loadingProviderStore = false;
        DetachAgent();
        // Only answer text is streamed in this mode; there is no thinking subscription, so no
        // Thinking expander appears.
        On<Action<string>>(text => QueueStreamedText("answer", text), h => agent.AssistantText += h, h => agent.AssistantText -= h);
        On<Action<ProposedRdpAction>>(action => Ui(() => AddRdpAction(action)), h => agent.ActionProposed += h, h => agent.ActionProposed -= h);
        On<Action<ProposedRdpAction, bool>>((action, ok) => Ui(() => FinishRdpAction(action, ok)), h => agent.ActionFinished += h, h => agent.ActionFinished -= h);
        On<Action<ProposedRdpAction>>(action => Ui(() => CancelRdpAction(action)), h => agent.ActionCancelled += h, h => agent.ActionCancelled -= h);
        On<Action<ProposedRdpAction, RdpPowerShellExecution>>((action, result) => Ui(() => ShowRdpPowerShellResult(action, result)), h => agent.PowerShellFinished += h, h => agent.PowerShellFinished -= h);
        On<Action<bool, string>>((active, message) => Ui(() => SetPowerShellSessionState(active, message)), h => agent.PowerShellSessionStateChanged += h, h => agent.PowerShellSessionStateChanged -= h);
        On<Action<RdpRollbackCheckpoint>>(checkpoint => Ui(() => ShowRdpRollback(checkpoint)), h => agent.RollbackAvailable += h, h => agent.RollbackAvailable -= h);
        On<Action<string>>(error => Ui(() => AddNote(LocalizationService.T("Error: {0}", LocalizationService.T(error)), true)), h => agent.Error += h, h => agent.Error -= h);
        On<Action>(() => Ui(EndTurn), h => agent.TurnFinished += h, h => agent.TurnFinished -= h);
        On<Action<int, bool>>((tokens, exact) => Ui(() => UpdateContextUsage(tokens, exact)), h => agent.ContextUsageChanged += h, h => agent.ContextUsageChanged -= h);
        On<Action<int, int>>((_, total) => Ui(() => UpdateSecretShield(total)), h => agent.SecretsRedacted += h, h => agent.SecretsRedacted -= h);
        var rdpUsage = agent.ContextUsage;
        UpdateContextUsage(rdpUsage.Tokens, rdpUsage.Exact);
        UpdateSecretShield(agent.SecretsHidden);
        // The session message strings here are English keys that SetPowerShellSessionState
        // localizes.
        SetPowerShellSessionState(agent.IsPowerShellSessionActive,
            agent.IsPowerShellSessionActive ? "PowerShell session is active." : "PowerShell session is not running.");
    }

    /// <summary>
    /// True while either agent is mid-turn; key and chat switching, chat actions, sending and
    /// compaction all refuse to start while it holds.
    /// </summary>
    private bool IsBusy => (_agent?.IsBusy ?? false) || (_rdpAgent?.IsBusy ?? false);
    public bool RdpScreenshotConsent => VisionConsent.IsChecked == true;

    /// <summary>
    /// Withdrawing screenshot consent cancels an RDP turn already in progress, and Send_Click
    /// refuses new RDP prompts until it is granted again.
    /// </summary>
    private void VisionConsent_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_rdpAgent?.IsBusy == true) CancelCurrentTurn();
    }

    // ── key + chat choosers ──

    private void LoadKeyChooser(IReadOnlyList<TerminalManager.Models.AiKey> keys, int activeId)
    {
        // The flag is reset in finally so an exception while filling the list cannot leave key
        // switching permanently ignored.
        _loadingChooser = true;
        try
        {
            // The key matching activeId is used, else the first key; with an empty list it is null
            // and the limit, provider and model fall back to defaults.
            var active = keys.FirstOrDefault(k => k.Id == activeId) ?? keys.FirstOrDefault();
            _contextLimit = active == null ? RecommendedContextTokens : AiProviders.ContextWindow(active.Provider);
            _activeProvider = active?.Provider ?? "";
            _activeModel = active?.ModelDisplay ?? "";
            // The usage line described the previous key's last request, so it is hidden until
            // UpdateUsage reports the next one.
            UsageText.Visibility = Visibility.Collapsed;
            KeyChooser.Items.Clear();
            foreach (var key in keys)
            {
                KeyChooser.Items.Add(new ComboBoxItem
                {
                    Content = $"{(key.IsActive ? "★  " : "    ")}{key.DisplayLabel}  ·  {key.ProviderDisplay} · {key.ModelDisplay}",
                    Tag = key.Id
                });
            }
            foreach (ComboBoxItem item in KeyChooser.Items)
            {
                // The cast relies on the loop above storing only int ids in Tag; when no tag
                // matches, the first item is selected instead.
                if ((int)item.Tag == activeId) { KeyChooser.SelectedItem = item; break; }
            }
            if (KeyChooser.SelectedItem == null && KeyChooser.Items.Count > 0) KeyChooser.SelectedIndex = 0;
        }
        finally { _loadingChooser = false; }
    }

    private void KeyChooser_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Programmatic refills and changes made during a turn are not forwarded to the host.
        if (_loadingChooser || IsBusy) return;
        if (KeyChooser.SelectedItem is ComboBoxItem { Tag: int id }) _onSwitchKey?.Invoke(id);
    }

    private void LoadChatChooser(IReadOnlyList<AiSavedChat> chats, string? activeChatId)
    {
        _loadingChats = true;
        try
        {
            ChatChooser.Items.Clear();
            // Archived chats sort after active ones (false before true), and within each group the
            // most recently updated comes first.
            foreach (var chat in chats.OrderBy(c => c.IsArchived).ThenByDescending(c => c.UpdatedUtc))
            {
                ChatChooser.Items.Add(new ComboBoxItem
                {
                    Content = chat.IsArchived ? LocalizationService.T("Archived: {0}", chat.DisplayTitle) : chat.DisplayTitle,
                    Tag = chat.Id
                });
            }
            // A null or unknown activeChatId leaves nothing selected, and UpdateChatButtons then
            // disables the chat actions.
            ChatChooser.SelectedItem = ChatChooser.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == activeChatId);
            UpdateChatButtons(chats.FirstOrDefault(c => c.Id == activeChatId));
        }
        finally { _loadingChats = false; }
    }

    private void UpdateChatButtons(AiSavedChat? chat)
    {
        // An archived chat hides Archive, shows Restore and locks the composer; with no chat at
        // all the chat actions are disabled but the composer stays usable.
        var archived = chat?.IsArchived ?? false;
        ArchiveChatBtn.Visibility = archived ? Visibility.Collapsed : Visibility.Visible;
        RestoreChatBtn.Visibility = archived ? Visibility.Visible : Visibility.Collapsed;
        RenameChatBtn.IsEnabled = ArchiveChatBtn.IsEnabled = RestoreChatBtn.IsEnabled = DeleteChatBtn.IsEnabled = chat != null;
        InputBox.IsEnabled = !archived;
        // Attach and Send additionally require that no turn is running.
        AttachBtn.IsEnabled = !archived && !IsBusy;
        SendBtn.IsEnabled = !archived && !IsBusy;
    }

    private void ChatChooser_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingChats || IsBusy) return;
        if (ChatChooser.SelectedItem is ComboBoxItem { Tag: string id }) _onSwitchChat?.Invoke(id);
    }

    private void NewChat_Click(object sender, RoutedEventArgs e)
    {
        if (!IsBusy) _onNewChat?.Invoke();
    }

    private void RenameChat_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy || ChatChooser.SelectedItem is not ComboBoxItem item) return;
        var current = item.Content?.ToString() ?? "";
        // Formatting the archived template with an empty argument yields just its prefix, which is
        // stripped ordinally from the label; e.g. a label "Archived: Logs" is offered as "Logs".
        var archivedPrefix = LocalizationService.T("Archived: {0}", "");
        if (current.StartsWith(archivedPrefix, StringComparison.Ordinal)) current = current.Substring(archivedPrefix.Length);
        // The dialog result is trimmed; cancelling returns null and a blank name is ignored.
        var name = TextPromptDialog.Ask(this, LocalizationService.T("Rename chat"), LocalizationService.T("Chat name:"), current, null)?.Trim();
        if (!string.IsNullOrWhiteSpace(name)) _onRenameChat?.Invoke(name);
    }

    private void ArchiveChat_Click(object sender, RoutedEventArgs e)
    {
        if (!IsBusy) _onArchiveChat?.Invoke();
    }

    private void RestoreChat_Click(object sender, RoutedEventArgs e)
    {
        if (!IsBusy) _onRestoreChat?.Invoke();
    }

    private void DeleteChat_Click(object sender, RoutedEventArgs e)
    {
        if (!IsBusy) _onDeleteChat?.Invoke();
    }

    private void ProviderStore_Changed(object sender, RoutedEventArgs e)
    {
        // Only user changes on an enabled box reach the host; ShowProviderStore and Attach raise
        // the guard while setting it themselves.
        if (!_loadingProviderStore && ProviderStoreCheck.IsEnabled)
            _onProviderStore?.Invoke(ProviderStoreCheck.IsChecked == true);
    }

    private void PinPanel_Click(object sender, RoutedEventArgs e)
    {
        // The local state flips first so the button colour and tooltip match what the host is
        // told.
        _panelPinned = !_panelPinned;
        SetPinned(_panelPinned);
        _onPinPanel?.Invoke(_panelPinned);
    }

    /// <summary>
    /// Host-driven pin display; it does not call _onPinPanel back.
    /// </summary>
    internal void ShowPinned(bool pinned) => SetPinned(pinned);

    internal void ShowProviderStore(bool enabled)
    {
        // Sets the box for the host without echoing the change back through ProviderStore_Changed.
        _loadingProviderStore = true;
        try { ProviderStoreCheck.IsChecked = enabled; }
        finally { _loadingProviderStore = false; }
    }

    private void SetPinned(bool pinned)
    {
        _panelPinned = pinned;
        // A resource reference rather than a fixed brush, so the pin colour follows theme changes.
        PinPanelBtn.SetResourceReference(Control.ForegroundProperty, pinned ? "Brush.Favorite" : "Brush.TextPrimary");
        PinPanelBtn.ToolTip = LocalizationService.T(pinned ? "Unpin this panel from the connection" : "Pin this panel to the connection");
    }

    private void ResetWidth_Click(object sender, RoutedEventArgs e) => _onResetWidth?.Invoke();

    // ── report ──

    private void SaveReport_Click(object sender, RoutedEventArgs e)
    {
        // The RDP branch builds its markdown here and returns, so the terminal report below runs
        // only when no RDP agent is attached.
        if (_rdpAgent != null)
        {
            var transcript = _rdpAgent.ExportTranscript();
            var lines = new List<string>
            {
                "# FenneNex RDP AI report",
                "",
                $"- Server: {_rdpAgent.Context.ConnectionName} ({_rdpAgent.Context.Host}:{_rdpAgent.Context.Port})",
                $"- Time: {DateTimeOffset.Now:O}",
                "",
                "## Conversation",
                ""
            };
            // Every transcript line, action summary, request and output passes through
            // AiSecretRedactor before it is written to the report.
            lines.AddRange(transcript.Select(x => "**" + x.Role + ":** " + AiSecretRedactor.Redact(x.Text, null).Text));
            lines.AddRange(new[] { "", "## Action ledger", "" });
            foreach (var entry in _rdpActions.Values)
            {
                var action = entry.Action;
                lines.Add($"### {action.Kind}: {AiSecretRedactor.Redact(action.Summary, null).Text}");
                lines.Add("- Status: " + entry.Status);
                lines.Add("- Risk: " + (action.Mutates ? "changes the remote system" : "read-only"));
                // Approved is three-valued: true and false record the user's or autopilot's
                // answer, null means the action never reached an approval prompt.
                lines.Add("- Approved: " + (entry.Approved == true ? "yes" : entry.Approved == false ? "no" : "not requested"));
                lines.Add("- Requested action: " + AiSecretRedactor.Redact(action.Details, null).Text);
                if (entry.Result != null)
                {
                    lines.Add("- Sent: " + (entry.Result.Sent ? "yes" : "no"));
                    lines.Add("- Exit code: " + (entry.Result.ExitCode?.ToString() ?? "unknown"));
                    lines.Add("- Timed out: " + (entry.Result.TimedOut ? "yes" : "no"));
                    lines.Add("- Output:");
                    lines.Add("```text");
                    lines.Add(AiSecretRedactor.Redact(entry.Result.Output, null).Text);
                    lines.Add("```");
                }
                // The rollback line appears only after a rollback was attempted from the action's
                // card.
                if (!string.IsNullOrWhiteSpace(entry.RollbackStatus)) lines.Add("- Rollback: " + entry.RollbackStatus);
                lines.Add("");
            }
            // The suggested name carries a local yyyyMMdd-HHmm stamp, so two saves in the same
            // minute propose the same file name.
            var rdpDialog = new SaveFileDialog
            {
                Filter = "Markdown (*.md)|*.md",
                FileName = $"FenneNex-RDP-AI-{DateTime.Now:yyyyMMdd-HHmm}.md"
            };
            if (rdpDialog.ShowDialog() == true)
                File.WriteAllLines(rdpDialog.FileName, lines, new System.Text.UTF8Encoding(false));
            return;
        }
        // The terminal report is assembled by AiSessionReport.Build from the context, the exported
        // transcript and the finished commands gathered by FinishCard.
        if (_agent == null) return;
        var report = AiSessionReport.Build(_agent.Context, _agent.ExportTranscript(), _reportCommands, DateTimeOffset.Now);
        // Characters not allowed in file names become underscores, e.g. a connection named
        // "web/01" gives "web_01".
        var safeName = string.Concat(_agent.Context.ConnectionName.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        var dialog = new SaveFileDialog
        {
            Filter = "Markdown (*.md)|*.md|All files (*.*)|*.*",
            FileName = $"FenneNex-AI-{safeName}-{DateTime.Now:yyyyMMdd-HHmm}.md",
            RestoreDirectory = true
        };
        if (dialog.ShowDialog() != true) return;
        File.WriteAllText(dialog.FileName, report.Markdown, new System.Text.UTF8Encoding(false));
        // The note reports how many secrets the report builder hid.
        AddNote(LocalizationService.T("Session report saved. Hidden secrets: {0}", report.HiddenSecrets), false);
    }

    /// <summary>
    /// An async void click handler; CompactAsync catches its own cancellation and failures, so
    /// nothing escapes to the dispatcher.
    /// </summary>
    private async void Compact_Click(object sender, RoutedEventArgs e) => await CompactAsync();

    // ── context + usage ──

    // Warns before a long conversation silently crowds the context window.
    internal static (double Percent, int Warn) ContextMeter(int tokens, int contextLimit = RecommendedContextTokens)
    {
        // A zero or negative limit is replaced so the percentage never divides by zero or flips
        // sign.
        if (contextLimit <= 0) contextLimit = RecommendedContextTokens;
        // Level 1 starts at 70% and level 2 at 90%, with the percent clamped to 0–100; e.g. 24,000
        // of 32,000 tokens is 75% → 1, 30,000 is 93.75% → 2, and 40,000 shows as 100% → 2.
        var percent = Math.Clamp(tokens * 100.0 / contextLimit, 0, 100);
        return (percent, percent >= 90 ? 2 : percent >= 70 ? 1 : 0);
    }

    private void UpdateContextUsage(int tokens, bool exact)
    {
        var (percent, warn) = ContextMeter(tokens, _contextLimit);
        ContextBar.Value = percent;
        // Level 2 paints the bar in the danger brush, level 1 in the favourite brush, otherwise
        // the primary brush.
        ContextBar.SetResourceReference(ForegroundProperty, warn switch
        {
            2 => "Brush.DangerBg",
            1 => "Brush.Favorite",
            _ => "Brush.Primary",
        });
        // An estimated count is prefixed with "~"; both numbers use N0 grouping, e.g. 24,000 /
        // 32,000.
        ContextText.Text = exact
            ? LocalizationService.T("Context: {0} / {1} tokens", tokens.ToString("N0"), _contextLimit.ToString("N0"))
            : LocalizationService.T("Context: ~{0} / {1} tokens", tokens.ToString("N0"), _contextLimit.ToString("N0"));
        // At level 0 the warning is collapsed even though its text is still assigned.
        ContextWarning.Visibility = warn > 0 ? Visibility.Visible : Visibility.Collapsed;
        ContextWarning.Text = warn == 2
            ? LocalizationService.T("Chat is very long. Compact it now to avoid losing context.")
            : LocalizationService.T("Chat is getting long. Compact it to keep replies reliable.");
        ContextWarning.SetResourceReference(TextBlock.ForegroundProperty, warn == 2 ? "Brush.DangerBg" : "Brush.Favorite");
    }

    private void UpdateSecretShield(int total)
        => SecretShieldText.Text = total == 0
            ? LocalizationService.T("Secret Shield: detected text secrets are hidden")
            : LocalizationService.N("Secret Shield: {0} sensitive value hidden|Secret Shield: {0} sensitive values hidden", total);

    private void UpdateUsage(Microsoft.Extensions.AI.UsageDetails usage)
    {
        // Missing counts show as 0.
        var input = usage.InputTokenCount ?? 0;
        var cached = usage.CachedInputTokenCount ?? 0;
        var output = usage.OutputTokenCount ?? 0;
        // The cost part appears only when the estimator returns a value for the active provider
        // and model, formatted to six decimals.
        var estimated = AiProviders.EstimateDeepSeekCost(_activeProvider, _activeModel, usage);
        UsageText.Text = estimated is { } cost
            ? LocalizationService.T("Last request: {0} input ({1} cached), {2} output · ~${3}", input, cached, output, cost.ToString("0.000000"))
            : LocalizationService.T("Last request: {0} input, {1} output", input, output);
        UsageText.Visibility = Visibility.Visible;
    }

    public void FocusInput() => InputBox.Focus();

    /// <summary>
    /// Lets the host say the user moved to the terminal, so the next EndTurn does not pull focus
    /// back to the composer.
    /// </summary>
    public void YieldKeyboardToTerminal() => _composerHadFocus = false;

    /// <summary>
    /// End of turn: should keyboard focus return to the composer? Yes if a
    /// panel control still had it, or if nothing was focused at all — but not
    /// if focus moved to some other native window entirely.
    /// </summary>
    internal static bool KeyboardStillTheComposers(
        bool focusInPanel, bool focusOnNobodyOrTheWindow, bool nativeFocusElsewhere)
        => focusInPanel || (focusOnNobodyOrTheWindow && !nativeFocusElsewhere);

    /// <summary>
    /// Gathers the inputs for the static rule: WPF focus inside this panel, WPF focus on nothing or
    /// the window itself, and the native focused handle. A native handle other than the window's
    /// own means a different native window on this thread holds keyboard focus.
    /// </summary>
    private bool KeyboardStillTheComposers()
    {
        var window = Window.GetWindow(this);
        var element = Keyboard.FocusedElement;
        var hwnd = window == null ? IntPtr.Zero : new System.Windows.Interop.WindowInteropHelper(window).Handle;
        var native = GetFocus();
        return KeyboardStillTheComposers(
            IsKeyboardFocusWithin,
            element == null || element == window,
            native != IntPtr.Zero && native != hwnd);
    }

    /// <summary>
    /// The user32 lookup is restricted to the System32 directory.
    /// </summary>
    [System.Runtime.InteropServices.DefaultDllImportSearchPaths(
        System.Runtime.InteropServices.DllImportSearchPath.System32)]
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetFocus();

    /// <summary>
    /// The same handler instance is passed to subscribe and to the stored unsubscribe, so removal
    /// detaches exactly the delegate that was added.
    /// </summary>
    private void On<T>(T handler, Action<T> subscribe, Action<T> unsubscribe) where T : Delegate
    {
        subscribe(handler);
        _detachAgent.Add(() => unsubscribe(handler));
    }

    private void DetachAgent()
    {
        // Each unsubscribe runs once and the list is emptied, so calling DetachAgent again does
        // nothing.
        foreach (var detach in _detachAgent) detach();
        _detachAgent.Clear();
    }

    // Provider text deltas queue up and drain in batches instead of
    // painting one WPF layout pass per single token.
    private void QueueStreamedText(string kind, string text)
    {
        // The flush runs at Background priority, after input and rendering, so further deltas
        // arriving meanwhile join the same batch.
        if (_stream.Push(kind, text)) Dispatcher.InvokeAsync(FlushStreamedText, DispatcherPriority.Background);
    }

    /// <summary>
    /// Drains everything queued so far in one pass.
    /// </summary>
    private void FlushStreamedText() => AppendStreamedText(_stream.Take());

    private void AppendStreamedText(IReadOnlyList<(string Kind, string Text)> pieces)
    {
        // Any kind other than "thinking" is treated as answer text.
        foreach (var (kind, text) in pieces)
        {
            if (kind == "thinking") AppendThinking(text);
            else AppendAssistant(text);
        }
    }

    private void Ui(Action a)
    {
        // On the UI thread, pending deltas are painted before the action runs, so the action lands
        // after text emitted before it.
        if (Dispatcher.CheckAccess()) { FlushStreamedText(); a(); }
        else
        {
            // Sent first: the queue's order is the stream's order.
            var preceding = _stream.Take();
            // Off the UI thread, the deltas queued so far are taken on the calling thread and
            // painted in the same post just ahead of the action; deltas pushed later go to a later
            // flush.
            Dispatcher.InvokeAsync(() => { AppendStreamedText(preceding); a(); });
        }
    }

    private void Input_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Paste shortcuts are offered to the attachment composer first.
        if (_attachmentComposer.HandlePasteShortcut(e))
        {
            e.Handled = true;
            return;
        }
        // Enter sends and Shift+Enter leaves the newline to the text box.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            e.Handled = true;
            Send_Click(sender, e);
        }
    }

    private void Input_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        _attachmentComposer.HandlePasting(e);
    }

    private void Attach_Click(object sender, RoutedEventArgs e) => _attachmentComposer.ChooseFiles();

    /// <summary>
    /// Also called from the key handler with its KeyEventArgs, which derives from RoutedEventArgs.
    /// </summary>
    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        var typed = InputBox.Text.Trim();
        // Nothing is sent when there is neither text nor an attachment, a turn is running, or no
        // agent is attached.
        if ((typed.Length == 0 && _attachmentComposer.Count == 0) || IsBusy || (_agent == null && _rdpAgent == null)) return;
        if (_rdpAgent != null && VisionConsent.IsChecked != true)
        {
            AddNote(LocalizationService.T("Allow screenshot sharing before using the RDP visual assistant."), true);
            return;
        }
        // Take drains the composer, so the attachments leave its list here whether or not the send
        // succeeds.
        var attachments = _attachmentComposer.Take();
        // With attachments only, a default request is sent. The display text appends the names,
        // e.g. "check this" with a.log and b.txt shows "check this\n\nAttachments: a.log, b.txt",
        // while the provider text stays "check this".
        var request = typed.Length == 0 ? LocalizationService.T("Analyze the attached files.") : typed;
        var names = string.Join(", ", attachments.Select(a => a.Name));
        var displayText = attachments.Count == 0
            ? request
            : request + "\n\n" + LocalizationService.T("Attachments: {0}", names);
        // The input is cleared before awaiting so the same text cannot be sent twice.
        InputBox.Clear();
        // /compact is dispatched by SendPromptAsync.
        if (_rdpAgent != null) await SendRdpPromptAsync(request, displayText, attachments);
        else await SendPromptAsync(request, displayText, attachments);
    }

    private async Task SendRdpPromptAsync(string providerText, string displayText, IReadOnlyList<AiPromptAttachment> attachments)
    {
        // RDP prompts have no /compact shortcut; the text reaches the agent as typed.
        if (_rdpAgent is null || _rdpAgent.IsBusy) return;
        // Focus is recorded before the transcript changes so EndTurn knows whether to return it.
        _composerHadFocus = InputBox.IsKeyboardFocusWithin;
        AddUser(displayText);
        // The previous reply bubble is closed and the Thinking box forgotten, so this turn's reply
        // and reasoning start in new elements.
        FinalizeStreaming();
        _thinkingText = null;
        _turnCts = new CancellationTokenSource();
        AttachBtn.IsEnabled = CompactBtn.IsEnabled = SendBtn.IsEnabled = false;
        StopBtn.Visibility = Visibility.Visible;
        await _rdpAgent.SendAsync(providerText, attachments, displayText, _turnCts.Token);
    }

    private async Task SendPromptAsync(string providerText, string displayText, IReadOnlyList<AiPromptAttachment>? attachments = null)
    {
        if (_agent == null || _agent.IsBusy) return;
        // The shortcut must be the whole trimmed input, in any letter case.
        if (string.Equals(providerText, "/compact", StringComparison.OrdinalIgnoreCase)) { await CompactAsync(); return; }
        _composerHadFocus = InputBox.IsKeyboardFocusWithin;
        AddUser(displayText);
        FinalizeStreaming();
        _thinkingText = null;
        _turnCts = new CancellationTokenSource();
        SendBtn.IsEnabled = false; AttachBtn.IsEnabled = false; CompactBtn.IsEnabled = false; StopBtn.Visibility = Visibility.Visible;
        // The turn ends through the agent's TurnFinished event, whose EndTurn re-enables these
        // buttons.
        try { await _agent.SendAsync(providerText, attachments ?? Array.Empty<AiPromptAttachment>(), displayText, _turnCts.Token); }
        catch (InvalidOperationException) { /* another turn started first */ }
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // Declining a pending approval lets a turn waiting on a card resume as if Skip was
        // pressed, as well as cancelling the token.
        _turnCts?.Cancel();
        _pendingApproval?.TrySetResult(false);
    }

    private async Task CompactAsync()
    {
        if (IsBusy || (_agent == null && _rdpAgent == null)) return;
        // The buttons are only disabled here; re-enabling is left to EndTurn when the agent raises
        // TurnFinished.
        SendBtn.IsEnabled = false; AttachBtn.IsEnabled = false; CompactBtn.IsEnabled = false; StopBtn.Visibility = Visibility.Visible;
        _turnCts = new CancellationTokenSource();
        AddNote(LocalizationService.T("Compacting conversation…"), false);
        try
        {
            var summary = _rdpAgent != null
                ? await _rdpAgent.CompactAsync(_turnCts.Token)
                : await _agent!.CompactAsync(_turnCts.Token);
            // A blank summary leaves the transcript as it was.
            if (!string.IsNullOrWhiteSpace(summary))
            {
                // The report commands are kept, so a report saved after compaction still lists
                // commands run before it; the transcript is then redrawn from the agent's exported
                // entries, where "summary" entries render as a collapsed expander.
                ClearTranscript(clearReport: false);
                RenderTranscript(_rdpAgent?.ExportTranscript() ?? _agent!.ExportTranscript());
                AddNote(LocalizationService.T("Conversation compacted. Older turns were replaced with a summary."), false);
                if (_rdpAgent?.LastSummaryCutOff == true || _agent?.LastSummaryCutOff == true)
                    AddNote(LocalizationService.T("The summary was cut off by the provider's length limit, so the end of the conversation may be missing from it."), false);
            }
        }
        catch (OperationCanceledException) { /* stopped */ }
        // The agent has already raised Error (redacted) and TurnFinished for a failed compaction.
        catch (Exception) { }
    }

    private void EndTurn()
    {
        // Send and Attach follow the input box's enabled state, so an archived chat stays locked
        // after the turn.
        SendBtn.IsEnabled = InputBox.IsEnabled;
        AttachBtn.IsEnabled = InputBox.IsEnabled;
        CompactBtn.IsEnabled = true;
        StopBtn.Visibility = Visibility.Collapsed;
        // The streamed reply is converted to formatted content and the thinking indicator removed.
        FinalizeStreaming();
        _thinkingText = null;
        ShowThinkingStatus(false);
        // The token is disposed only after the turn has finished using it.
        _turnCts?.Dispose();
        _turnCts = null;
        // Cards disable rollback while a turn runs, so each one re-evaluates its checkpoint now
        // that the agent is idle.
        foreach (var card in _cards.Values) card.RefreshRollbackAvailability();
        PowerShellSessionBtn.IsEnabled = true;
        // Return focus to the composer only if it still belongs there.
        if (_composerHadFocus && !KeyboardStillTheComposers()) _composerHadFocus = false;
        if (_composerHadFocus) InputBox.Focus();
    }

    private void ShowThinkingStatus(bool on)
    {
        // Turning it on when already shown does nothing, so repeated Thinking(true) events add one
        // indicator.
        if (on)
        {
            if (_thinkingStatus != null) return;
            var dots = ThemeResource.Bind(new TextBlock { Text = "•", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
                TextBlock.ForegroundProperty, "Brush.TextHint");
            var status = ThemeResource.Bind(new TextBlock { Text = LocalizationService.T("AI is thinking…"), FontSize = 11,
                Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center },
                TextBlock.ForegroundProperty, "Brush.TextHint");
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            line.Children.Add(dots);
            line.Children.Add(status);
            _thinkingStatus = new Border { Padding = new Thickness(4, 6, 0, 6), Child = line };
            Messages.Children.Add(_thinkingStatus);
            ScrollToEnd();
            // The dots cycle every 400 ms through 2, 3, 4 and back to 1, since step + 1 runs over
            // 1–4.
            var step = 0;
            _thinkingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _thinkingTimer.Tick += (_, _) => { step = (step + 1) % 4; dots.Text = new string('•', step + 1); };
            _thinkingTimer.Start();
        }
        else
        {
            // Turning off stops the timer and removes the indicator, and is harmless when nothing
            // is shown.
            _thinkingTimer?.Stop();
            _thinkingTimer = null;
            if (_thinkingStatus != null)
            {
                Messages.Children.Remove(_thinkingStatus);
                _thinkingStatus = null;
            }
        }
    }

    private void AppendThinking(string delta)
    {
        // The first reasoning delta of a turn creates an italic read-only box inside an expanded
        // Thinking expander; later deltas append until _thinkingText is reset at turn start, on a
        // new card, or at turn end.
        if (_thinkingText == null)
        {
            _thinkingText = ThemeResource.Bind(new TextBox { Style = (Style)Application.Current.FindResource("AiSelectableTextBox"), IsReadOnly = true,
                IsTabStop = false, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), Padding = new Thickness(0), Background = Brushes.Transparent,
                FontStyle = FontStyles.Italic, FontSize = 11, IsUndoEnabled = false },
                Control.ForegroundProperty, "Brush.TextMuted");
            var exp = ThemeResource.Bind(new Expander { Header = LocalizationService.T("Thinking"), IsExpanded = true, FontSize = 11, Margin = new Thickness(0, 4, 0, 0), Content = _thinkingText },
                Control.ForegroundProperty, "Brush.TextHint");
            Messages.Children.Add(exp);
        }
        // Each delta is filtered of hidden characters before it is appended.
        _thinkingText.AppendText(DeltaForDisplay(delta));
        ScrollToEnd();
    }

    // ── human approval gate ──

    /// <summary>How long an unanswered run card waits before it expires.</summary>
    private static readonly TimeSpan ApprovalLifetime = TimeSpan.FromMinutes(10);

    public Task<bool> AskApprovalAsync(ProposedCommand p)
    {
        // Continuations run asynchronously so the agent's code does not resume inline inside a
        // button click or the timer callback.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingApproval = tcs;
        // A card nobody answers must not park a tool call forever,
        // with the turn and its lock alive behind it.
        _ = Task.Delay(ApprovalLifetime).ContinueWith(_ => tcs.TrySetResult(false), TaskScheduler.Default);
        Ui(() =>
        {
            // A request already settled before the UI got here shows no buttons.
            if (tcs.Task.IsCompleted) return;
            // Ui posts run in order, so a card whose CommandProposed event came first already
            // exists; without a card the command is declined.
            if (!_cards.TryGetValue(p, out var card)) { tcs.TrySetResult(false); return; }
            // Both answers clear the pending slot before completing, so Stop no longer targets an
            // answered request.
            card.ShowButtons(() => { _pendingApproval = null; tcs.TrySetResult(true); },
                () => { _pendingApproval = null; tcs.TrySetResult(false); });
            ScrollToEnd();
        });
        return tcs.Task;
    }

    public Task<bool> AskApprovalAsync(ProposedRdpAction action)
    {
        // The autopilot box is read on the UI thread, synchronously when called from a worker;
        // only actions that RdpPowerShellPolicy.CanAutoRun accepts bypass the prompt.
        if ((Dispatcher.CheckAccess() ? AutoPilotCheck.IsChecked == true
            : Dispatcher.Invoke(() => AutoPilotCheck.IsChecked == true))
            && RdpPowerShellPolicy.CanAutoRun(action))
        {
            // An auto-approved action completes immediately and never occupies the
            // pending-approval slot.
            if (_rdpActions.TryGetValue(action, out var auto)) { auto.Approved = true; auto.Status = "auto-approved read-only action"; }
            Ui(() => { if (_rdpCards.TryGetValue(action, out var card)) card.AutoRun(); });
            return Task.FromResult(true);
        }
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingApproval = tcs;
        _ = Task.Delay(ApprovalLifetime).ContinueWith(_ =>
        {
            // The card is marked expired only when the timeout actually settled the request, not
            // after an earlier answer.
            if (!tcs.TrySetResult(false)) return;
            Ui(() => { if (_rdpCards.TryGetValue(action, out var card)) card.Expire(); });
        }, TaskScheduler.Default);
        Ui(() =>
        {
            if (tcs.Task.IsCompleted) return;
            if (!_rdpCards.TryGetValue(action, out var card)) { tcs.TrySetResult(false); return; }
            // Run and Skip record the answer in the audit entry before completing the request.
            card.Ask(() =>
            {
                if (_rdpActions.TryGetValue(action, out var entry)) { entry.Approved = true; entry.Status = "approved"; }
                _pendingApproval = null; tcs.TrySetResult(true);
            }, () =>
            {
                if (_rdpActions.TryGetValue(action, out var entry)) { entry.Approved = false; entry.Status = "skipped"; }
                _pendingApproval = null;
                tcs.TrySetResult(false);
            });
        });
        return tcs.Task;
    }

    private async void PowerShellSession_Click(object sender, RoutedEventArgs e)
    {
        // The session is toggled only while the agent is idle; its start and stop calls use no
        // cancellation, so Stop does not interrupt them.
        if (_rdpAgent is null || _rdpAgent.IsBusy) return;
        PowerShellSessionBtn.IsEnabled = SendBtn.IsEnabled = AttachBtn.IsEnabled = false;
        try
        {
            if (_rdpAgent.IsPowerShellSessionActive) await _rdpAgent.StopPowerShellSessionAsync(CancellationToken.None);
            else
            {
                // A provisional status while starting; the agent's session-state event replaces
                // it.
                PowerShellSessionStatus.Text = LocalizationService.T("Starting PowerShell session…");
                await _rdpAgent.StartPowerShellSessionAsync(CancellationToken.None);
            }
        }
        finally { PowerShellSessionBtn.IsEnabled = true; SendBtn.IsEnabled = AttachBtn.IsEnabled = InputBox.IsEnabled; }
    }

    private void SetPowerShellSessionState(bool active, string message)
    {
        PowerShellSessionBtn.Content = LocalizationService.T(active ? "Stop PowerShell session" : "Start PowerShell session");
        PowerShellSessionBtn.ToolTip = LocalizationService.T(active
            ? "Stop the persistent remote PowerShell command channel" : "Start one persistent remote PowerShell for AI commands");
        // The message itself is used as a localization key.
        PowerShellSessionStatus.Text = LocalizationService.T(message);
        PowerShellSessionStatus.SetResourceReference(TextBlock.ForegroundProperty, active ? "Brush.AccentRDP" : "Brush.TextHint");
    }

    private void AddRdpAction(ProposedRdpAction action)
    {
        // The reply streamed so far is closed so the card sits between it and any text that
        // follows.
        FinalizeStreaming(); _thinkingText = null;
        var card = new RdpActionCard(action);
        // A fresh audit entry starts as "proposed"; proposing the same action again replaces both
        // its entry and its card.
        _rdpActions[action] = new RdpAuditEntry(action);
        _rdpCards[action] = card;
        Messages.Children.Add(card.Root);
        ScrollToEnd();
    }

    private void FinishRdpAction(ProposedRdpAction action, bool ok)
    {
        if (_rdpActions.TryGetValue(action, out var entry))
            entry.Status = ok ? "completed" : entry.Approved == false ? "skipped" : "failed";
        if (_rdpCards.TryGetValue(action, out var card)) card.Finish(ok);
        ScrollToEnd();
    }

    private void CancelRdpAction(ProposedRdpAction action)
    {
        // A cancelled action is recorded as declined and its card shows Skipped without buttons.
        if (_rdpActions.TryGetValue(action, out var entry)) { entry.Approved = false; entry.Status = "skipped"; }
        if (_rdpCards.TryGetValue(action, out var card)) card.Expire();
    }

    /// <summary>Text placed on the clipboard, without hidden characters.</summary>
    internal static string TextForClipboard(string code) => AiCommandGuard.WithoutHiddenCharacters(code);

    /// <summary>
    /// The same hidden-character filter used for the clipboard is applied to rendered text.
    /// </summary>
    internal static string TextForDisplay(string text) => AiCommandGuard.WithoutHiddenCharacters(text);

    internal static string DeltaForDisplay(string delta)
    {
        // Tab, LF and CR are kept; other control characters, format characters such as zero-width
        // and direction marks, and Unicode line and paragraph separators are dropped.
        static bool Hidden(char c)
            => c is not ('\t' or '\n' or '\r')
               && char.GetUnicodeCategory(c) is System.Globalization.UnicodeCategory.LineSeparator
                   or System.Globalization.UnicodeCategory.ParagraphSeparator
                   or System.Globalization.UnicodeCategory.Control
                   or System.Globalization.UnicodeCategory.Format;
        return delta.Any(Hidden) ? string.Concat(delta.Where(c => !Hidden(c))) : delta;
    }

    internal static string? AffectedFilesText(ProposedRdpAction action)
        => action.Kind == RdpAiActionKind.PowerShell && action.Mutates && action.AffectedFiles is { Count: > 0 } files
            ? string.Join("\n", files) : null;

    private void ShowRdpPowerShellResult(ProposedRdpAction action, RdpPowerShellExecution result)
    {
        // The result is kept for the report's ledger as well as shown on the card.
        if (_rdpActions.TryGetValue(action, out var entry)) entry.Result = result;
        if (_rdpCards.TryGetValue(action, out var card)) card.ShowPowerShellResult(result);
        ScrollToEnd();
    }

    private void ShowRdpRollback(RdpRollbackCheckpoint checkpoint)
    {
        // Without the action's card no rollback button is offered.
        if (!_rdpCards.TryGetValue(checkpoint.Action, out var card)) return;
        card.ShowRollback(async () =>
        {
            // A rollback is not started while a turn is running; the button stays usable for later.
            if (_rdpAgent == null || _rdpAgent.IsBusy)
            {
                AddNote(LocalizationService.T("Wait for the current AI response before rolling back."), false);
                card.EnableRollback();
                return;
            }
            card.SetStatus(LocalizationService.T("Restoring the original state…"));
            // The rollback is not tied to the turn token, so Stop does not abort it once started.
            var ok = await _rdpAgent.RollbackAsync(checkpoint, CancellationToken.None);
            // The outcome is recorded for the report's ledger.
            if (_rdpActions.TryGetValue(checkpoint.Action, out var entry)) entry.RollbackStatus = ok ? "completed and verified" : "failed or unverified";
            card.SetStatus(ok
                ? LocalizationService.T("Rollback command sent. Verify the visible PowerShell result.")
                : LocalizationService.T("Rollback could not be sent."));
        });
    }

    // ── message bubbles ──

    private static Brush Res(string key) => ThemeResource.Brush(key);

    private static TextBox SelectableText(string text, string foregroundKey, bool onPrimary = false)
    {
        // On the primary-coloured user bubble the selection highlight is white, elsewhere the
        // system highlight, both at 35% opacity.
        var selectionBrush = onPrimary ? (Brush)Brushes.White : SystemColors.HighlightBrush;
        // A read-only TextBox instead of a TextBlock so message text can be selected and copied.
        var box = new TextBox
        {
            Style = (Style)Application.Current.FindResource("AiSelectableTextBox"),
            Text = text, IsReadOnly = true, IsTabStop = false, TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Thickness(0), Padding = new Thickness(0), Background = Brushes.Transparent,
            Cursor = Cursors.IBeam, SelectionBrush = selectionBrush, SelectionOpacity = 0.35
        };
        box.SetResourceReference(Control.ForegroundProperty, foregroundKey);
        // Selected text keeps the foreground resource, so it stays readable over the translucent
        // highlight.
        box.SetResourceReference(TextBoxBase.SelectionTextBrushProperty, foregroundKey);
        // The menu commands target this box explicitly, so Copy and Select all act on it
        // regardless of where focus is.
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = LocalizationService.T("Copy"), Command = ApplicationCommands.Copy, CommandTarget = box });
        menu.Items.Add(new MenuItem { Header = LocalizationService.T("Select all"), Command = ApplicationCommands.SelectAll, CommandTarget = box });
        box.ContextMenu = menu;
        return box;
    }

    private void AddUser(string text)
    {
        // User bubbles are right-aligned with a 24-dip left inset.
        Messages.Children.Add(ThemeResource.Bind(new Border
        {
            CornerRadius = ThemeResource.ControlRadius,
            Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(24, 4, 0, 4), HorizontalAlignment = HorizontalAlignment.Right,
            Child = SelectableText(text, "Brush.OnPrimary", true)
        }, Border.BackgroundProperty, "Brush.PrimaryFill"));
        // Forced, so the user's own message is always scrolled into view even when reading older
        // messages.
        ScrollToEnd(true);
    }

    private void AppendAssistant(string delta)
    {
        // While streaming, the reply is a plain text box; FinalizeStreaming later swaps in
        // formatted content.
        if (_streaming == null)
        {
            _streaming = SelectableText("", "Brush.TextPrimary");
            // Undo is off so appended deltas do not pile up in an undo history.
            _streaming.IsUndoEnabled = false;
            Messages.Children.Add(ThemeResource.Bind(new Border
            {
                BorderThickness = new Thickness(1), CornerRadius = ThemeResource.ControlRadius,
                Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 4, 0, 4), Child = _streaming
            }, Border.BackgroundProperty, "Brush.SurfaceAlt", Border.BorderBrushProperty, "Brush.Border"));
        }
        _streaming.AppendText(DeltaForDisplay(delta));
        ScrollToEnd();
    }

    private void DiscardStreaming()
    {
        // The retracted reply's bubble is removed, and the reference is cleared even when there
        // was none.
        if (_streaming?.Parent is Border b) Messages.Children.Remove(b);
        _streaming = null;
    }

    private void AddNote(string text, bool isError)
    {
        // Notes are small unframed text; errors use the danger foreground.
        var box = SelectableText(text, isError ? "Brush.DangerTonalFg" : "Brush.TextHint");
        box.FontSize = 11; box.Margin = new Thickness(0, 4, 0, 4);
        Messages.Children.Add(box);
        ScrollToEnd();
    }

    public void RenderTranscript(IReadOnlyList<ChatTranscriptEntry> entries)
    {
        // Roles other than user, assistant, command and summary are skipped; stored assistant text
        // is formatted directly rather than streamed.
        foreach (var entry in entries)
            if (entry.Role == "user") AddUser(entry.Text);
            else if (entry.Role == "assistant") AddAssistantStatic(entry.Text);
            else if (entry.Role == "command") AddCommandNote(entry.Text);
            else if (entry.Role == "summary") AddSummary(entry.Text);
        ScrollToEnd();
    }

    private void AddSummary(string text)
    {
        // The summary is shown collapsed, with hidden characters removed.
        var box = SelectableText(TextForDisplay(text), "Brush.TextMuted");
        var exp = ThemeResource.Bind(new Expander { Header = LocalizationService.T("Compacted context"), IsExpanded = false, FontSize = 11,
            Margin = new Thickness(0, 4, 0, 4), Content = box },
            Control.ForegroundProperty, "Brush.TextHint");
        Messages.Children.Add(exp);
    }

    private void AddAssistantStatic(string text)
    {
        // Same frame as the streaming bubble, but with formatted content from the start.
        Messages.Children.Add(ThemeResource.Bind(new Border
        {
            BorderThickness = new Thickness(1), CornerRadius = ThemeResource.ControlRadius,
            Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 4, 0, 4), Child = BuildAssistantContent(text)
        }, Border.BackgroundProperty, "Brush.SurfaceAlt", Border.BorderBrushProperty, "Brush.Border"));
    }

    // ── assistant content: text + highlighted code blocks ──

    internal static UIElement BuildAssistantContent(string text)
    {
        // Hidden characters never render.
        text = TextForDisplay(text);
        // Without any code or table segment the whole message stays one selectable text box.
        // Otherwise consecutive prose and inline-code segments are gathered into one flowing
        // paragraph that is flushed whenever a code block or table appears; e.g. segments [text,
        // block, text] become FlowingText, CodeChip, FlowingText.
        var segs = AiMessageSegments.Parse(text);
        // A message with only inline code still takes the panel path, because inline segments
        // count as code here.
        if (!segs.Any(s => s.IsCode || s.Table != null)) return SelectableText(text, "Brush.TextPrimary");
        var panel = new StackPanel();
        var flow = new List<AiMessageSegments.Segment>();
        void FlushFlow()
        {
            if (flow.Count == 0) return;
            panel.Children.Add(FlowingText(flow));
            flow.Clear();
        }
        foreach (var s in segs)
        {
            if (s.IsBlock) { FlushFlow(); panel.Children.Add(CodeChip(s.Text)); }
            else if (s.Table is { } table) { FlushFlow(); panel.Children.Add(TableBox(table)); }
            else flow.Add(s);
        }
        FlushFlow();
        return panel;
    }

    /// <summary>Text in ONE flow paragraph with its line breaks intact;
    /// inline code runs keep their chip as a Run background.</summary>
    private static UIElement FlowingText(IReadOnlyList<AiMessageSegments.Segment> segments)
    {
        // Inline code becomes a monospace run with a themed background; other text keeps its line
        // breaks.
        var para = new Paragraph { Margin = new Thickness(0) };
        foreach (var s in segments)
        {
            if (s.IsCode)
            {
                var run = new Run(s.Text) { FontFamily = ThemeResource.MonoFont };
                run.SetResourceReference(TextElement.BackgroundProperty, "Brush.CodeInline");
                para.Inlines.Add(run);
                continue;
            }
            // CRLF is normalized so every line gets its own break.
            var lines = s.Text.Replace("\r\n", "\n").Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                if (i > 0) para.Inlines.Add(new LineBreak());
                if (lines[i].Length > 0) para.Inlines.Add(new Run(lines[i]));
            }
        }
        return ReadOnlyFlowBox(new FlowDocument(para));
    }

    /// <summary>
    /// A table the model wrote as an actual one, in a horizontally scrolling
    /// box; its columns are refitted whenever the available width changes.
    /// </summary>
    internal static UIElement TableBox(AiMessageSegments.MarkdownTable data)
    {
        // The table sits in a read-only flow box inside a horizontal scroller with vertical
        // scrolling disabled, so wide tables scroll sideways within the transcript.
        var table = AiTableView.Build(data);
        var flow = ReadOnlyFlowBox(new FlowDocument(table));
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Content = flow
        };
        // NaN compares unequal to every width, so the first Fit always runs.
        double sizedFor = double.NaN;

        void Fit()
        {
            if (!flow.IsLoaded) return;
            var available = scroller.ActualWidth;
            // Fitting is skipped before load, at zero width, or when the width has not changed, so
            // pinning the flow box's own width cannot retrigger another fit.
            if (available <= 0 || available == sizedFor) return;
            sizedFor = available;
            // The device's pixels per dip are passed so column text is measured as it will render.
            FitTable(flow, table, data, available, VisualTreeHelper.GetDpi(flow).PixelsPerDip);
        }
        flow.Loaded += (_, _) => Fit();
        scroller.SizeChanged += (_, e) => { if (e.WidthChanged) Fit(); };
        // Vertical wheel gestures go up to the transcript.
        scroller.PreviewMouseWheel += ForwardWheelToParent;
        return scroller;
    }

    /// <summary>
    /// Size the table's columns for `available` dips, pin the flow box to the
    /// resulting width and return it.
    /// </summary>
    internal static double FitTable(RichTextBox flow, Table table, AiMessageSegments.MarkdownTable data,
        double available, double pixelsPerDip)
    {
        // Two dips are reserved around the columns and added back; e.g. with 400 available the
        // columns get 398, and a result of 398 gives a width of 400.
        var width = AiTableView.SizeColumns(table, data, flow.FontFamily, flow.FontSize,
            pixelsPerDip, available - 2) + 2;
        // The page and the control are both pinned to that width, so the document neither wraps
        // narrower nor stretches wider than its columns.
        flow.Document.PageWidth = width;
        flow.Width = width;
        return width;
    }

    private static void ForwardWheelToParent(object sender, MouseWheelEventArgs e)
    {
        // Already-handled events are ignored; the event is then handled so the inner scroller
        // never consumes vertical scrolling.
        if (e.Handled || sender is not ScrollViewer sv) return;
        e.Handled = true;
        // Shift scrolls this table horizontally; anything else goes to the parent.
        if (Keyboard.Modifiers == ModifierKeys.Shift) { sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta / 3.0); return; }
        if (VisualTreeHelper.GetParent(sv) is UIElement parent)
        {
            // A new MouseWheel event raised on the visual parent lets it bubble on to the
            // transcript's scroller, which the handled original no longer would.
            var fwd = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent, Source = sv };
            parent.RaiseEvent(fwd);
        }
    }

    private static RichTextBox ReadOnlyFlowBox(FlowDocument document)
    {
        // Document content is not interactive and the box's own scrollbars are off; any scrolling
        // comes from the surrounding transcript or table scroller.
        var flow = new RichTextBox(document)
        {
            IsReadOnly = true, IsTabStop = false, IsDocumentEnabled = false,
            BorderThickness = new Thickness(0), Padding = new Thickness(0), MinWidth = 0, MinHeight = 0,
            Background = Brushes.Transparent, Cursor = Cursors.IBeam,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            SelectionBrush = SystemColors.HighlightBrush, SelectionOpacity = 0.35
        };
        // Zero page padding aligns flow text with the plain text boxes of other bubbles.
        flow.Document.PagePadding = new Thickness(0);
        flow.SetResourceReference(Control.ForegroundProperty, "Brush.TextPrimary");
        flow.SetResourceReference(TextBoxBase.SelectionTextBrushProperty, "Brush.TextPrimary");
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = LocalizationService.T("Copy"), Command = ApplicationCommands.Copy, CommandTarget = flow });
        menu.Items.Add(new MenuItem { Header = LocalizationService.T("Select all"), Command = ApplicationCommands.SelectAll, CommandTarget = flow });
        flow.ContextMenu = menu;
        return flow;
    }

    // A code block with its own Copy button.
    private static UIElement CodeChip(string code)
    {
        // The code text is selectable like any message, in the mono font.
        var tb = SelectableText(code, "Brush.TextPrimary");
        tb.FontFamily = ThemeResource.MonoFont;
        var copy = new Button { Style = (Style)Application.Current.FindResource("SecondaryBtn"), Content = LocalizationService.T("Copy"),
            FontSize = 10, Padding = new Thickness(7, 1, 7, 1), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top, Cursor = Cursors.Hand };
        copy.Click += (_, _) =>
        {
            // Clipboard.SetText can throw when another process holds the clipboard; then the
            // button is left unchanged.
            try { System.Windows.Clipboard.SetText(TextForClipboard(code)); } catch { return; }
            // The button shows Copied and is disabled for 1.5 seconds, then gets back the content
            // captured here.
            var idle = copy.Content;
            copy.Content = "✓ " + LocalizationService.T("Copied");
            copy.IsEnabled = false;
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            timer.Tick += (_, _) => { timer.Stop(); copy.Content = idle; copy.IsEnabled = true; };
            timer.Start();
        };
        var grid = new Grid();
        // The code takes the remaining width and the Copy button keeps its natural size to the
        // right.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(copy, 1);
        grid.Children.Add(tb);
        grid.Children.Add(copy);
        return ThemeResource.Bind(new Border
        {
            BorderThickness = new Thickness(1), CornerRadius = ThemeResource.ControlRadius, Padding = new Thickness(8, 4, 6, 4), Margin = new Thickness(0, 3, 0, 3),
            Child = grid
        }, Border.BackgroundProperty, "Brush.Surface", Border.BorderBrushProperty, "Brush.Border");
    }

    private void FinalizeStreaming()
    {
        // An empty reply keeps its plain empty box; any other text is rebuilt as formatted content
        // in the same bubble.
        if (_streaming?.Parent is Border b && !string.IsNullOrEmpty(_streaming.Text))
            b.Child = BuildAssistantContent(_streaming.Text);
        // Clearing the reference makes the next delta start a new bubble.
        _streaming = null;
    }

    private void AddCommandNote(string command)
    {
        // Stored command entries are shown with a "$ " prefix in muted monospace.
        var box = SelectableText("$ " + command, "Brush.TextMuted");
        box.FontFamily = ThemeResource.MonoFont;
        box.FontSize = 11; box.Margin = new Thickness(0, 2, 0, 2);
        Messages.Children.Add(box);
    }

    /// <summary>Detach from the current agent and clear the transcript so an AI key of a
    /// different provider can take over without restarting.</summary>
    public void ResetForNewAgent(bool clearReport = true)
    {
        // Deltas still queued from the old agent are discarded before its events are detached.
        _stream.Take();
        DetachAgent();
        ClearTranscript(clearReport);
    }

    private void ClearTranscript(bool clearReport)
    {
        // With the card maps emptied, later events for old proposals find no card and change
        // nothing.
        Messages.Children.Clear();
        _cards.Clear();
        _rdpCards.Clear(); _rdpActions.Clear();
        // The report list survives compaction and is cleared only when clearReport is true.
        if (clearReport) _reportCommands.Clear();
        FinalizeStreaming();
        _thinkingText = null;
        _attachmentComposer.Clear();
        ShowThinkingStatus(false);
    }

    // ── command cards ──

    private void AddCommandCard(ProposedCommand p)
    {
        // The reply streamed so far is closed so the card appears between it and any text that
        // follows.
        FinalizeStreaming();
        _thinkingText = null;
        // The card's callbacks interrupt through the runner, put a suggested prompt into the
        // composer, send a "find cause" prompt at once under a short display label, or start a
        // rollback; the returned tasks are not awaited.
        var card = new CommandCard(p, () => _runner?.SendInterrupt(), SetSuggestedPrompt,
            prompt => _ = SendPromptAsync(prompt, LocalizationService.T("Find cause of error")),
            checkpoint => _ = RollbackAsync(checkpoint));
        _cards[p] = card;
        Messages.Children.Add(card.Root);
        ScrollToEnd();
    }

    private void SetCardState(ProposedCommand p, string state, bool running)
    {
        // Events for a proposal without a card are ignored.
        if (_cards.TryGetValue(p, out var card)) card.SetState(state, running);
    }

    private void FinishCard(ProposedCommand p, CommandResult r)
    {
        if (!_cards.TryGetValue(p, out var card)) return;
        // A completed command shows Done only for exit code 0, e.g. exit code 1 shows "Exit code
        // 1"; Idle also counts as Done.
        var state = r.Outcome switch
        {
            CommandOutcome.Completed => r.ExitCode == 0 ? LocalizationService.T("Done") : LocalizationService.T("Exit code {0}", r.ExitCode),
            CommandOutcome.Idle => LocalizationService.T("Done"),
            CommandOutcome.WaitingForInput => LocalizationService.T("Waiting for your input in the terminal"),
            CommandOutcome.TimedOut => LocalizationService.T("Timed out — still running?"),
            CommandOutcome.Disconnected => LocalizationService.T("Not connected"),
            CommandOutcome.HandedOver => LocalizationService.T("Running in the terminal — leave it with q or Ctrl+C"),
            _ => ""
        };
        card.SetState(state, running: false);
        card.SetResult(r);
        // Every finished command goes into the report, including timeouts and disconnects.
        _reportCommands.Add(new AiReportCommand(p, r));
        ScrollToEnd();
    }

    private void UpdateChangeTransaction(AiChangeUpdate update)
    {
        if (_cards.TryGetValue(update.Proposal, out var card))
            card.SetChangeUpdate(update, _agent?.IsBusy == false);
        ScrollToEnd();
    }

    private async Task RollbackAsync(AiRollbackCheckpoint checkpoint)
    {
        if (_agent == null) return;
        // A rollback is refused while a turn runs rather than queued.
        if (_agent.IsBusy) { AddNote(LocalizationService.T("Wait for the current AI response before rolling back."), false); return; }
        _turnCts = new CancellationTokenSource();
        // The rollback uses the turn token, so Stop can cancel it.
        SendBtn.IsEnabled = CompactBtn.IsEnabled = false; StopBtn.Visibility = Visibility.Visible;
        await _agent.RollbackAsync(checkpoint, _turnCts.Token);
    }

    private void SetSuggestedPrompt(string prompt)
    {
        InputBox.Text = prompt;
        // The caret is placed after the suggestion so the user can keep typing.
        InputBox.CaretIndex = InputBox.Text.Length;
        InputBox.Focus();
    }

    private void ScrollToEnd(bool force = false)
    {
        // Only follows new content when already within 24 dips of the bottom, so reading older
        // messages is not interrupted unless forced.
        if (force || Scroll.VerticalOffset >= Scroll.ScrollableHeight - 24) Scroll.ScrollToEnd();
    }

    public async Task DisposeAsync(CancellationToken ct = default)
    {
        // Store and agent events are detached and queued text dropped first, so nothing can write
        // into the panel while it shuts down.
        AiChatStore.PersistenceFailed -= OnChatPersistenceFailed;
        _stream.Take();
        DetachAgent();
        // The turn is cancelled and any approval declined, releasing an agent waiting on a card
        // before its cleanup runs.
        _turnCts?.Cancel();
        _pendingApproval?.TrySetResult(false);
        _thinkingTimer?.Stop();
        _thinkingTimer = null;
        // The field is cleared before the await so the panel stops using the agent; Dispose runs
        // in finally even if cleanup throws.
        var agent = _agent;
        _agent = null;
        if (agent != null)
        {
            try { await agent.CleanupBeforeDisposeAsync(ct); }
            finally { agent.Dispose(); }
        }
        // The RDP agent is disposed without a cleanup step.
        _rdpAgent?.Dispose(); _rdpAgent = null;
        // The token is disposed only after the agents, having been cancelled above.
        _turnCts?.Dispose();
        _turnCts = null;
    }

    public void CancelCurrentTurn()
    {
        // Cancels the turn and declines any pending approval, as the Stop button does.
        _turnCts?.Cancel();
        _pendingApproval?.TrySetResult(false);
    }

    /// <summary>
    /// Synchronous shutdown in the same order as DisposeAsync but without the agent's asynchronous
    /// cleanup.
    /// </summary>
    public void Dispose()
    {
        AiChatStore.PersistenceFailed -= OnChatPersistenceFailed;
        _stream.Take();
        DetachAgent();
        _turnCts?.Cancel();
        _pendingApproval?.TrySetResult(false);
        _thinkingTimer?.Stop();
        _thinkingTimer = null;
        _agent?.Dispose();
        _rdpAgent?.Dispose();
        _agent = null;
        _rdpAgent = null;
        _turnCts?.Dispose();
        _turnCts = null;
    }

    /// <summary>
    /// Status moves from "proposed" to "approved", "auto-approved read-only action" or "skipped",
    /// and then to "completed", "failed" or "skipped".
    /// </summary>
    private sealed class RdpAuditEntry
    {
        public RdpAuditEntry(ProposedRdpAction action)
        {
            Action = action;
            Status = "proposed";
        }

        public ProposedRdpAction Action { get; }
        public string Status { get; set; }
        public bool? Approved { get; set; }
        public RdpPowerShellExecution? Result { get; set; }
        public string? RollbackStatus { get; set; }
    }

    /// <summary>
    /// Builds the card once; later calls only change the status line, the button row, the output
    /// box and the rollback button.
    /// </summary>
    private sealed class RdpActionCard
    {
        private readonly StackPanel _buttons;
        private readonly TextBlock _status;
        private readonly Button _rollback;
        private readonly TextBox _output;

        public Border Root { get; }

        public RdpActionCard(ProposedRdpAction action)
        {
            var body = new StackPanel();
            // Brushes here are assigned as values from Res at creation, not as resource
            // references.
            body.Children.Add(new TextBlock { Text = Kind(action.Kind), FontWeight = FontWeights.SemiBold, Foreground = Res("Brush.TextPrimary") });
            body.Children.Add(SelectableText(action.Summary, "Brush.TextPrimary"));
            body.Children.Add(new TextBlock
            {
                Text = "● " + LocalizationService.T(action.Mutates ? "Elevated risk" : "Read-only"),
                Foreground = Res(action.Mutates ? "Brush.DangerTonalFg" : "Brush.AccentRDP"), FontSize = 10, Margin = new Thickness(0, 2, 0, 0)
            });
            var details = SelectableText(action.Details, "Brush.TextMuted");
            details.FontFamily = action.Kind == RdpAiActionKind.PowerShell ? ThemeResource.MonoFont : ThemeResource.UiFont;
            details.Margin = new Thickness(0, 3, 0, 0);
            body.Children.Add(details);
            // Mutating PowerShell actions show whether listed-file recovery applies, with the
            // declared file count choosing the singular or plural text, and list the files
            // beneath.
            if (action.Kind == RdpAiActionKind.PowerShell && action.Mutates)
            {
                var hasFiles = action.AffectedFiles is { Count: > 0 };
                var recovery = SelectableText(hasFiles && RdpPowerShellTransaction.IsSafeVerification(action.VerificationCommand)
                    ? LocalizationService.N("Listed-file recovery: save {0} declared file, then verify with: {1}. Other changes made by the command are not covered.|Listed-file recovery: save {0} declared files, then verify with: {1}. Other changes made by the command are not covered.",
                        action.AffectedFiles!.Count, action.VerificationCommand)
                    : LocalizationService.T("Automatic rollback is unavailable because no file checkpoint and safe verification command were provided."),
                    "Brush.TextMuted");
                recovery.Margin = new Thickness(0, 3, 0, 0);
                body.Children.Add(recovery);
                if (hasFiles)
                {
                    var files = SelectableText(AffectedFilesText(action) ?? "", "Brush.TextMuted");
                    files.FontFamily = ThemeResource.MonoFont;
                    files.Margin = new Thickness(0, 3, 0, 0);
                    body.Children.Add(files);
                }
            }
            _status = new TextBlock { Text = LocalizationService.T("Waiting for approval"), Foreground = Res("Brush.Favorite"), Margin = new Thickness(0, 5, 0, 0) };
            body.Children.Add(_status);
            _output = SelectableText("", "Brush.TextPrimary");
            _output.FontFamily = ThemeResource.MonoFont;
            _output.Margin = new Thickness(0, 5, 0, 0);
            // Output is capped at 180 dips with its own scrollbar and stays collapsed until a
            // PowerShell result arrives.
            _output.MaxHeight = 180;
            _output.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _output.Visibility = Visibility.Collapsed;
            body.Children.Add(_output);
            _buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            body.Children.Add(_buttons);
            _rollback = new Button
            {
                Content = LocalizationService.T("Roll back"), Style = (Style)Application.Current.FindResource("DangerBtn"),
                Padding = new Thickness(10, 4, 10, 4), MinWidth = 0, Margin = new Thickness(0, 6, 0, 0),
                Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left
            };
            body.Children.Add(_rollback);
            Root = new Border
            {
                Background = Res("Brush.Surface"), BorderBrush = Res("Brush.Border"), BorderThickness = new Thickness(1),
                CornerRadius = ThemeResource.ControlRadius, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 4, 0, 4), Child = body
            };
        }

        public void Ask(Action run, Action skip)
        {
            var runBtn = new Button
            {
                Content = LocalizationService.T("Run"), Style = (Style)Application.Current.FindResource("PrimaryBtn"),
                Padding = new Thickness(12, 4, 12, 4), MinWidth = 0, Margin = new Thickness(0, 0, 6, 0)
            };
            var skipBtn = new Button
            {
                Content = LocalizationService.T("Skip"), Style = (Style)Application.Current.FindResource("SecondaryBtn"),
                Padding = new Thickness(12, 4, 12, 4), MinWidth = 0
            };
            // Each button clears the row before calling back, so only one answer can be given.
            runBtn.Click += (_, _) =>
            {
                _buttons.Children.Clear();
                _status.Text = LocalizationService.T("Running…");
                run();
            };
            skipBtn.Click += (_, _) =>
            {
                _buttons.Children.Clear();
                _status.Text = LocalizationService.T("Skipped");
                skip();
            };
            _buttons.Children.Add(runBtn);
            _buttons.Children.Add(skipBtn);
        }

        /// <summary>
        /// Autopilot only changes the status text; no buttons are shown.
        /// </summary>
        public void AutoRun() => _status.Text = LocalizationService.T("Autopilot: running automatically…");

        public void Expire()
        {
            // Removes any pending buttons and shows the card as skipped.
            _buttons.Children.Clear();
            _status.Text = LocalizationService.T("Skipped");
        }

        public void Finish(bool ok)
            => _status.Text = ok
                ? LocalizationService.T("Action sent; inspecting the new screen…")
                : LocalizationService.T("Action failed");

        public void SetStatus(string value) => _status.Text = value;

        public void EnableRollback() => _rollback.IsEnabled = true;

        public void ShowPowerShellResult(RdpPowerShellExecution result)
        {
            // When nothing was sent, the output is shown as the status (used as a localization
            // key) or a default message; a timeout and a missing exit code ("?") have their own
            // texts.
            _status.Text = !result.Sent
                ? LocalizationService.T(string.IsNullOrWhiteSpace(result.Output) ? "Persistent PowerShell session is unavailable. Start it again." : result.Output)
                : result.TimedOut
                    ? LocalizationService.T("PowerShell started; structured output was not received.")
                    : LocalizationService.T("PowerShell finished with exit code {0}.", result.ExitCode?.ToString() ?? "?");
            if (!string.IsNullOrWhiteSpace(result.Output))
            {
                // Output is redacted before it is displayed.
                _output.Text = AiSecretRedactor.Redact(result.Output, null).Text;
                _output.Visibility = Visibility.Visible;
            }
        }

        public void ShowRollback(Func<Task> action)
        {
            _rollback.Visibility = Visibility.Visible;
            // Each call adds another click handler; the button disables itself on click and only
            // the callback re-enables it.
            _rollback.Click += async (_, _) =>
            {
                _rollback.IsEnabled = false;
                await action();
            };
        }

        /// <summary>
        /// Every kind other than click, text input and hotkey is labelled as PowerShell.
        /// </summary>
        private static string Kind(RdpAiActionKind kind) => kind switch
        {
            RdpAiActionKind.Click => LocalizationService.T("Mouse click"),
            RdpAiActionKind.TypeText => LocalizationService.T("Text input"),
            RdpAiActionKind.Hotkey => LocalizationService.T("Keyboard shortcut"),
            _ => LocalizationService.T("Visible PowerShell")
        };
    }

    /// <summary>
    /// Shows a proposed terminal command with its risk, run choice, state, output, failure help,
    /// file checkpoint status, diff and rollback button.
    /// </summary>
    private sealed class CommandCard
    {
        private readonly TextBlock _state;
        private readonly StackPanel _buttons;
        private readonly Button _run;
        private readonly Button _skip;
        private readonly Button _ctrlC;
        private readonly Expander _output;
        private readonly StackPanel _failureActions;
        private readonly TextBlock _failureExplanation;
        private readonly TextBlock _checkpointStatus;
        private readonly Expander _diff;
        private readonly Button _rollback;
        private readonly Action<string> _suggestPrompt;
        private readonly Action<string> _findCause;
        private AiRollbackCheckpoint? _checkpoint;

        public Border Root { get; }

        public CommandCard(ProposedCommand p, Action interrupt, Action<string> suggestPrompt, Action<string> findCause,
            Action<AiRollbackCheckpoint> rollback)
        {
            _suggestPrompt = suggestPrompt;
            _findCause = findCause;
            var body = new StackPanel();
            var command = SelectableText(p.Command, "Brush.TextPrimary");
            command.FontFamily = ThemeResource.MonoFont;
            body.Children.Add(command);
            // Any level above Elevated gets the critical colour and label.
            var riskBrush = p.Risk.Level switch
            {
                CommandRiskLevel.ReadOnly => Res("Brush.AccentRDP"),
                CommandRiskLevel.Low => Res("Brush.AccentSSH"),
                CommandRiskLevel.Elevated => Res("Brush.DangerTonalFg"),
                _ => Res("Brush.DangerBg")
            };
            var riskLabel = p.Risk.Level switch
            {
                CommandRiskLevel.ReadOnly => LocalizationService.T("Read-only"),
                CommandRiskLevel.Low => LocalizationService.T("Low risk"),
                CommandRiskLevel.Elevated => LocalizationService.T("Elevated risk"),
                _ => LocalizationService.T("Critical risk")
            };
            body.Children.Add(new TextBlock
            {
                Text = "● " + riskLabel, Foreground = riskBrush, FontSize = 10, Margin = new Thickness(0, 2, 0, 0),
                ToolTip = LocalizationService.T(p.Risk.Reason)
            });
            if (!string.IsNullOrWhiteSpace(p.Purpose))
            {
                body.Children.Add(new TextBlock
                {
                    Text = p.Purpose, FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = Res("Brush.TextMuted"),
                    Margin = new Thickness(0, 2, 0, 0)
                });
            }
            // The confirmation reason is shown only for commands that wait for a click and have a
            // non-empty reason.
            if (!p.AutoRun)
            {
                var reason = LocalizationService.T(p.Risk.Reason);
                if (reason.Length > 0)
                {
                    body.Children.Add(new TextBlock
                    {
                        Text = LocalizationService.T("Needs your confirmation: {0}", reason), FontSize = 11,
                        TextWrapping = TextWrapping.Wrap, Foreground = Res("Brush.DangerTonalFg"), Margin = new Thickness(0, 2, 0, 0)
                    });
                }
            }
            _state = new TextBlock
            {
                Text = p.AutoRun ? LocalizationService.T("Running…") : LocalizationService.T("Proposed"),
                FontSize = 11, Foreground = Res("Brush.TextHint"), Margin = new Thickness(0, 4, 0, 0)
            };
            body.Children.Add(_state);
            // Hidden for auto-run commands until a change update arrives; otherwise it states up
            // front whether listed-file recovery is planned.
            _checkpointStatus = new TextBlock
            {
                FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = Res("Brush.TextMuted"), Margin = new Thickness(0, 5, 0, 0),
                Visibility = p.AutoRun ? Visibility.Collapsed : Visibility.Visible,
                Text = p.HasRollbackPlan
                    ? LocalizationService.N("Listed-file recovery: save {0} declared file, then verify with: {1}. Other changes made by the command are not covered.|Listed-file recovery: save {0} declared files, then verify with: {1}. Other changes made by the command are not covered.",
                        p.AffectedFiles.Count, p.VerificationCommand)
                    : LocalizationService.T("Automatic rollback is unavailable because no file checkpoint and safe verification command were provided.")
            };
            body.Children.Add(_checkpointStatus);
            _diff = new Expander
            {
                Header = LocalizationService.T("Changes (diff)"), Visibility = Visibility.Collapsed,
                Foreground = Res("Brush.TextMuted"), FontSize = 11, Margin = new Thickness(0, 6, 0, 0)
            };
            body.Children.Add(_diff);
            _rollback = new Button
            {
                Content = LocalizationService.T("Roll back"), Style = (Style)Application.Current.FindResource("DangerBtn"),
                Padding = new Thickness(10, 4, 10, 4), MinWidth = 0, Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed
            };
            _rollback.Click += (_, _) =>
            {
                // Clicking does nothing unless the latest checkpoint still allows rollback.
                if (_checkpoint is { CanRollback: true } checkpoint) rollback(checkpoint);
            };
            body.Children.Add(_rollback);
            _run = new Button
            {
                Content = LocalizationService.T("Run"), Style = (Style)Application.Current.FindResource("PrimaryBtn"),
                Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 6, 0), MinWidth = 0
            };
            _skip = new Button
            {
                Content = LocalizationService.T("Skip"), Style = (Style)Application.Current.FindResource("SecondaryBtn"),
                Padding = new Thickness(12, 4, 12, 4), MinWidth = 0
            };
            _ctrlC = new Button
            {
                Content = "Ctrl+C", Style = (Style)Application.Current.FindResource("DangerBtn"),
                Padding = new Thickness(12, 4, 12, 4), MinWidth = 0, Visibility = Visibility.Collapsed
            };
            _ctrlC.Click += (_, _) => interrupt();
            // The row starts hidden; ShowButtons reveals Run and Skip, and SetState reveals only
            // Ctrl+C while running.
            _buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
            _buttons.Children.Add(_run);
            _buttons.Children.Add(_skip);
            _buttons.Children.Add(_ctrlC);
            body.Children.Add(_buttons);
            _output = new Expander
            {
                Header = LocalizationService.T("Output"), Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0),
                Foreground = Res("Brush.TextMuted"), FontSize = 11
            };
            body.Children.Add(_output);
            _failureExplanation = new TextBlock
            {
                Foreground = Res("Brush.DangerTonalFg"), FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed
            };
            body.Children.Add(_failureExplanation);
            var findCauseBtn = new Button
            {
                Content = LocalizationService.T("Find cause of error"), Style = (Style)Application.Current.FindResource("SecondaryBtn"),
                Padding = new Thickness(9, 4, 9, 4), MinWidth = 0, Margin = new Thickness(0, 0, 5, 0)
            };
            var suggestBtn = new Button
            {
                Content = LocalizationService.T("Suggest next step"), Style = (Style)Application.Current.FindResource("SecondaryBtn"),
                Padding = new Thickness(9, 4, 9, 4), MinWidth = 0
            };
            // Find cause sends its prompt at once, while Suggest next step only fills the composer
            // for the user to edit and send.
            findCauseBtn.Click += (_, _) => _findCause(LocalizationService.T("Find the root cause of the last command failure using its command, exit code, and existing output. Explain the evidence briefly. You may run read-only diagnostic commands, but do not change anything."));
            suggestBtn.Click += (_, _) => _suggestPrompt(LocalizationService.T("Suggest the safest next step for the last failed command. Do not change anything until I approve it."));
            _failureActions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0), Visibility = Visibility.Collapsed };
            _failureActions.Children.Add(findCauseBtn);
            _failureActions.Children.Add(suggestBtn);
            body.Children.Add(_failureActions);
            Root = new Border
            {
                Background = Res("Brush.Surface"), BorderBrush = Res("Brush.Border"), BorderThickness = new Thickness(1),
                CornerRadius = ThemeResource.ControlRadius, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 4, 0, 4), Child = body
            };
        }

        /// <summary>
        /// Each call adds new click handlers to the shared Run and Skip buttons; choosing either
        /// hides them before the callback runs.
        /// </summary>
        public void ShowButtons(Action onRun, Action onSkip)
        {
            _buttons.Visibility = Visibility.Visible;
            _run.Visibility = _skip.Visibility = Visibility.Visible;
            _ctrlC.Visibility = Visibility.Collapsed;
            void HideChoice()
            {
                _run.Visibility = _skip.Visibility = Visibility.Collapsed;
                _buttons.Visibility = Visibility.Collapsed;
            }
            _run.Click += (_, _) => { HideChoice(); onRun(); };
            _skip.Click += (_, _) => { HideChoice(); onSkip(); };
        }

        public void SetState(string text, bool running)
        {
            _state.Text = text;
            // While running only Ctrl+C shows; otherwise the whole row is hidden, so approval
            // buttons disappear once the command starts or ends.
            _ctrlC.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            _buttons.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            _run.Visibility = _skip.Visibility = Visibility.Collapsed;
        }

        public void SetResult(CommandResult result)
        {
            var output = result.Output;
            if (!string.IsNullOrWhiteSpace(output))
            {
                // Output is shown unwrapped in monospace, capped at 220 dips with scrollbars in
                // both directions.
                _output.Content = new TextBox
                {
                    Style = (Style)Application.Current.FindResource("AiSelectableTextBox"),
                    Text = output, IsReadOnly = true, TextWrapping = TextWrapping.NoWrap, FontFamily = ThemeResource.MonoFont,
                    FontSize = 11, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0), Foreground = Res("Brush.TextPrimary")
                };
                _output.Visibility = Visibility.Visible;
            }
            // Idle and HandedOver never count as failures; Completed fails only with a known
            // nonzero exit code, so a null code is not a failure; every other outcome fails.
            var failed = result.Outcome is not (CommandOutcome.Idle or CommandOutcome.HandedOver)
                && (result.Outcome != CommandOutcome.Completed || result.ExitCode is { } code && code != 0);
            if (!failed) return;
            // Completed with 127 reads as not found, 126 as permission denied, 2 as bad usage;
            // other codes are quoted, with a dash when unknown.
            _failureExplanation.Text = result.Outcome switch
            {
                CommandOutcome.WaitingForInput => LocalizationService.T("The command is waiting for input in the terminal."),
                CommandOutcome.TimedOut => LocalizationService.T("The command exceeded the time limit and may still be running."),
                CommandOutcome.Disconnected => LocalizationService.T("The command stopped because the connection was lost."),
                _ when result.ExitCode == 127 => LocalizationService.T("The command or executable was not found."),
                _ when result.ExitCode == 126 => LocalizationService.T("The command exists, but permission to execute it was denied."),
                _ when result.ExitCode == 2 => LocalizationService.T("The command reported invalid arguments or usage."),
                _ => LocalizationService.T("The command failed with exit code {0}.", result.ExitCode?.ToString() ?? "—")
            };
            _failureExplanation.Visibility = Visibility.Visible;
            _failureActions.Visibility = Visibility.Visible;
        }

        public void SetChangeUpdate(AiChangeUpdate update, bool agentIdle)
        {
            // An update without a checkpoint keeps the one from an earlier update.
            if (update.Checkpoint != null) _checkpoint = update.Checkpoint;
            _checkpointStatus.Visibility = Visibility.Visible;
            _checkpointStatus.Text = update.Stage switch
            {
                AiChangeStage.Snapshotting => LocalizationService.T("Saving the original state…"),
                AiChangeStage.SnapshotFailed => LocalizationService.T("The original state could not be saved. The change was not executed."),
                AiChangeStage.SnapshotSaved => LocalizationService.T("Original state saved only for the declared files: {0}", update.Details),
                AiChangeStage.DiffReady => string.IsNullOrWhiteSpace(update.Details)
                    ? LocalizationService.T("No file changes detected.")
                    : LocalizationService.T("File changes detected. Review the diff below."),
                AiChangeStage.Verifying => LocalizationService.T("Verifying: {0}", update.Details),
                AiChangeStage.VerificationPassed => LocalizationService.T("Verification passed. Listed-file recovery remains available for this session; unrelated changes are not covered."),
                AiChangeStage.VerificationFailed => LocalizationService.T("Verification failed. Restore the previous configuration."),
                AiChangeStage.RollingBack => LocalizationService.T("Restoring the original state…"),
                AiChangeStage.RolledBack => LocalizationService.T("Original state restored and verified."),
                AiChangeStage.RollbackFailed => LocalizationService.T("Rollback or its verification failed. Check the terminal output."),
                _ => update.Details
            };
            // Snapshot, verification and rollback failures are shown in the danger colour.
            _checkpointStatus.Foreground = update.Stage is AiChangeStage.SnapshotFailed or AiChangeStage.VerificationFailed or AiChangeStage.RollbackFailed
                ? Res("Brush.DangerTonalFg")
                : Res("Brush.TextMuted");
            // The diff expander appears, expanded, only when DiffReady carries non-empty details.
            if (update.Stage == AiChangeStage.DiffReady && !string.IsNullOrWhiteSpace(update.Details))
            {
                var diff = SelectableText(update.Details, "Brush.TextPrimary");
                diff.FontFamily = ThemeResource.MonoFont;
                diff.TextWrapping = TextWrapping.NoWrap;
                diff.MaxHeight = 260;
                diff.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                diff.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                _diff.Content = diff;
                _diff.Visibility = Visibility.Visible;
                _diff.IsExpanded = true;
            }
            // The button is visible whenever the checkpoint allows rollback but enabled only while
            // the agent is idle.
            _rollback.Visibility = _checkpoint?.CanRollback == true ? Visibility.Visible : Visibility.Collapsed;
            _rollback.IsEnabled = agentIdle && _checkpoint?.CanRollback == true;
        }

        public void RefreshRollbackAvailability()
        {
            // Called from EndTurn; with the agent idle, the button is enabled whenever the
            // checkpoint allows rollback.
            _rollback.Visibility = _checkpoint?.CanRollback == true ? Visibility.Visible : Visibility.Collapsed;
            _rollback.IsEnabled = _checkpoint?.CanRollback == true;
        }
    }
}
