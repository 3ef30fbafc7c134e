using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TerminalManager.Localization;
using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>
/// Decides which connections may be switched over to a stored SSH key.
///
/// Nothing is switched until the account is shown to sign in with the key, so the
/// change can only ever stick on a connection that genuinely signs in with it.
/// </summary>
public static class KeyInstallLink
{
    /// <summary>Most connections changed in one answer.</summary>
    public const int MaxTargets = 200;

    /// <summary>
    /// What the key installer should be offered for this key: generating and
    /// installing, both for an SSH key outside a PAM gateway, neither otherwise.
    /// </summary>
    public static Commands CommandsFor(bool pamGateway, Credential? record)
    {
        // A PAM gateway or a missing or non-key record turns both commands off together; neither
        // is ever offered alone.
        var sshKey = !pamGateway && record is not null && record.IsSshKey;
        return new Commands(Generate: sshKey, Install: sshKey);
    }

    /// <summary>Whether this is a complete OpenSSH public key line.</summary>
    public static bool CanInstall(string? publicKeyLine)
        => !string.IsNullOrWhiteSpace(publicKeyLine)
           && SshKeyInstaller.BuildCommand(publicKeyLine.Trim()) is not null;

    /// <summary>
    /// The line as the host now holds it - algorithm and blob as written, the
    /// comment as the installer rewrote it.
    /// </summary>
    public static string? LineAsInstalled(string? publicKeyLine)
    {
        if (!CanInstall(publicKeyLine)) return null;
        // At most three fields, so a comment with spaces stays whole in the third; tabs count as
        // separators like spaces.
        var fields = publicKeyLine!.Trim().Split(new[] { ' ', '\t' }, 3, System.StringSplitOptions.RemoveEmptyEntries);
        // With no comment, or one that sanitizes to nothing, the line ends after the blob with no
        // trailing space.
        var comment = fields.Length > 2 ? SshKeyGenerator.SanitizeComment(fields[2]) : "";
        return comment.Length == 0 ? fields[0] + " " + fields[1] : $"{fields[0]} {fields[1]} {comment}";
    }

    /// <summary>The key can be switched to: saved, an SSH key, and with its private key held or marked unavailable.</summary>
    public static bool CanLinkTo(Credential? key)
        => key is not null
           && key.Id != 0
           && key.IsSshKey
           && (!string.IsNullOrEmpty(key.PrivateKey) || !string.IsNullOrEmpty(key.ProtectedPrivateKey) || key.PrivateKeyUnavailable);

    /// <summary>
    /// Sorts the connections the key is on into those to switch and those held back,
    /// with the reason for each one held back.
    ///
    /// Duplicates are folded before counting, so each connection is counted once.
    /// </summary>
    public static Plan For(
        IEnumerable<Target> keyIsOn,
        Credential? key,
        System.Func<Client, bool> mayEdit)
    {
        // An unsaved key (Id 0) or one with no usable private key yields the empty plan, so
        // nothing is asked or told.
        if (!CanLinkTo(key)) return Plan.Nothing;

        var toLink = new List<Client>();
        int already = 0, notEditable = 0, otherUser = 0;
        var seen = new HashSet<int>();

        foreach (var (client, signedInAs) in keyIsOn)
        {
            // The first entry for a connection Id decides its fate; later duplicates are ignored
            // and counted nowhere.
            if (!seen.Add(client.Id)) continue;

            // Checked before edit rights, so a connection already on the key counts as already
            // linked even if it may not be edited.
            if (client.CredentialId == key!.Id) { already++; continue; }
            if (!mayEdit(client)) { notEditable++; continue; }

            // Ordinal match: a user name differing only in case counts as another user, and a null
            // account never matches a key with a user name.
            if (!string.Equals(signedInAs, key.Username, System.StringComparison.Ordinal))
            { otherUser++; continue; }

            toLink.Add(client);
        }

        return new Plan(toLink, already, notEditable, otherUser);
    }

    /// <summary>
    /// The connection as it should be saved once switched to the key: a clone that
    /// points at the key, uses the key's preferred authentication method and no longer
    /// holds a password of its own.
    /// </summary>
    public static Client Linked(Client row, Credential key)
    {
        var copy = row.Clone();
        copy.CredentialId = key.Id;
        // Marks the link as edited so the save treats the credential choice as deliberate.
        copy.CredentialLinkEdited = true;
        copy.SshAuthMethod = key.PreferredAuthMethod;
        // All three password fields are cleared so SecretsEdited reports true whenever the row
        // held any password before.
        copy.Password = null;
        copy.ProtectedPassword = null;
        copy.PasswordUnavailable = false;

        return copy;
    }

    /// <summary>Whether the password fields differ between the two rows.</summary>
    public static bool SecretsEdited(Client before, Client after)
    {
        return !string.Equals(before.Password, after.Password, System.StringComparison.Ordinal)
            || !string.Equals(before.ProtectedPassword, after.ProtectedPassword, System.StringComparison.Ordinal)
            || before.PasswordUnavailable != after.PasswordUnavailable;
    }

    /// <summary>The connections held back, worded for the question.</summary>
    public static IReadOnlyList<string> Notes(Plan plan)
    {
        var notes = new List<string>();

        if (plan.NotEditable > 0)
            notes.Add(LocalizationService.N(
                "{0} connection was skipped: you may not edit it.|{0} connections were skipped: you may not edit them.",
                plan.NotEditable));

        if (plan.OtherUser > 0)
            notes.Add(LocalizationService.N(
                "{0} connection signs in as another user and was left as it is.|{0} connections sign in as another user and were left as they are.",
                plan.OtherUser));

        return notes;
    }

    /// <summary>
    /// The question asked before any connection is changed, followed by the notes on
    /// the connections held back.
    /// </summary>
    public static string Question(Plan plan)
    {
        var notes = Notes(plan);
        var line = LocalizationService.T("Use this key for these connections from now on?");

        // A blank line separates the question from the notes, which sit one per line.
        return notes.Count == 0 ? line : line + "\n\n" + string.Join("\n", notes);
    }

    /// <summary>The note on connections that did not sign in with the key.</summary>
    public static string NotAccepted(int count) => LocalizationService.N(
        "{0} connection did not accept the key and was left as it is.|{0} connections did not accept the key and were left as they are.",
        count);

    /// <summary>Which key installer commands to offer.</summary>
    public readonly record struct Commands(bool Generate, bool Install);

    /// <summary>What the question reports before it can be asked.</summary>
    /// <param name="ToLink">The connections to change.</param>
    /// <param name="AlreadyLinked">On the key already.</param>
    /// <param name="NotEditable">Held back: not ours to change.</param>
    /// <param name="OtherUser">Held back: signs in as someone else.</param>
    public sealed record Plan(
        System.Collections.Generic.IReadOnlyList<Models.Client> ToLink,
        int AlreadyLinked,
        int NotEditable,
        int OtherUser)
    {
        /// <summary>Nothing to change, and nothing worth saying about it.</summary>
        public static readonly Plan Nothing = new(System.Array.Empty<Models.Client>(), 0, 0, 0);
    }

    /// <summary>
    /// What carrying an answer through needs, none of which is a window or a
    /// particular dispatcher - so the whole thing can be driven, asked, tested.
    ///
    /// <paramref name="Current"/> is the record as it stands now, so a stale list is
    /// never what is saved. <paramref name="SignsInWithKey"/> checks that the connection
    /// signs in with the key. <paramref name="Save"/> writes the connection, told whether
    /// its secrets were edited.
    /// </summary>
    public sealed record LinkSteps(
        System.Func<string, bool> Ask,
        System.Action<string> Tell,
        System.Func<int, Client?> Current,
        System.Func<Client, System.Threading.CancellationToken, System.Threading.Tasks.Task<bool>> SignsInWithKey,
        System.Func<Client, bool, System.Threading.Tasks.Task<bool>> Save);

    /// <summary>
    /// Asks once, then switches every connection the plan finds.
    ///
    /// Nothing is switched without the answer, and it is asked only if there is
    /// something to change.
    ///
    /// A connection that is gone or already on the key by the time of the write is left
    /// as it is, rather than saved from a list that is no longer true. Some changed is not
    /// all changed, so the count is how many actually were.
    /// </summary>
    public static async Task<int> OfferAsync(
        Credential key,
        IReadOnlyList<Target> keyIsOn,
        System.Func<Client, bool> mayEdit,
        LinkSteps steps,
        CancellationToken ct = default)
    {
        // Checked again here because the plan alone would quietly return nothing; this keeps the
        // early exit explicit.
        if (!CanLinkTo(key)) return 0;

        var plan = For(keyIsOn, key, mayEdit);

        // Nothing to change: only say why.
        if (plan.ToLink.Count == 0)
        {
            var notes = Notes(plan);
            if (notes.Count > 0) steps.Tell(string.Join("\n", notes));
            return 0;
        }

        // A refusal changes nothing and tells nothing, not even the held-back notes.
        if (!steps.Ask(Question(plan))) return 0;

        var linked = 0;
        var notAccepted = 0;
        try
        {
            foreach (var target in plan.ToLink)
            {
                // Cancellation stops before the next connection; those already saved stay saved.
                ct.ThrowIfCancellationRequested();

                // The row is re-read by Id so edits made since the plan was built are kept and a
                // deleted row is skipped.
                var current = steps.Current(target.Id);
                if (current is null || current.CredentialId == key.Id) continue;

                // The check signs in with the clone, so the stored row is untouched if the key is
                // refused.
                var candidate = Linked(current, key);

                // Nothing is switched over until the account signs in with this key.
                if (!await steps.SignsInWithKey(candidate, ct))
                {
                    notAccepted++;
                    continue;
                }

                // A failed save stops the whole run rather than skipping one connection, and that
                // row is not counted.
                if (!await steps.Save(candidate, SecretsEdited(current, candidate))) break;

                linked++;
            }
        }
        finally
        {
            // Sent once at the end whatever happened, rather than per connection.
            if (notAccepted > 0 && !ct.IsCancellationRequested)
                steps.Tell(NotAccepted(notAccepted));
        }

        // Counts only saved rows, e.g. five planned, one refused and one gone returns three.
        return linked;
    }

    /// <summary>A connection the key is on, and the account it signs in as.</summary>
    public sealed record Target(Client Client, string? SignedInAs);
}
