using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Net.Sockets;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace TerminalManager.Services;

/// <summary>
/// Waits for one SFTP request or transfer in a way the user can stop, and that tells a dead
/// connection apart from a slow one: the wait ends as soon as the client reports the connection
/// gone, and a failure caused by the connection is handed to <c>lost</c> before it is rethrown.
/// </summary>
public static class SftpStalledTransfer
{
    /// <summary>How often the wait looks at the cancellation and the connection.</summary>
    public static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(250);

    /// <summary>A wait this long has held the connection's liveness probe; it is restarted after.</summary>
    public static readonly TimeSpan LongWait = TimeSpan.FromSeconds(30);

    public static void Wait(SftpClient sftp, Task work, CancellationToken cancellation, Action restart, Action<Exception> lost)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            while (!((IAsyncResult)work).AsyncWaitHandle.WaitOne(Poll))
            {
                if (cancellation.IsCancellationRequested)
                {
                    Observe(work);
                    cancellation.ThrowIfCancellationRequested();
                }
                if (!sftp.IsConnected)
                {
                    Observe(work);
                    var gone = new SshConnectionException("The connection closed while the server was being waited for.");
                    lost(gone);
                    throw gone;
                }
            }
        }
        finally
        {
            if (clock.Elapsed >= LongWait) restart();
        }

        if (work.IsCanceled) throw new OperationCanceledException(cancellation);
        if (work.Exception?.GetBaseException() is { } failure)
        {
            if (IsConnectionLoss(failure) || !sftp.IsConnected) lost(failure);
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    private static bool IsConnectionLoss(Exception ex) =>
        ex is SshConnectionException or SocketException or ObjectDisposedException
        || ex.InnerException is SocketException;

    // A task left behind may still fail later; its failure is read so it is not reported unobserved.
    private static void Observe(Task work) =>
        work.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
}
