using System.Windows.Controls;

namespace TerminalManager.Controls;

/// <summary>
/// The file panel beside an SSH terminal: it follows the shell's working folder, so the remote pane
/// shows where the shell is. A folder reported before the connection is up is listed once it is.
/// </summary>
public sealed class SftpPanel : SftpFilePanel
{
    private string? _pendingPath;

    public SftpPanel()
    {
        Connected += () =>
        {
            if (_pendingPath is { } path)
            {
                _pendingPath = null;
                FollowRemotePath(path);
            }
        };
    }

    /// <summary>The shell is now in <paramref name="cwd"/>.</summary>
    public void SyncToPath(string cwd)
    {
        if (string.IsNullOrWhiteSpace(cwd)) return;
        if (!FollowRemotePath(cwd)) _pendingPath = cwd;
    }
}
