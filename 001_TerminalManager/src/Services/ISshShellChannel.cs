namespace TerminalManager.Services;

/// <summary>
/// The minimal byte channel that the terminal UI attaches to.
/// <see cref="TransportFailed"/> reports a loss of the underlying transport.
/// </summary>
internal interface ISshShellChannel : IDisposable
{
    int Read(byte[] buffer, int offset, int count);
    void Write(byte[] buffer, int offset, int count);

    /// <summary>
    /// True while the channel can still carry what is written to it, false once
    /// the underlying connection is gone. A channel that cannot say so counts as
    /// connected.
    /// </summary>
    public bool IsConnected => true;

    event Action<Exception>? TransportFailed;

    /// <summary>
    /// Raised once the server reports the remote end's exit status: the command
    /// behind the shell has ended.
    /// </summary>
    event Action ExitStatusReceived;

    /// <summary>
    /// False when the channel cannot observe the exit status, so
    /// <see cref="ExitStatusReceived"/> is never raised.
    /// </summary>
    bool ExitStatusObservable { get; }
}
