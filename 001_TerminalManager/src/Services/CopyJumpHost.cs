using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>What a duplicated connection keeps of its jump host.</summary>
public static class CopyJumpHost
{
    /// <summary>
    /// Drops the jump host from <paramref name="copy"/> when it is not among the connections the
    /// user can see, so a copy never reaches through a host its maker cannot. True when it was dropped.
    /// </summary>
    public static bool DropHidden(Client copy, IEnumerable<Client> visible)
    {
        if (copy.SshJumpHostId is not int id || visible.Any(c => c.Id == id))
            return false;
        copy.SshJumpHostId = null;
        return true;
    }
}
