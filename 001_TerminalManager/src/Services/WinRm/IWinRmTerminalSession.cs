using System;
using System.Threading;
using System.Threading.Tasks;

namespace TerminalManager.Services.WinRm;

/// <summary>
/// An interactive endpoint running wherever a filesystem and a shell live.
/// </summary>
/// <remarks>
/// <para>
/// Satisfied today by <see cref="WinRmRunspaceSession"/> (PSRP over WinRM). The seam lives here
/// rather than locally because more than one transport can stand behind it.
/// </para>
/// <para>
/// Everything is best-effort: a transport that cannot honour a call drops it with a log line, never
/// an exception, because these run on the UI thread and data arrives on a thread pool.
/// </para>
/// </remarks>
public interface IWinRmTerminalSession : IDisposable
{
    /// <summary>
    /// Output arrived, already normalised to the display convention. Raised off the UI thread —
    /// marshal before touching WPF.
    /// </summary>
    event Action<string>? DataReceived;

    /// <summary>
    /// The transport stopped. <c>true</c> when it stopped on its own (the remote side went away —
    /// a reboot, a dropped connection), which is what triggers the reconnection banner.
    /// </summary>
    event Action<bool>? Disconnected;

    /// <summary>
    /// A command's pipeline finished, with its exit state. Raised off the UI thread.
    /// </summary>
    event Action<int>? CommandFinished;

    /// <summary>
    /// Can turn false without a call from the operator, because the remote side may drop;
    /// Disconnected reports that change.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// The remote side is blocked mid-command waiting for what the operator types (a child-process
    /// prompt). Input is forwarded to it rather than starting a new command.
    /// </summary>
    bool AwaitingContinuation { get; }

    /// <summary>Negotiate the pool. Throws on authentication or protocol failure.</summary>
    Task ConnectAsync(WinRmConnectOptions options, CancellationToken token = default);

    /// <summary>Type <paramref name="text"/> at the session.</summary>
    void SendInput(string text);

    /// <summary>
    /// Abandon whatever is waiting on the operator.
    /// </summary>
    /// <param name="discardedLocalInput">
    /// Keystrokes typed after the prompt but never forwarded.
    /// </param>
    void CancelInput(bool discardedLocalInput = false);

    /// <summary>Ctrl+C: stop the running command, leave the shell.</summary>
    void SendCtrlC();

    /// <summary>Report a terminal size change.</summary>
    void Resize(uint columns, uint rows);
}
