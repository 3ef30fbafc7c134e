using Renci.SshNet;
using Renci.SshNet.Common;

namespace TerminalManager.Services;

/// <summary>
/// Adapts SSH.NET's thread-agnostic <see cref="ShellStream"/> to <see cref="ISshShellChannel"/>. ShellStream is already a thread-decoupled
/// bidirectional byte pipe, so the adapter is thin — except for the transport, which it listens to: a dead socket fires <c>TransportFailed</c> so the
/// terminal's overlay and Continue become honest about a link that is gone rather than idle.
/// </summary>
internal sealed class ShellStreamChannel : ISshShellChannel
{
    private readonly SshClient _client;
    private readonly ShellStream _shell;
    private readonly EventHandler<ExceptionEventArgs> _onError;
    private readonly Action? _unhookExitStatus;
    private readonly SshLivenessProbe _liveness;

    /// <summary>The transport's failure. Raised on SSH.NET's own threads; the session marshals it.</summary>
    public event Action<Exception>? TransportFailed;

    /// <summary>The host reported its shell's exit status (<see cref="SshExitStatusHook"/>).</summary>
    public event Action? ExitStatusReceived;

    /// <summary>Whether <see cref="ExitStatusReceived"/> can fire on this connection — the reflection hook attached (<see cref="SshExitStatusHook"/>).</summary>
    public bool ExitStatusObservable { get; }

    public ShellStreamChannel(SshClient client, ShellStream shell)
    {
        _client = client;
        _shell = shell;
        // One handler serves both the client and the shell, so Dispose can remove the same
        // delegate from each.
        _onError = (_, e) => TransportFailed?.Invoke(e.Exception);
        client.ErrorOccurred += _onError;
        shell.ErrorOccurred += _onError;
        _unhookExitStatus = SshExitStatusHook.TryAttach(shell, () => ExitStatusReceived?.Invoke());
        ExitStatusObservable = _unhookExitStatus is not null;
        // The probe uses the client's keep-alive interval, and its silence is reported through the
        // same TransportFailed event as a socket error.
        _liveness = SshLivenessProbe.Start(shell, client.KeepAliveInterval, () => TransportFailed?.Invoke(
            new SshConnectionException(Localization.LocalizationService.T("The host did not answer."))));
    }

    public int Read(byte[] buffer, int offset, int count) => _shell.Read(buffer, offset, count);

    public bool IsConnected => _client.IsConnected;

    public void Write(byte[] buffer, int offset, int count)
    {
        _shell.Write(buffer, offset, count);
        // Flushing on every write sends the keystrokes straight away instead of leaving them
        // buffered in the shell stream.
        _shell.Flush();
    }

    public void Dispose()
    {
        // Each step is guarded separately, so one that throws still lets the rest run and the
        // shell is still disposed. The client is not disposed here.
        try { _client.ErrorOccurred -= _onError; } catch { }
        try { _shell.ErrorOccurred -= _onError; } catch { }
        try { _unhookExitStatus?.Invoke(); } catch { }
        try { _liveness?.Dispose(); } catch { }
        try { _shell.Dispose(); } catch { }
    }
}
