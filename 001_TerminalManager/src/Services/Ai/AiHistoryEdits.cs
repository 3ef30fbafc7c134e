namespace TerminalManager.Services.Ai;

/// <summary>
/// Rules for changing a conversation already recorded at a known position.
/// </summary>
internal static class AiHistoryEdits
{
    /// <summary>
    /// Only this provider's name, trimmed and in any letter case, reports that reasoning is bound
    /// to the conversation; null and every other name give false.
    /// </summary>
    public static bool BindsReasoningToConversation(string provider)
        => string.Equals(provider?.Trim(), "anthropic", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An edit after reasoning makes the old proof of provenance stale.
    /// </summary>
    public static int DropReasoningAfter(IList<Microsoft.Extensions.AI.ChatMessage> history, int editedIndex)
    {
        var dropped = 0;
        // Walks from the end so that removing a message never shifts one still to be visited. The
        // edited message and everything before it are left alone, and a negative index covers the
        // whole history.
        for (var m = history.Count - 1; m > editedIndex && m >= 0; m--)
        {
            var contents = history[m].Contents;
            var before = contents.Count;
            for (var i = contents.Count - 1; i >= 0; i--)
            {
                if (contents[i] is Microsoft.Extensions.AI.TextReasoningContent)
                    contents.RemoveAt(i);
            }
            dropped += before - contents.Count;
            // A message is removed only when it held content and all of it was reasoning. A
            // message that was already empty stays.
            if (before > 0 && contents.Count == 0)
                history.RemoveAt(m);
        }
        return dropped;
    }
}
