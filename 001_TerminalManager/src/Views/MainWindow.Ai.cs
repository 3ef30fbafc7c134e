using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using Microsoft.Extensions.AI;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.Ai;

namespace TerminalManager.Views;

public partial class MainWindow
{
    /// <summary>
    /// Builds the terminal assistant of an SSH or WinRM tab on the active AI key: the agent, the
    /// runner over the tab's shell, the panel's cards and chats. Repeated calls are harmless.
    /// </summary>
    private void EnsureAiAgent(ConnectionTabState state)
    {
        if (state.AiAgent != null || state.AiPanel == null || state.AiTerminal is not { } terminal)
            return;
        int userId = AuthService.CurrentUser?.Id ?? 0;
        if (StartAiClient(state, userId) is not { } started) return;
        var (selected, client, provider) = started;
        var settings = SettingsService.Load();
        var connection = state.Client;
        var aiChat = ActiveAiChat(state, settings);
        bool powerShell = string.Equals(connection.Type, "winrm", StringComparison.OrdinalIgnoreCase);
        var context = new AgentContext(connection.Host, connection.Port, connection.Username, connection.Name,
            connection.Notes, connection.Tags, settings.LanguageCode, powerShell);
        var panel = state.AiPanel;
        var runner = new TerminalCommandRunner(terminal);
        // With the assistant's shell integration off it never reads the terminal's buffer.
        var screen = settings.AiShellIntegrationEnabled ? state.Terminal : null;
        var agent = new AiTerminalAgent(client, runner, context,
            proposal => panel.AskApprovalAsync(proposal),
            settings.AiAutoRunReadOnly,
            settings.AiStoreOpenAiResponses,
            provider,
            screen == null ? null : () => Dispatcher.InvokeAsync<Task<string>>(screen.ReadScreenAsync).Task.Unwrap());
        agent.CommandFinished += (proposal, result) =>
            AppLog.Write("ai", $"{AuthService.CurrentUser?.Username} @ {connection.Host}: {result.Outcome} {result.ExitCode}: {AiSecretRedactor.Redact(proposal.Command).Text}");
        var keys = _vm.Db.GetAiKeys(userId);
        panel.Attach(agent, runner, keys, selected.Id, keyId => SwitchAiKey(state, keyId), settings.AiAutoRunReadOnly,
            state.AiChats.Chats, aiChat.Id, id => SwitchAiChat(state, id),
            () => NewAiChat(state), name => RenameAiChat(state, name),
            () => ArchiveAiChat(state), () => RestoreAiChat(state), () => DeleteAiChat(state),
            provider == "openai", settings.AiStoreOpenAiResponses, enabled => SetProviderChatStorage(state, enabled),
            settings.AiPinnedConnectionUids.Contains(AiPanelConnectionKey(connection)),
            pinned => SetAiPanelPinned(state, pinned), () => ResetAiPanelWidth(state));
        if (aiChat.Entries.Count > 0)
        {
            agent.SeedHistory(aiChat.Entries);
            panel.RenderTranscript(aiChat.Entries);
        }
        // Saving is hooked only after seeding, so restoring history does not write the chat back.
        agent.TurnFinished += () => Dispatcher.InvokeAsync(() => SaveCurrentAiChat(state));
        state.AiAgent = agent;
    }

    /// <summary>
    /// The chat client on the active AI key, for the terminal and the RDP assistant alike. Null
    /// when there is no key, its secret stays locked, the user declines its destination, or the
    /// provider can't be set up (said to the user).
    /// </summary>
    private (AiKey Key, IChatClient Client, string Provider)? StartAiClient(ConnectionTabState state, int userId)
    {
        var selected = _vm.Db.GetActiveAiKey(userId);
        if (selected == null)
            return null;
        if (selected.KeyUnavailable)
        {
            // A locked vault may hide the key; after an unlock prompt the active key is read
            // again, and the method gives up if it is still missing.
            EnsureVaultUnlockedInteractive(state);
            selected = _vm.Db.GetActiveAiKey(userId);
            if (selected == null || selected.KeyUnavailable) return null;
        }
        // The user may pick another key here or cancel, and cancelling leaves the tab without an
        // agent.
        selected = ConfirmAiKeyDestination(userId, selected);
        if (selected == null) return null;
        var provider = AiProviders.Normalize(selected.Provider);
        var model = string.IsNullOrWhiteSpace(selected.Model) ? AiProviders.DefaultModel(provider) : selected.Model;
        try
        {
            return (selected, AiProviders.Create(provider, selected.Key ?? "", model, selected.BaseUrl, SettingsService.Load().AiDeepSeekReasoningEffort, $"user-{userId}"), provider);
        }
        catch (Exception ex)
        {
            AppDialog.Show(LocalizationService.T("The AI assistant could not start:\n{0}", ex.Message),
                LocalizationService.T("AI assistant"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
    }

    /// <summary>The tab's active chat; the tab's chats are loaded at its first agent, and one is made when there is none.</summary>
    private static AiSavedChat ActiveAiChat(ConnectionTabState state, AppSettings settings)
    {
        state.AiChatAccountKey = AiChatAccountKey(settings);
        state.AiChatConnectionUid = state.Client.Uid ?? "";
        // Chats are loaded once per tab and then reused across rebuilds, so switching keys keeps
        // the in-memory list.
        state.AiChats ??= LoadAiChatsWithLegacyMigration(settings, state.AiChatAccountKey, state.AiChatConnectionUid);
        if (state.AiChats.Chats.Count == 0)
        {
            var created = AiChatStore.NewChat();
            state.AiChats.Chats.Add(created);
            state.AiChats.ActiveChatId = created.Id;
        }
        // A stale chat id falls back to the first chat, and both ids are then made to agree.
        state.AiChatId ??= state.AiChats.ActiveChatId ?? state.AiChats.Chats[0].Id;
        var aiChat = state.AiChats.Chats.FirstOrDefault(c => c.Id == state.AiChatId) ?? state.AiChats.Chats[0];
        state.AiChatId = state.AiChats.ActiveChatId = aiChat.Id;
        return aiChat;
    }

    /// <summary>
    /// Opening the assistant needs an AI key. Without one the button goes back off and the user
    /// is offered the AI page of the settings.
    /// </summary>
    private bool EnsureAiKeyConfigured(ToggleButton aiButton)
    {
        int userId = AuthService.CurrentUser?.Id ?? 0;
        if (_vm.Db.GetAiKeys(userId).Count > 0) return true;
        aiButton.IsChecked = false;
        if (AppDialog.Show(LocalizationService.T("No AI key is set up yet. Add one in the settings now?"),
                LocalizationService.T("AI assistant"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            OpenSettings(ai: true);
        return false;
    }

    /// <summary>
    /// A key whose destination this computer has not confirmed is sent there only after the user
    /// agrees; the confirmed key is read again with its secret. Null when the user declines.
    /// </summary>
    private AiKey? ConfirmAiKeyDestination(int userId, AiKey key)
    {
        if (!key.DestinationUnconfirmed) return key;
        var destination = AiKeyDestinations.Describe(key.Provider, key.BaseUrl);
        var question = key.DestinationPrevious == null
            ? LocalizationService.T("The AI key \"{0}\" will send your API key to {1}, which has not been confirmed on this computer. Send the key there?",
                key.DisplayLabel, destination)
            : LocalizationService.T("The AI key \"{0}\" now sends your API key to {1}. It was last confirmed for {2}. Send the key to the new destination?",
                key.DisplayLabel, destination, key.DestinationPrevious);
        if (AppDialog.Show(question, LocalizationService.T("AI assistant"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return null;
        _vm.Db.ConfirmAiKeyDestination(key);
        var confirmed = _vm.Db.GetAiKeys(userId).FirstOrDefault(k => k.Id == key.Id);
        return confirmed is { DestinationUnconfirmed: false, KeyUnavailable: false } ? confirmed : null;
    }

    /// <summary>
    /// Types the shell integration into a bash SSH session: OSC 7 for the directory (bit 1) and,
    /// when the setting allows, the completion marks the assistant reads exit codes from (bit 2).
    /// Only what was not typed before is added; the line carries everything on so far.
    /// </summary>
    private void EnsureShellIntegration(ConnectionTabState state, bool cwdFollow, bool commandMarks)
    {
        if (state.SshSession is not { } ssh || state.Tap is not { } tap || !ssh.IsConnected) return;
        if (!SettingsService.Load().AiShellIntegrationEnabled) commandMarks = false;
        int previous = state.ShellIntegrationSent;
        int mask = previous | (cwdFollow ? 1 : 0) | (commandMarks ? 2 : 0);
        if (mask == previous) return;
        state.ShellIntegrationSent = mask;
        var line = ShellIntegration.BuildInjection((mask & 1) != 0, (mask & 2) != 0, tap.CompletionNonce);
        _ = TypeShellIntegrationAsync(state, ssh, mask, previous, line);
    }
}
