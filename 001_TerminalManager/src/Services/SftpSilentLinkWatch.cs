using Renci.SshNet;

namespace TerminalManager.Services;

/// <summary>
/// Watches one SFTP transfer for a host that has gone silent: while it runs, the server is asked
/// every few seconds whether it is still there, and <c>onLost</c> runs once it stops answering, so
/// a transfer stuck on a dead link ends as a lost connection instead of waiting for TCP.
/// </summary>
public sealed class SftpSilentLinkWatch : IDisposable
{
    /// <summary>How often the server is asked during a transfer.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    private readonly SshLivenessProbe _probe;

    private SftpSilentLinkWatch(SshLivenessProbe probe) => _probe = probe;

    /// <summary>The watch, or null when the client's session cannot be asked.</summary>
    public static SftpSilentLinkWatch? Start(SftpClient sftp, Action onLost)
    {
        var probe = SshLivenessProbe.StartOnSftp(sftp, Interval, onLost);
        return probe is null ? null : new SftpSilentLinkWatch(probe);
    }

    public void Dispose() => _probe.Dispose();
}
