using Renci.SshNet;

namespace TerminalManager.Services;

/// <summary>
/// Before a moved folder's remote source is removed piece by piece: whether a path is still reached
/// from the folder that was moved without passing through a link. A folder on the way swapped for a
/// link since the walk would otherwise lead the removal somewhere else.
/// </summary>
public sealed class MovedSourceCheck
{
    public MovedSourceCheck(string root)
    {
        Root = root.Length > 1 ? root.TrimEnd('/') : root;
    }

    /// <summary>The remote folder that was moved.</summary>
    public string Root { get; }

    /// <summary>
    /// True when every folder from <see cref="Root"/> down to the path's parent is a real folder;
    /// in the <paramref name="directoryPass"/> the path itself must be one too. A path outside the
    /// root is never reached.
    /// </summary>
    public bool Reached(SftpClient client, string path, bool directoryPass)
    {
        var target = path.Length > 1 ? path.TrimEnd('/') : path;
        string? below;
        if (target == Root) below = "";
        else if (target.StartsWith(Root == "/" ? "/" : Root + "/", StringComparison.Ordinal))
            below = target[(Root == "/" ? 1 : Root.Length + 1)..];
        else return false;

        var parts = below.Length == 0 ? Array.Empty<string>() : below.Split('/');
        // The root itself, then each folder under it; the last part is the entry being removed.
        int folders = directoryPass ? parts.Length : parts.Length - 1;
        var current = Root;
        if (!RealFolder(client, current)) return false;
        for (int i = 0; i < folders; i++)
        {
            current = current == "/" ? "/" + parts[i] : current + "/" + parts[i];
            if (!RealFolder(client, current)) return false;
        }
        return true;
    }

    private static bool RealFolder(SftpClient client, string path) =>
        SftpNoFollow.NoFollowAttributes(client, path) is { IsDirectory: true, IsSymbolicLink: false };
}
