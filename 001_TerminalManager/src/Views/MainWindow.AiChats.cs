/*
 * Manages per-tab AI chat sessions for both SSH (AiAgent) and remote-desktop (RdpAiAgent)
 * connections in the main window. Each tab's ConnectionTabState holds its chat collection, the
 * active chat id and the live agent. Every chat operation (switch, new, rename, archive, restore,
 * delete) follows the same order: export the running agent's transcript into its chat, change the
 * collection, persist it through AiChatStore, then dispose the agent and build a fresh one bound
 * to the now-active chat. Chat collections are keyed by an account key derived from a hashed
 * identity, and older keys are migrated on load.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.AI;
using TerminalManager.Controls;
using TerminalManager.Services;
using TerminalManager.Services.Ai;
using TerminalManager.Models;
using TerminalManager.ViewModels;
using TerminalManager.Localization;

namespace TerminalManager.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns without work if an agent already exists, the tab has no AI panel, or the RDP session
    /// does not support AI control. Otherwise it builds an agent for the active chat and wires the
    /// panel's key, chat, storage and pin callbacks back into this class.
    /// </summary>
    private void EnsureRdpAiAgent(ConnectionTabState state)
    {
        if (state.RdpAiAgent != null || state.AiPanel == null || state.RdpSession is not IAiRemoteDesktopSession session)
            return;
        int userId = AuthService.CurrentUser?.Id ?? 0;
        // StartAiClient yields null when no client could be started, which leaves the tab without
        // an agent.
        if (StartAiClient(state, userId) is not { } started) return;
        var (selected, client, provider) = started;
        var connection = state.Client;
        var settings = SettingsService.Load();
        var aiChat = ActiveAiChat(state, settings);
        var context = new AgentContext(connection.Host, connection.Port, connection.Username, connection.Name,
            connection.Notes, connection.Tags, settings.LanguageCode, false);
        var panel = state.AiPanel;
        var agent = new RdpAiAgent(client, session, context,
            action => panel.AskApprovalAsync(action),
            settings.AiStoreOpenAiResponses,
            provider,
            () => panel.RdpScreenshotConsent);
        agent.ActionFinished += (action, ok) =>
            AppLog.Write("ai-rdp", $"{AuthService.CurrentUser?.Username} @ {connection.Host}: {action.Kind} success={ok}: {action.Summary}");
        var keys = _vm.Db.GetAiKeys(userId);
        panel.AttachRdp(agent, keys, selected.Id, keyId => SwitchRdpAiKey(state, keyId),
            state.AiChats.Chats, aiChat.Id, id => SwitchRdpAiChat(state, id),
            () => NewRdpAiChat(state), name => RenameRdpAiChat(state, name),
            () => ArchiveRdpAiChat(state), () => RestoreRdpAiChat(state), () => DeleteRdpAiChat(state),
            provider == "openai", settings.AiStoreOpenAiResponses, enabled => SetRdpProviderChatStorage(state, enabled),
            settings.AiPinnedConnectionUids.Contains(AiPanelConnectionKey(connection)),
            pinned => SetAiPanelPinned(state, pinned), () => ResetAiPanelWidth(state));
        // An existing transcript is fed to the agent and redrawn in the panel, so a rebuilt agent
        // continues the stored conversation.
        if (aiChat.Entries.Count > 0)
        {
            agent.SeedHistory(aiChat.Entries);
            panel.RenderTranscript(aiChat.Entries);
        }
        // Saving after every finished turn keeps the stored chat in step with the agent without an
        // explicit save elsewhere.
        agent.TurnFinished += () => SaveCurrentRdpAiChat(state);
        state.RdpAiAgent = agent;
    }

    /// <summary>
    /// Copies the live agent's transcript into the active chat and writes the whole collection. It
    /// does nothing when there is no collection, no agent, no active id, or the id matches no chat.
    /// </summary>
    private static void SaveCurrentRdpAiChat(ConnectionTabState state)
    {
        if (state.AiChats == null || state.RdpAiAgent == null || string.IsNullOrEmpty(state.AiChatId)) return;
        var chat = state.AiChats.Chats.FirstOrDefault(c => c.Id == state.AiChatId);
        if (chat == null) return;
        AiChatStore.Update(chat, state.RdpAiAgent.ExportTranscript());
        state.AiChats.ActiveChatId = state.AiChatId;
        AiChatStore.SaveCollection(state.AiChatAccountKey, state.AiChatConnectionUid, state.AiChats);
    }

    /// <summary>
    /// The save runs before Dispose because the transcript is read from the live agent. The field
    /// is cleared before EnsureRdpAiAgent because that method returns early while an agent is still
    /// set.
    /// </summary>
    private void RebuildRdpAiAgent(ConnectionTabState state, bool save = true)
    {
        if (save) SaveCurrentRdpAiChat(state);
        state.RdpAiAgent?.Dispose();
        state.RdpAiAgent = null;
        state.AiPanel?.ResetForNewAgent(true);
        EnsureRdpAiAgent(state);
    }

    private void SwitchRdpAiKey(ConnectionTabState state, int id)
    {
        try
        {
            // A failure here or during the rebuild is shown to the user in a dialog instead of
            // propagating into the panel callback.
            _vm.Db.SetActiveAiKey(AuthService.CurrentUser?.Id ?? 0, id);
            RebuildRdpAiAgent(state);
        }
        catch (Exception ex)
        {
            AppDialog.Show(ex.Message, LocalizationService.T("AI assistant"));
        }
    }

    private void SwitchRdpAiChat(ConnectionTabState state, string id)
    {
        // Switching is refused while a turn is running and is a no-op for the already-active chat.
        if (state.AiChats == null || (state.RdpAiAgent?.IsBusy ?? false) || state.AiChatId == id) return;
        SaveCurrentRdpAiChat(state);
        state.AiChatId = state.AiChats.ActiveChatId = id;
        SaveRdpAiCollection(state);
        // save is false because the old chat was already saved; with save true,
        // SaveCurrentRdpAiChat would find the new AiChatId and the old agent, and write the old
        // transcript into the new chat.
        RebuildRdpAiAgent(state, save: false);
    }

    private void NewRdpAiChat(ConnectionTabState state)
    {
        if (state.AiChats == null || (state.RdpAiAgent?.IsBusy ?? false)) return;
        SaveCurrentRdpAiChat(state);
        var chat = AiChatStore.NewChat();
        state.AiChats.Chats.Add(chat);
        state.AiChatId = state.AiChats.ActiveChatId = chat.Id;
        SaveRdpAiCollection(state);
        RebuildRdpAiAgent(state, save: false);
    }

    /// <summary>
    /// No explicit collection save is needed here, because the rebuild with its default save writes
    /// the renamed chat and the collection.
    /// </summary>
    private void RenameRdpAiChat(ConnectionTabState state, string name)
    {
        var chat = state.AiChats?.Chats.FirstOrDefault(c => c.Id == state.AiChatId);
        if (chat == null || (state.RdpAiAgent?.IsBusy ?? false)) return;
        AiChatStore.Rename(chat, name);
        RebuildRdpAiAgent(state);
    }

    private void ArchiveRdpAiChat(ConnectionTabState state)
    {
        var chat = state.AiChats?.Chats.FirstOrDefault(c => c.Id == state.AiChatId);
        if (chat == null || (state.RdpAiAgent?.IsBusy ?? false)) return;
        SaveCurrentRdpAiChat(state);
        chat.IsArchived = true;
        // The replacement is the first other unarchived chat in list order; if none exists, a new
        // empty chat is created and added, so the tab always has an active chat.
        var replacement = state.AiChats!.Chats.FirstOrDefault(c => !c.IsArchived && c.Id != chat.Id);
        if (replacement == null) replacement = AiChatStore.NewChat();
        if (!state.AiChats.Chats.Contains(replacement)) state.AiChats.Chats.Add(replacement);
        state.AiChatId = state.AiChats.ActiveChatId = replacement.Id;
        SaveRdpAiCollection(state);
        RebuildRdpAiAgent(state, save: false);
    }

    private void RestoreRdpAiChat(ConnectionTabState state)
    {
        var chat = state.AiChats?.Chats.FirstOrDefault(c => c.Id == state.AiChatId);
        // Unlike archive, restore does not check IsBusy. Setting UpdatedUtc marks the chat as just
        // changed.
        if (chat == null) return;
        chat.IsArchived = false;
        chat.UpdatedUtc = DateTime.UtcNow;
        SaveRdpAiCollection(state);
        RebuildRdpAiAgent(state);
    }

    private void DeleteRdpAiChat(ConnectionTabState state)
    {
        var chats = state.AiChats;
        var chat = chats?.Chats.FirstOrDefault(c => c.Id == state.AiChatId);
        if (chats == null || chat == null || (state.RdpAiAgent?.IsBusy ?? false)) return;
        // Deletion requires a Yes answer in a warning dialog; any other answer leaves the chat
        // untouched.
        if (AppDialog.Show(LocalizationService.T("Delete chat \"{0}\" permanently?", chat.DisplayTitle),
            LocalizationService.T("Confirm"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        AiChatStore.DeleteChat(chats, chat);
        // After deletion the first remaining unarchived chat becomes active, or a new chat is
        // created and added when none is left.
        var replacement = chats.Chats.FirstOrDefault(c => !c.IsArchived) ?? AiChatStore.NewChat();
        if (!chats.Chats.Contains(replacement)) chats.Chats.Add(replacement);
        state.AiChatId = chats.ActiveChatId = replacement.Id;
        SaveRdpAiCollection(state);
        RebuildRdpAiAgent(state, save: false);
    }

    private static void SaveRdpAiCollection(ConnectionTabState state)
    {
        if (state.AiChats != null)
            AiChatStore.SaveCollection(state.AiChatAccountKey, state.AiChatConnectionUid, state.AiChats);
    }

    private void SetRdpProviderChatStorage(ConnectionTabState state, bool enabled)
    {
        StoreProviderChatStorage(state, enabled);
    }

    private static string AiChatAccountKey(AppSettings s)
    {
        return AiChatAccountKeyFor(AiChatAccountIdentity.Current(s));
    }

    /// <summary>
    /// Hashes the identity with SHA-256 and hex-encodes it, then prefixes the current user id, or
    /// "anon" without a user. For user id 7 this gives "7:db:" followed by 64 uppercase hex
    /// characters.
    /// </summary>
    private static string AiChatAccountKeyFor(string identity)
    {
        var url = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
        return (AuthService.CurrentUser?.Id.ToString() ?? "anon") + ":db:" + url;
    }

    /// <summary>
    /// Tries sources in a fixed order and stops at the first with chats: the current store, the
    /// legacy store under the current key, in PostgreSQL mode the older PostgreSQL identity key,
    /// then the user-and-DatabasePath key. A hit from a legacy or older key is saved under the
    /// current key, so later loads find it directly.
    /// </summary>
    private static AiChatCollection LoadAiChatsWithLegacyMigration(AppSettings settings, string accountKey, string connectionUid)
    {
        var collection = AiChatStore.LoadCollection(accountKey, connectionUid);
        // A collection that holds only deleted chats still counts as existing, so migration is not
        // repeated for it.
        if (collection.Chats.Count > 0 || collection.DeletedChats.Count > 0) return collection;
        collection = AiChatStore.LoadLegacyCollection(accountKey, connectionUid);
        if (collection.Chats.Count > 0)
        {
            AiChatStore.SaveCollection(accountKey, connectionUid, collection);
            return collection;
        }
        if (settings.IsPostgreSqlMode)
        {
            var legacyAccountKey = AiChatAccountKeyFor(AiChatAccountIdentity.LegacyPostgres(settings));
            // The lookup is skipped when the older identity hashes to the same key, since that key
            // was already checked above.
            if (legacyAccountKey != accountKey)
            {
                collection = AiChatStore.LoadCollection(legacyAccountKey, connectionUid);
                if (collection.Chats.Count == 0 && collection.DeletedChats.Count == 0)
                    collection = AiChatStore.LoadLegacyCollection(legacyAccountKey, connectionUid);
                if (collection.Chats.Count > 0)
                {
                    AiChatStore.SaveCollection(accountKey, connectionUid, collection);
                    return collection;
                }
            }
        }
        // Migration from the earlier account identity (user id + "@" + DatabasePath).
        collection = AiChatStore.LoadLegacyCollection((AuthService.CurrentUser?.Id.ToString() ?? "anon")
            + "@" + settings.DatabasePath, connectionUid);
        if (collection.Chats.Count > 0)
            AiChatStore.SaveCollection(accountKey, connectionUid, collection);
        return collection;
    }

    /// <summary>
    /// SSH counterpart of SaveCurrentRdpAiChat, with the same preconditions, reading from AiAgent.
    /// </summary>
    private static void SaveCurrentAiChat(ConnectionTabState state)
    {
        if (state.AiChats == null || state.AiAgent == null || string.IsNullOrEmpty(state.AiChatId)) return;
        var chat = state.AiChats.Chats.FirstOrDefault(c => c.Id == state.AiChatId);
        if (chat == null) return;
        AiChatStore.Update(chat, state.AiAgent.ExportTranscript());
        state.AiChats.ActiveChatId = state.AiChatId;
        AiChatStore.SaveCollection(state.AiChatAccountKey, state.AiChatConnectionUid, state.AiChats);
    }

    /// <summary>
    /// Because this is async void, callers go on before the old agent is fully disposed.
    /// EnsureAiAgent runs only after DisposeAiAgentAsync has completed or handed off to its
    /// background path.
    /// </summary>
    private async void RebuildAiAgent(ConnectionTabState state, bool saveCurrent = true)
    {
        if (saveCurrent) SaveCurrentAiChat(state);
        await DisposeAiAgentAsync(state);
        state.AiPanel?.ResetForNewAgent(true);
        EnsureAiAgent(state);
    }

    private static async Task DisposeAiAgentAsync(ConnectionTabState state)
    {
        var agent = state.AiAgent;
        // The field is cleared before any await, so code running meanwhile sees the tab as having
        // no agent.
        state.AiAgent = null;
        if (agent == null)
        {
            return;
        }

        state.AiPanel?.CancelCurrentTurn();
        // Cleanup gets five seconds. On timeout it is retried without a deadline on a background
        // task, which disposes the agent afterwards. On any other failure the agent is disposed at
        // once.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            await agent.CleanupBeforeDisposeAsync(timeout.Token);
            agent.Dispose();
        }
        catch (OperationCanceledException)
        {
            _ = Task.Run(async () =>
            {
                try { await agent.CleanupBeforeDisposeAsync(CancellationToken.None); }
                catch { /* cleanup failures are non-fatal during teardown */ }
                agent.Dispose();
            });
        }
        catch
        {
            agent.Dispose();
        }
    }

    private static async Task DisposeRdpAiAgentAsync(ConnectionTabState state)
    {
        var agent = state.RdpAiAgent;
        state.RdpAiAgent = null;
        if (agent == null) return;
        state.AiPanel?.CancelCurrentTurn();
        // Polls up to 200 times at 25 ms, about five seconds, waiting for the cancelled turn to
        // end.
        for (int i = 0; i < 200 && agent.IsBusy; i++)
            await Task.Delay(25);
        if (!agent.IsBusy)
        {
            agent.Dispose();
            return;
        }
        // After the wait, a background task keeps polling. It then disposes on the UI dispatcher
        // when one is available, or directly once shutdown has begun or no dispatcher exists.
        var dispatcher = Application.Current?.Dispatcher;
        _ = Task.Run(async () =>
        {
            while (agent.IsBusy) await Task.Delay(25);
            if (dispatcher == null || dispatcher.HasShutdownStarted) agent.Dispose();
            else await dispatcher.InvokeAsync(agent.Dispose);
        });
    }

    private void RebuildAllIdleAiAgents()
    {
        // A copy of the tab list is iterated, so changes to _tabs during a rebuild do not disturb
        // the loop.
        foreach (var tab in _tabs.ToArray())
        {
            var sshAgent = tab.AiAgent;
            if (sshAgent != null)
            {
                if (!sshAgent.IsBusy)
                    RebuildAiAgent(tab);
                else if (!tab.AiRebuildPending)
                {
                    tab.AiRebuildPending = true;
                    Action? finished = null;
                    // The handler removes itself, clears the flag on the dispatcher thread, and
                    // rebuilds only if the tab still holds the same agent. That skips tabs whose
                    // agent was already replaced.
                    finished = () => Dispatcher.InvokeAsync(() =>
                    {
                        sshAgent.TurnFinished -= finished!;
                        tab.AiRebuildPending = false;
                        if (ReferenceEquals(tab.AiAgent, sshAgent)) RebuildAiAgent(tab);
                    });
                    sshAgent.TurnFinished += finished;
                }
            }

            var rdpAgent = tab.RdpAiAgent;
            if (rdpAgent != null)
            {
                // The RDP agent follows the same deferral as the SSH agent, using its own pending
                // flag.
                if (!rdpAgent.IsBusy) RebuildRdpAiAgent(tab);
                else if (!tab.RdpAiRebuildPending)
                {
                    tab.RdpAiRebuildPending = true;
                    Action? finished = null;
                    finished = () => Dispatcher.InvokeAsync(() =>
                    {
                        rdpAgent.TurnFinished -= finished!;
                        tab.RdpAiRebuildPending = false;
                        if (ReferenceEquals(tab.RdpAiAgent, rdpAgent)) RebuildRdpAiAgent(tab);
                    });
                    rdpAgent.TurnFinished += finished;
                }
            }
        }
    }

    private void SwitchAiChat(ConnectionTabState state, string chatId)
    {
        if (state.AiChats == null || state.AiChatId == chatId || (state.AiAgent?.IsBusy ?? false)) return;
        SaveCurrentAiChat(state);
        // The current chat is saved before the target is checked. An unknown id therefore only
        // saves and returns, and the active chat stays the same.
        if (!state.AiChats.Chats.Any(c => c.Id == chatId)) return;
        state.AiChatId = state.AiChats.ActiveChatId = chatId;
        AiChatStore.SaveCollection(state.AiChatAccountKey, state.AiChatConnectionUid, state.AiChats);
        RebuildAiAgent(state, saveCurrent: false);
    }

    private void NewAiChat(ConnectionTabState state)
    {
        if (state.AiChats == null || (state.AiAgent?.IsBusy ?? false)) return;
        SaveCurrentAiChat(state);
        var chat = AiChatStore.NewChat();
        state.AiChats.Chats.Add(chat);
        state.AiChatId = state.AiChats.ActiveChatId = chat.Id;
        AiChatStore.SaveCollection(state.AiChatAccountKey, state.AiChatConnectionUid, state.AiChats);
        RebuildAiAgent(state, saveCurrent: false);
    }

    private void RenameAiChat(ConnectionTabState state, string name)
    {
        if (state.AiChats == null || (state.AiAgent?.IsBusy ?? false)) return;
        var chat = state.AiChats.Chats.FirstOrDefault(c => c.Id == state.AiChatId);
        if (chat == null) return;
        // The collection is saved here, and the rebuild then saves the current transcript again
        // through its default saveCurrent.
        AiChatStore.Rename(chat, name);
        AiChatStore.SaveCollection(state.AiChatAccountKey, state.AiChatConnectionUid, state.AiChats);
        RebuildAiAgent(state);
    }

    private void ArchiveAiChat(ConnectionTabState state)
    {
        if (state.AiChats == null || (state.AiAgent?.IsBusy ?? false)) return;
        SaveCurrentAiChat(state);
        var chat = state.AiChats.Chats.FirstOrDefault(c => c.Id == state.AiChatId);
        if (chat == null) return;
        chat.IsArchived = true;
        // Unlike the RDP version, the replacement is the most recently updated other unarchived
        // chat.
        var replacement = state.AiChats.Chats
            .Where(c => !c.IsArchived && c.Id != chat.Id)
            .OrderByDescending(c => c.UpdatedUtc)
            .FirstOrDefault();
        if (replacement == null)
        {
            replacement = AiChatStore.NewChat();
            state.AiChats.Chats.Add(replacement);
        }
        state.AiChatId = state.AiChats.ActiveChatId = replacement.Id;
        AiChatStore.SaveCollection(state.AiChatAccountKey, state.AiChatConnectionUid, state.AiChats);
        RebuildAiAgent(state, saveCurrent: false);
    }

    private void RestoreAiChat(ConnectionTabState state)
    {
        if (state.AiChats == null || (state.AiAgent?.IsBusy ?? false)) return;
        var chat = state.AiChats.Chats.FirstOrDefault(c => c.Id == state.AiChatId);
        if (chat == null) return;
        chat.IsArchived = false;
        // Bumping UpdatedUtc ranks the restored chat first when ArchiveAiChat later picks a
        // replacement.
        chat.UpdatedUtc = DateTime.UtcNow;
        AiChatStore.SaveCollection(state.AiChatAccountKey, state.AiChatConnectionUid, state.AiChats);
        RebuildAiAgent(state);
    }
}
