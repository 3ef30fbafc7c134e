using TerminalManager.Localization;
using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>
/// Walks SSH key installation across several saved connections one after another. The batch must
/// not be treated as one user mistake. One wrong password, a refused key, or a server that takes no
/// normal command is a result for that row.
///
/// This class has no UI, SSH library, or application state. The caller gives target rows, the SSH
/// action, and a callback that reports each row. Strings come via `LocalizationService.T(...)`.
/// </summary>
public static class KeyInstallRun
{
    /// <summary>
    /// Configures each row one by one. <paramref name="installOne"/> gets the row, connects
    /// there, and says what happened. <paramref name="report"/> keeps each row current.
    /// <paramref name="ct"/> is the abort flag. The batch checks it before each row and passes it
    /// to the installation. Rows reached after an abort are reported as "Stopped".
    ///
    /// A sign-in the user cancelled only notes "Skipped" in the list. Any other error marks that
    /// row "Failed" with a one-line message. The rows that worked keep their answer.
    ///
    /// Returns the rows left holding a key (just installed or already there), each with the name
    /// its installation signed in as.
    /// </summary>
    public static async Task<IReadOnlyList<KeyInstallLink.Target>> RunAsync(
        IReadOnlyList<Client> targets,
        Func<Client, CancellationToken, Task<KeyInstallOutcome>> installOne,
        Action<int, KeyInstallState, string?> report,
        CancellationToken ct)
    {
        // Collects only the rows that end holding a key. Failed, skipped, stopped and not-POSIX
        // rows stay out, so the caller links just the hosts where the key works.
        var keyIsOn = new List<KeyInstallLink.Target>();

        for (int i = 0; i < targets.Count; i++)
        {
            // Once aborted, every later row is still reported as Stopped instead of the loop
            // breaking, so no row stays on "Waiting" in the list.
            if (ct.IsCancellationRequested) { report(i, KeyInstallState.Stopped, null); continue; }
            report(i, KeyInstallState.Working, null);

            KeyInstallOutcome outcome;
            try
            {
                // The same token reaches the installation, so an abort can also end the row that
                // is running.
                outcome = await installOne(targets[i], ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // This only counts as Stopped when the batch token was cancelled. A cancellation
                // from anything else falls through to the general handler and marks the row
                // Failed.
                report(i, KeyInstallState.Stopped, null);
                continue;
            }
            catch (Exception ex) when (SshConnectionFactory.AuthCancelIn(ex) is not null)
            {
                // A sign-in the user cancelled is a choice for this row, not an error, so it gets
                // no message and the batch goes on.
                report(i, KeyInstallState.Skipped, null);
                continue;
            }
            catch (Exception ex)
            {
                // Any other exception is kept to this row as a one-line message, and the next row
                // still runs.
                report(i, KeyInstallState.Failed, SshKeyInstaller.OneLine(ex.Message));
                continue;
            }

            var state = StateOf(outcome);
            report(i, state, outcome.Detail);
            // A missing user name is stored as an empty string, so every returned target has a
            // non-null name.
            if (state is KeyInstallState.Installed or KeyInstallState.AlreadyThere)
                keyIsOn.Add(new KeyInstallLink.Target(targets[i], outcome.SignedInAs ?? ""));
        }

        return keyIsOn;
    }

    /// <summary>
    /// Local result label. A missing value (an installation that returned without a result) counts
    /// as "Skipped".
    /// </summary>
    public static KeyInstallState StateOf(KeyInstallOutcome outcome) => outcome.Result switch
    {
        SshKeyInstallResult.Installed => KeyInstallState.Installed,
        SshKeyInstallResult.AlreadyThere => KeyInstallState.AlreadyThere,
        SshKeyInstallResult.NotPosixShell => KeyInstallState.NotPosixShell,
        SshKeyInstallResult.Failed => KeyInstallState.Failed,
        _ => KeyInstallState.Skipped
    };

    /// <summary>
    /// Caption and hint for a result row in Options. A server that takes no normal command shows
    /// "Failed" with a fixed hint; "Failed" and "Skipped" otherwise carry the given detail.
    /// </summary>
    public static (string Caption, string? Detail) Describe(KeyInstallState state, string? detail) => state switch
    {
        KeyInstallState.Waiting => (LocalizationService.T("Waiting"), null),
        KeyInstallState.Working => (LocalizationService.T("Connecting..."), null),
        KeyInstallState.Installed => (LocalizationService.T("Installed"), null),
        KeyInstallState.AlreadyThere => (LocalizationService.T("Already there"), null),
        KeyInstallState.NotPosixShell => (LocalizationService.T("Failed"),
            LocalizationService.T("This server does not take the command that installs a key. Add the public key by hand.")),
        KeyInstallState.Failed => (LocalizationService.T("Failed"), detail),
        KeyInstallState.Skipped => (LocalizationService.T("Skipped"), detail),
        _ => (LocalizationService.T("Stopped"), null)
    };

    /// <summary>
    /// Brush key of the Options row dot: green for a working key, red for failed, primary while
    /// it runs, faint otherwise.
    /// </summary>
    public static string DotBrushKey(KeyInstallState state) => state switch
    {
        KeyInstallState.Installed or KeyInstallState.AlreadyThere => "Brush.Success",
        KeyInstallState.NotPosixShell or KeyInstallState.Failed => "Brush.Danger",
        KeyInstallState.Working => "Brush.Primary",
        _ => "Brush.TextHint"
    };
}
