using System.Security.Cryptography;

using System.Text;



namespace TerminalManager.Controls;



/// <summary>

/// Remembers browser windows that use a dedicated profile folder, so a later visit to the

/// same folder can wait for the earlier window to exit before it opens the profile again.

/// </summary>

/// <remarks>

/// Pending exits are remembered per folder rather than in one slot. While any window on a

/// folder is still open, waiting on that folder returns at once. A visit with the same

/// arguments as the one that is closing does not wait for it.

/// </remarks>

public static class WebProfileExits

{

    private static readonly object Gate = new();

    private static readonly Dictionary<string, Exit> Pending = new(StringComparer.OrdinalIgnoreCase);

    private static readonly Dictionary<string, int> Open = new(StringComparer.OrdinalIgnoreCase);



    /// <summary>
    /// KeepAlive is only held so the object lives as long as the entry.
    /// </summary>
    private sealed record Exit(Task Exited, string? Arguments, object? KeepAlive);



    /// <summary>

    /// A new visit is about to open a window on this profile. While it is open, waits on it return at once.

    /// </summary>

    public static void Opened(string folder)

    {

        lock (Gate)

        {

            Open[folder] = Open.GetValueOrDefault(folder) + 1;

        }

    }



    public static void Closing(string folder, Task exited, string? arguments = null, object? keepAlive = null)

    {

        lock (Gate)

        {

            // A Closing without a matching Opened gives a count of zero or less, so the exit is
            // still recorded.
            var remaining = Open.GetValueOrDefault(folder) - 1;

            if (remaining > 0)

                Open[folder] = remaining;

            else

            {

                Open.Remove(folder);

                // Only the last window to close on a folder records an exit, and it replaces any
                // earlier one.
                Pending[folder] = new Exit(exited, arguments, keepAlive);

            }

        }

    }



    public static async Task WaitAsync(string folder, TimeSpan max, string? arguments = null)

    {

        Exit? exit;

        lock (Gate)

        {

            if (Open.GetValueOrDefault(folder) > 0 || !Pending.TryGetValue(folder, out exit))

                return;

        }



        // A visit with the same arguments as the closing window skips the wait. Null arguments
        // always wait.
        if (arguments is not null && arguments == exit!.Arguments)

            return;



        // Hitting the timeout does not throw. Execution resumes on the captured context, which is
        // the UI thread under WPF.
        await Task.WhenAny(exit.Exited, Task.Delay(max)).ConfigureAwait(true);



        lock (Gate)

        {

            // Remove only if this same exit is still recorded and has finished. A later Closing
            // may have replaced it, and after a timeout the entry stays so the next visit waits
            // again.
            if (exit.Exited.IsCompleted && Pending.TryGetValue(folder, out var current) && current == exit)

                Pending.Remove(folder);

        }

    }



    // 0x8007139F, ERROR_INVALID_STATE.

    public static bool IsArgumentsConflict(Exception ex) => ex.HResult == unchecked((int)0x8007139F);



    /// <summary>

    /// A folder name derived from the browser arguments, next to the original profile folder.

    /// </summary>

    public static string AlternateFolder(string folder, string browserArguments)

    {

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(browserArguments));

        // The folder gets a suffix of the first 8 hex digits, lower-cased, for example "profile"
        // becomes "profile-" plus 8 characters.
        return $"{folder}-{Convert.ToHexString(hash)[..8].ToLowerInvariant()}";

    }

}
