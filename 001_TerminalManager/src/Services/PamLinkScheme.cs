using System.Windows;
using Microsoft.Win32;
using TerminalManager.Localization;
using TerminalManager.Services.PamGateway;
using TerminalManager.Views;

namespace TerminalManager.Services;

/// <summary>
/// The command line a browser or the portal passes when it opens a <c>fennenex-pam</c> link.
///
/// Anything else on the command line means a normal start, and some other launcher passes its own flags, so the match
/// requires the flag exactly once, as the last but one argument, followed by the link.
/// </summary>
public static class PamLinkArgs
{
    public const string Flag = "--pam-link";

    /// <summary>The link from the command line, or <c>null</c>.</summary>
    public static string? Find(IReadOnlyList<string> args)
    {
        // The flag is counted as well as located, because a second copy anywhere on the command
        // line means this is not a link start.
        var flags = 0;
        var at = -1;
        for (var i = 0; i < args.Count; i++)
        {
            if (!string.Equals(args[i], Flag, StringComparison.Ordinal))
            {
                continue;
            }

            flags++;
            at = i;
        }

        // The flag must sit second to last. For example, ["--pam-link", "x"] gives "x", while
        // ["x", "--pam-link"] or two flags give null.
        return flags == 1 && at >= 0 && at == args.Count - 2 ? args[at + 1] : null;
    }
}

/// <summary>
/// The <c>fennenex-pam</c> URL protocol, registered so the browser can hand a link over.
///
/// Registration lives in the current user's own hive and needs no administrator. It is written only when missing or
/// pointing at another copy of the application, so a normal start does not keep rewriting the hive.
/// </summary>
public static class PamLinkScheme
{
    public const string KeyPath = @"Software\Classes\fennenex-pam";

    /// <summary>The command line the protocol opens: this copy of the application, then the link.</summary>
    public static string CommandFor(string exe) => "\"" + exe + "\" " + PamLinkArgs.Flag + " \"%1\"";

    /// <summary>Writes the protocol under the current user when it is missing or points elsewhere; never throws.</summary>
    public static void EnsureRegistered(string exe)
    {
        if (string.IsNullOrEmpty(exe) || !OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            var command = CommandFor(exe);
            // The existing command is read first so that an identical registration leaves the hive
            // untouched.
            using (var cur = Registry.CurrentUser.OpenSubKey(KeyPath + @"\shell\open\command")) // NOLINT(bsu-idisposable)
            {
                // Any difference, including an older path to the executable, falls through and
                // rewrites every value below.
                if (cur?.GetValue(null) is string s && s == command)
                {
                    return;
                }
            }

            using var key = Registry.CurrentUser.CreateSubKey(KeyPath); // NOLINT(bsu-idisposable)
            key.SetValue(null, "URL:FenneNex PAM link");
            // The empty "URL Protocol" value is what marks the key as a URL scheme for the shell.
            key.SetValue("URL Protocol", "");
            using (var icon = key.CreateSubKey("DefaultIcon")) // NOLINT(bsu-idisposable)
            {
                icon.SetValue(null, "\"" + exe + "\",0");
            }

            using var open = key.CreateSubKey("shell\\open\\command"); // NOLINT(bsu-idisposable)
            open.SetValue(null, command);
        }
        catch (Exception e)
        {
            // Only the exception type is logged, and the start continues unregistered.
            AppLog.Write("pam", "link scheme: " + e.GetType().Name);
        }
    }
}

/// <summary>
/// One running copy at a time for the address bar: a second <c>fennenex-pam</c> start hands its link to the copy
/// already open and exits, rather than stacking a window per click.
///
/// The pipe name is the definition of "the same computer, the same user". Connecting to a pipe nobody listens on means
/// the copy is gone or busy, so the caller falls through to its own window; the connect wait is short so a stale copy
/// does not stall another launch for seconds.
/// </summary>
public static class PamLinkPipe
{
    /// <summary>How long a sender waits for a listener.</summary>
    internal const int ConnectMilliseconds = 1500;

    /// <summary>
    /// Bounds how long the listener reads one hand-over before it drops that connection and accepts
    /// the next.
    /// </summary>
    internal const int ReadSeconds = 3;

    /// <summary>
    /// The pipe name carries the user's SID, so copies run by different users on one computer never
    /// hand links to each other.
    /// </summary>
    static string DefaultName =>
        "FenneNex_PamLink_" + (System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? "user");

    /// <summary>Hands a link to a copy already open; <c>false</c> when none answered, so this copy opens its own window.</summary>
    public static bool Send(string link) => Send(link, DefaultName, ConnectMilliseconds);

    internal static bool Send(string link, string name, int connectMilliseconds)
    {
        try
        {
            using var pipe = new System.IO.Pipes.NamedPipeClientStream(
                ".",
                name,
                System.IO.Pipes.PipeDirection.Out,
                System.IO.Pipes.PipeOptions.CurrentUserOnly);
            // Throws TimeoutException when no copy is listening within the wait, which becomes a
            // false result so this copy opens its own window.
            pipe.Connect(connectMilliseconds);
            // Links longer than 512 characters are cut to 513, which fits the listener's 513-byte
            // buffer. ASCII encoding turns any non-ASCII character into '?'.
            var bytes = System.Text.Encoding.ASCII.GetBytes(link.Length > 512 ? link[..513] : link);
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
            return true;
        }
        catch (Exception e) when (e is TimeoutException or System.IO.IOException or UnauthorizedAccessException)
        {
            AppLog.Write("pam", "link hand-over: " + e.GetType().Name);
            return false;
        }
    }

    /// <summary>What to tell the engineer when the link cannot be handed to an open copy.</summary>
    public static string NotTakenSentence() => LocalizationService.T(
        "FenneNex is already running but did not take this link. Close it and open the link again.");

    /// <summary>
    /// Accepts hand-overs; <paramref name="received" /> is called on a background task.
    /// Pipe trouble retries with a pause instead of stopping, because it may be starting up.
    /// </summary>
    public static void Listen(Action<string> received) => Listen(received, DefaultName, CancellationToken.None, ReadSeconds);

    internal static void Listen(
        Action<string> received,
        string name,
        CancellationToken stop,
        int readSeconds) => Task.Run(async () =>
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // A single server instance accepts one sender at a time, and a fresh instance is
                // made for each hand-over.
                await using var pipe = new System.IO.Pipes.NamedPipeServerStream(
                    name,
                    System.IO.Pipes.PipeDirection.In,
                    1,
                    System.IO.Pipes.PipeTransmissionMode.Byte,
                    System.IO.Pipes.PipeOptions.CurrentUserOnly | System.IO.Pipes.PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(stop);

                // The message may arrive in pieces; read to the end or to the bound, but for a limited time, because a
                // copy that connects and never sends would otherwise stop every later hand-over.
                var buffer = new byte[513];
                var read = 0;
                using (var cut = CancellationTokenSource.CreateLinkedTokenSource(stop))
                {
                    cut.CancelAfter(TimeSpan.FromSeconds(readSeconds));
                    // The loop stops at end of stream, at a full buffer, or when the read deadline
                    // cancels. The deadline lands in the catch below, so a partial message from a
                    // slow sender is dropped.
                    for (var n = 0; read < buffer.Length
                                    && (n = await pipe.ReadAsync(buffer.AsMemory(read), cut.Token)) > 0;)
                    {
                        read += n;
                    }
                }

                if (read > 0)
                {
                    // The callback runs on this background task, so a window must marshal to its
                    // own thread.
                    received(System.Text.Encoding.ASCII.GetString(buffer, 0, read));
                }
            }
            catch (Exception e) when (e is System.IO.IOException or OperationCanceledException
                                           or UnauthorizedAccessException)
            {
                // A cancelled stop token ends the listener quietly; any other listed failure is
                // logged and retried.
                if (stop.IsCancellationRequested)
                {
                    return;
                }

                AppLog.Write("pam", "link pipe: " + e.GetType().Name);
                try
                {
                    // The 250 ms pause keeps a persistent pipe error from spinning the loop.
                    await Task.Delay(250, stop);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    });
}

/// <summary>
/// The last hand-over of a link awaiting the entry screen.
///
/// The form takes the link once; it is never stored, and a wrong link is refused here without a catalog call
/// (<see cref="PamOpenLink" />).
/// </summary>
public static class PamLinkInbox
{
    static readonly object Gate = new();
    private static PamOpenLink? _pending;

    /// <summary>Raised on the caller's thread after a link that is worth looking at is received.</summary>
    public static event Action? Arrived;

    /// <summary>
    /// Receives a hand-over. A wrong link is refused here: it is logged and the reason is shown to the engineer.
    /// </summary>
    public static void Post(string raw)
    {
        var s = SettingsService.Load();
        // The link is checked against the stored gateway mode and address before anything is kept,
        // so a refused link never reaches the form.
        var refusal = PamOpenLink.Refusal(raw, s.IsPamGatewayMode, s.PamGatewayUrl, out var link);
        if (refusal != null)
        {
            AppLog.Write("pam", "link refused");
            AppDialog.Show(refusal, LocalizationService.T("PAM Gateway"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        lock (Gate)
        {
            // A newer link replaces one not yet taken; only the latest is kept.
            _pending = link!;
        }

        // Raised outside the lock, so handlers may call Take without blocking.
        Arrived?.Invoke();
    }

    /// <summary>Takes the waiting link, clearing it: it is consumed once, whatever the form then does with it.</summary>
    public static PamOpenLink? Take()
    {
        lock (Gate)
        {
            var link = _pending;
            _pending = null;
            return link;
        }
    }

    /// <summary>Whether a link waits without being taken; for the sign-in form deciding whether to offer its address.</summary>
    public static bool HasPending
    {
        get
        {
            lock (Gate)
            {
                return _pending is not null;
            }
        }
    }
}
