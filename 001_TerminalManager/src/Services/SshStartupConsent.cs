using System.Linq;

namespace TerminalManager.Services;

/// <summary>One startup command that awaits its operator's saying-so: the text they will see and act on, its <see cref="SshStartupCommand.Hash"/> — its
/// whole question-and-answer identity — and the saved connections sharing that value, for the answer to reach all of them.</summary>
public sealed record StartupCommandQuestion(string Command, string Hash, IReadOnlyList<int> ConnectionIds);

/// <summary>
/// The ask-before-first-use gate for an SSH connection's startup command: which command, if any, should the operator be asked about before the next
/// connect, how the existing acknowledgments for it read, and the group-level pass over the saved connections — the decisions, not the dialog.
/// </summary>
public static class SshStartupConsent
{
    /// <summary>
    /// The command a login that honors the stored value should be asked about first, or <c>null</c> when asking is not the gate's business — nothing storable to type, the tunnel,
    /// or the host key pinning its answer.
    /// </summary>
    public static string? Question(string? stored, bool tmux, string? pinnedHash)
    {
        // A tmux connection is never asked about, whatever is stored.
        var command = tmux ? null : SshStartupCommand.Clean(stored);
        // An acknowledged command has a pin equal to its hash, so it drops out; any change to the
        // cleaned text changes the hash and brings the question back.
        return command is null || IsPinned(command, pinnedHash) ? null : command;
    }

    /// <summary>
    /// The command to hand the login: a refused stored value as it stands, for display; the stored value when its command is the one the pin names and <paramref name="skip"/>
    /// is not set; otherwise <c>null</c>.
    /// </summary>
    public static string? ForLogin(string? stored, string? pinnedHash, bool skip)
    {
        var command = SshStartupCommand.Clean(stored);
        // A refused value is passed through unchanged so the login can show the operator exactly
        // what was stored; it is never typed, since LineToType cleans it again.
        if (command is null) return SshStartupCommand.IsRefused(stored) ? stored : null;
        // Only a pinned command reaches the login as typeable; an unpinned one returns null here
        // and has to go through Question first.
        return skip || !IsPinned(command, pinnedHash) ? null : stored;
    }

    /// <summary>
    /// The hash to record for "always" — always the hash of <i>this</i> stored value's command, or <c>null</c> when there is no command to acknowledge.
    /// </summary>
    public static string? PinFor(string? stored)
    {
        var command = SshStartupCommand.Clean(stored);
        return command is null ? null : SshStartupCommand.Hash(command);
    }

    /// <summary>
    /// The answer's hash, recorded only when it still names the stored command — else <c>null</c> and the next connect asks about what's stored.
    /// </summary>
    public static string? PinForAnswer(string? stored, string? askedHash)
    {
        ArgumentNullException.ThrowIfNull(askedHash);
        // If the stored value changed while the operator was answering, the hash they approved no
        // longer matches and nothing is recorded, so the new value is asked about next time.
        return string.Equals(PinFor(stored), askedHash, StringComparison.Ordinal) ? askedHash : null;
    }

    /// <summary>
    /// What committing the editor's text yields. When the text is still what was loaded, the stored value is taken as-is, whatever it is (control
    /// characters, padding): committing a connection without touching this field keeps its stored value. Otherwise the text's cleaned command, and <c>false</c> when the text
    /// is a refused command.
    /// </summary>
    public static bool EditorValue(string text, string? loaded, out string? value)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A null loaded value compares as an empty editor, so opening and committing an empty
        // field keeps null rather than turning it into an empty string.
        if (string.Equals(text, loaded ?? "", StringComparison.Ordinal))
        {
            value = loaded;
            return true;
        }
        value = SshStartupCommand.Clean(text);
        // Blank text yields a null value and true, which clears the command; only non-blank
        // refused text returns false.
        return value is not null || !SshStartupCommand.IsRefused(text);
    }

    /// <summary>
    /// Whether what Save is about to write may stand saved, and under which hash. An edit takes the hash of the saved command; when the text was left as
    /// it was loaded (<paramref name="edited"/> false), <paramref name="carriedPin"/> is kept only if it still names the saved command. Returns <c>false</c> when the text was
    /// not edited and no pin stands.
    /// </summary>
    public static bool PinOnSave(string savedCommand, bool edited, string? carriedPin, out string? pin)
    {
        // An unedited save keeps the carried pin only if it still hashes to the saved command;
        // with no carried pin, pin stays null and the save is declined.
        pin = edited ? PinFor(savedCommand) : carriedPin is null ? null : PinForAnswer(savedCommand, carriedPin);
        return edited || pin is not null;
    }

    /// <summary>
    /// The commands among the saved connections the operator should be asked about, with <see cref="Question"/> as the test: grouped by the command's
    /// hash in the order first seen, each with the ids of the connections sharing it.
    /// </summary>
    public static IReadOnlyList<StartupCommandQuestion> Questions(
        IEnumerable<(int Id, string? StartupCommand, bool Tmux, string? PinnedHash)> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var order = new List<string>();
        var byHash = new Dictionary<string, (string Command, List<int> Ids)>(StringComparer.Ordinal);
        foreach (var (id, startupCommand, tmux, pinnedHash) in rows)
        {
            // Question applies the same tmux, clean and pin tests as a single connect, so the list
            // holds exactly what the next connects would ask about.
            if (Question(startupCommand, tmux, pinnedHash) is not { } command) continue;
            string hash = SshStartupCommand.Hash(command);
            // The first row carrying a hash fixes the command text and the position of that
            // question; later rows with the same hash only add their ids.
            if (!byHash.TryGetValue(hash, out var entry)) { entry = (command, []); byHash[hash] = entry; order.Add(hash); }
            if (!entry.Ids.Contains(id)) entry.Ids.Add(id); // each id is listed once
        }
        // The lists inside the result are the same ones filled above, returned without copying.
        return order.Select(h => new StartupCommandQuestion(byHash[h].Command, h, byHash[h].Ids)).ToList();
    }

    private static bool IsPinned(string command, string? pinnedHash)
        => pinnedHash is not null && string.Equals(SshStartupCommand.Hash(command), pinnedHash, StringComparison.Ordinal);
}
