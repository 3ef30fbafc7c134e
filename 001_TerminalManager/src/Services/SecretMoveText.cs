using System.Collections.Generic;
using TerminalManager.Localization;
using static TerminalManager.Localization.LocalizationService;

namespace TerminalManager.Services;

/// <summary>
/// Text of the outcome note that answers for the passwords moved under the
/// master password: what moved, what could not be, what must be cleared, and
/// the reason said in words. Not UI: no toolkit, no platform.
/// </summary>
public static class SecretMoveText
{
    public const string ResultTitle = "Passwords under the master password";

    /// <summary>
    /// The part before the bar is the singular form and the part after it the plural, and N picks
    /// between them by the count.
    /// </summary>
    public const string MovedHeadline =
        "Moved {0} password under the master password.|Moved {0} passwords under the master password.";

    public const string NothingMoved = "No passwords were moved.";

    /// <summary>
    /// file: a copy of the whole database file. values: the previous values on
    /// their own, for a database that is not a file.
    /// </summary>
    public const string BackupFileLine =
        "A copy of the database file from before the move: {0}\n" +
        "It can hold passwords as open text. Delete it once you have checked the result.";

    public const string BackupValuesLine =
        "The previous values, kept in a file only your account on this computer can open: {0}";

    public const string UnreadableHeading = "Cannot be read on this computer: {0}";
    public const string ForeignHeading = "Cannot be read on this computer yet: {0}";

    /// <summary>
    /// Another computer saved it and moves it itself when it is next unlocked.
    /// </summary>
    public const string ForeignHint =
        "Saved by another computer: it moves them under the master password when it is " +
        "next unlocked. Clear only if that computer is gone.";

    public const string UnreadableHint =
        "They were saved by another computer or user, or are damaged. Enter each password " +
        "again here, or clear it. Nothing is cleared unless you choose it.";

    public const string NotCoveredHeading = "Not moved yet: {0}";

    public const string ChangedAfterSealLine =
        "{0} value changed on another device after the move.|{0} values changed on another device after the move.";

    /// <summary>
    /// The moved values could not be checked against the server afterwards.
    /// </summary>
    public const string UncheckedLine =
        "The moved passwords could not be checked against the server afterwards.";

    /// <summary>
    /// The moved values could not be read back from the database the client
    /// wrote itself to check them.
    /// </summary>
    public const string LocalUncheckedLine =
        "The moved passwords could not be read back afterwards to check them.";

    public const string ClearConfirm =
        "Clear the {0} of \"{1}\"? It cannot be read on this computer. It will be emptied for " +
        "everyone who uses this database, and this cannot be undone.";

    public const string ClearFailed = "The value could not be cleared.";

    public const string NoLongerUnreadable = "This value can be read now; nothing was cleared.";

    /// <summary>
    /// The window is a snapshot, and what it shows has changed since it was opened.
    /// </summary>
    public const string WindowOutOfDate =
        "This window is out of date: open it again.";

    public const string NoRight = "You may not edit this row.";
    public const string Gone = "(not in the catalogue)";

    public const string DeferredNotice =
        "Moving passwords under the master password is postponed until synchronization finishes.";

    public const string ChangedElsewhereNotice =
        "The master password was changed on another device. Passwords are moved the next time you unlock.";

    public const string FailedText =
        "Moving passwords under the master password did not finish. Nothing was changed.";

    public const string FailedPutBackText =
        "Moving passwords under the master password did not finish. The passwords that had been moved were put back as they were.";

    public const string FailedPartialText =
        "Moving passwords under the master password did not finish. Some passwords may already be under the master password; the copy made before the move holds the old values.";

    public const string FailedBackup =
        "The copy of the old values could not be written. Check the free space and your access to the folder.";

    public const string FailedChanged = "A value was changed by someone else while it was being moved.";
    public const string FailedVerify = "A moved value could not be checked afterwards.";
    public const string FailedDatabase = "The database refused the change.";
    public const string FailedServer = "The server could not be reached or did not accept the request.";
    public const string FailedConflict = "Another client was changing this data at the same moment. Try again.";

    public const string ProgressText = "Moving passwords under the master password...";

    public const string SurveyTitle = "Move passwords under the master password";
    public const string SurveyLead = "These passwords of this database are stored without a master password:";
    public const string SurveyOpen = "Open, with no protection: {0}";
    public const string SurveyOwn = "Saved on this computer: {0}";
    public const string SurveyOthers = "Saved by another computer, or damaged: {0}";

    public const string SurveyMoveBothFile =
        "The first two kinds are moved under the new master password, after a copy of the database file is made. The copy can hold passwords as open text: delete it once you have checked the result.";

    public const string SurveyMoveBothValues =
        "The first two kinds are moved under the new master password, after their previous values are kept in a file only your account on this computer can open.";

    public const string SurveyMoveOneFile =
        "The first kind is moved under the new master password, after a copy of the database file is made. The copy can hold passwords as open text: delete it once you have checked the result.";

    public const string SurveyMoveOneValues =
        "The first kind is moved under the new master password, after its previous values are kept in a file only your account on this computer can open.";

    public const string SurveyMoveAllFile =
        "They are moved under the new master password, after a copy of the database file is made. The copy can hold passwords as open text: delete it once you have checked the result.";

    public const string SurveyMoveAllValues =
        "They are moved under the new master password, after their previous values are kept in a file only your account on this computer can open.";

    public const string SurveyOthersStay = "The others stay as they are and are listed afterwards.";

    public const string SurveyCannotMove =
        "None of these can be moved from this computer. They stay as they are and are listed afterwards.";

    public const string SurveyList = "Show the list ({0})";
    public const string SetAndMove = "Set and move";
    public const string ChangingText = "Changing the master password...";

    public const string DeleteOwnAiKeyQuestion =
        "Delete the AI key \"{0}\"? It cannot be opened with this master password, so nobody can use it. This cannot be undone.";

    public const string DeleteColleagueAiKeyQuestion =
        "Delete the AI key of another account? It cannot be opened with this master password, so nobody can use it. This cannot be undone.";

    /// <summary>
    /// The question before deleting an AI key that cannot be opened: by its name
    /// when it is the user's own, without one when it belongs to another account.
    /// </summary>
    public static string DeadAiKeyQuestion(UnreadableCloudAiKeyException dead) => dead.Name is { } name
        ? T(DeleteOwnAiKeyQuestion, name)
        : T(DeleteColleagueAiKeyQuestion);

    /// <summary>
    /// An unknown slot falls back to "Password". Both keypass slots share one label.
    /// </summary>
    public static string Kind(string slot) => T(slot switch
    {
        "clients#sshkey" => "SSH key",
        "clients#keypass" or "credentials#keypass" => "Key passphrase",
        "credentials#totp" => "TOTP secret",
        "credentials#privkey" => "Private key",
        "ai_keys" => "AI key",
        _ => "Password",
    });

    /// <summary>
    /// Any unknown reason reads as unreadable, so a new server code still shows words and never the
    /// raw code.
    /// </summary>
    public static string Reason(string reason) => T(reason switch
    {
        "foreign" => "Saved on another computer or user",
        "damaged" => "Damaged",
        "other_key" => "Sealed under another master password",
        "not_served" => "The server does not hand this password out",
        "changed" => "Changed on another device meanwhile; moved at the next unlock",
        "forbidden" => NoRight,
        "not_found" => "Deleted meanwhile",
        "own" => "Saved on this computer",
        "plain" => "Open, with no protection",
        _ => "Cannot be read on this computer",
    });

    /// <summary>
    /// A zero or negative count gives the plain "nothing moved" line, never "Moved 0 passwords".
    /// </summary>
    public static string Headline(SecretMoveView view) => view.Migrated <= 0
        ? T(NothingMoved)
        : N(MovedHeadline, view.Migrated);

    /// <summary>
    /// The values changed after the move, or else, when the check could not be
    /// made, which check it was: against the server, or reading the database back.
    /// </summary>
    public static string? AfterSealLine(SecretMoveView view) => view.ChangedAfterSeal > 0
        ? N(ChangedAfterSealLine, view.ChangedAfterSeal)
        : view.Unchecked
            ? T(view.Cloud ? UncheckedLine : LocalUncheckedLine)
            : null;

    /// <summary>
    /// The sentence for a failure code, or null for a code that has none.
    /// </summary>
    public static string? FailureText(string code) => code switch
    {
        "backup" => FailedBackup,
        "changed" => FailedChanged,
        "verify" => FailedVerify,
        "database" => FailedDatabase,
        "server" => FailedServer,
        "conflict" => FailedConflict,
        _ => null,
    };

    /// <summary>
    /// Where the copy made before the move is: the database file, or the previous values on their own.
    /// </summary>
    public static string BackupText(string kind, string path)
        => T(kind == "values" ? BackupValuesLine : BackupFileLine, path);

    public static string Failed(SecretMoveView view)
    {
        // A partial move outranks a put-back. If any value is still moved, the note has to say
        // that some passwords may already be under the master password, even when others were put
        // back.
        var text = T(view.Migrated > 0 ? FailedPartialText
            : view.PutBack > 0 ? FailedPutBackText
            : FailedText);
        // An unknown or empty failure code adds no cause line, so the general sentence stands
        // alone.
        var cause = FailureText(view.Failure);
        if (cause is not null)
            text += "\n" + T(cause);
        // The backup line is added only when a path exists. A failure before the copy was written
        // has no copy to point to.
        if (!string.IsNullOrWhiteSpace(view.BackupPath))
            text += "\n" + BackupText(view.BackupKind, view.BackupPath);
        return text;
    }

    /// <summary>
    /// Only these two outcomes carry a notice. Every other outcome gives null and shows nothing.
    /// </summary>
    public static string? Notice(SecretMoveView view) => view.Outcome switch
    {
        "Deferred" => T(DeferredNotice),
        "VaultChanged" => T(ChangedElsewhereNotice),
        _ => null,
    };

    /// <summary>
    /// What the move will do, said once up front, with the kind of copy made first.
    /// Only Plain and Own are ever moved; the others are listed and left alone.
    /// </summary>
    public static string SurveyWillMove(SecretSurveyView survey)
    {
        // Despite its name, this flag is true for a values backup, so the first choice in each
        // pair is the Values sentence.
        var file = survey.BackupKind == "values";
        // This counts how many of the two movable kinds are present, from 0 to 2. Plain 3 with Own
        // 0 gives 1 and the "first kind" wording, while Plain 3 with Own 2 gives 2 and the "first
        // two kinds" wording.
        var moved = (survey.Plain > 0 ? 1 : 0) + (survey.Own > 0 ? 1 : 0);
        var others = survey.Others > 0;
        if (moved == 0 && others)
            return T(SurveyCannotMove);
        // With no others everything present is moved, so the "All" wording fits whether one kind
        // or both are present.
        var line = !others
            ? file ? SurveyMoveAllValues : SurveyMoveAllFile
            : moved >= 2
                ? file ? SurveyMoveBothValues : SurveyMoveBothFile
                : file ? SurveyMoveOneValues : SurveyMoveOneFile;
        // The sentence about the others staying is added only when there are any, and it follows
        // the sentence about what moves.
        return others ? $"{T(line)} {T(SurveyOthersStay)}" : T(line);
    }

    /// <summary>
    /// The counts as lines, one for each kind that has any.
    /// </summary>
    public static IReadOnlyList<string> SurveyLines(SecretSurveyView survey)
    {
        var lines = new List<string>();
        if (survey.Plain > 0) lines.Add(T(SurveyOpen, survey.Plain));
        if (survey.Own > 0) lines.Add(T(SurveyOwn, survey.Own));
        if (survey.Others > 0) lines.Add(T(SurveyOthers, survey.Others));
        return lines;
    }

    /// <summary>
    /// The Details line for one row, in the user's words only: the name within
    /// its folder, and what it is. The slot is the catalogue's own name and is
    /// never shown.
    /// </summary>
    public static string RowText(SecretRowInfo info) =>
        $"{(info.Name.Length == 0 ? T(Gone) : string.IsNullOrEmpty(info.Folder) ? info.Name : info.Folder + "\\" + info.Name)} - {Kind(info.Slot)}";
}
