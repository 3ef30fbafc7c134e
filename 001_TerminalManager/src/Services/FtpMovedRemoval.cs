using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TerminalManager.Services;

/// <summary>
/// Removes a planned FTP tree (children before parents) without following a folder that was
/// swapped for a link after the plan was made: before each removal, every folder between the
/// root and the entry is checked once for this pass, and nothing is removed through a link.
/// </summary>
public sealed class FtpMovedRemoval
{
    /// <summary>The server questions the removal asks, one FTP round trip each.</summary>
    public interface IServer
    {
        /// <summary>Whether PWD names the physical folder, so a CWD through a link shows in it.</summary>
        bool PwdIsPhysical { get; }
        Task<bool> ChangeDirectory(string path);
        Task<string?> WorkingDirectory();
        /// <summary>Removes a name in the working directory.</summary>
        Task RemoveLeaf(string leaf, bool directory);
        Task<FtpFolderSign> SignOf(string parent, string name);
    }

    private readonly string _root;
    private readonly IServer _server;
    private readonly HashSet<string> _checked = new(StringComparer.Ordinal);

    public FtpMovedRemoval(string root, IServer server)
    {
        _root = Trim(root);
        _server = server;
    }

    /// <summary>
    /// Removes the entries in the given order. <paramref name="remove"/> removes one entry by its
    /// full path; where PWD is physical, the entry is instead removed from inside its checked
    /// parent. Every server exchange runs through <paramref name="serialize"/>.
    /// </summary>
    public async Task RemoveTreeAsync(IReadOnlyList<(string Path, bool IsDirectory)> order,
        Func<string, bool, Task> remove, CancellationToken ct, Func<Func<Task>, Task> serialize)
    {
        foreach (var (path, isDirectory) in order)
        {
            ct.ThrowIfCancellationRequested();
            await serialize(() => RemoveOneAsync(Trim(path), isDirectory, remove));
        }
    }

    private async Task RemoveOneAsync(string path, bool isDirectory, Func<string, bool, Task> remove)
    {
        if (path == _root)
        {
            await remove(path, isDirectory);
            return;
        }
        if (!path.StartsWith(_root == "/" ? "/" : _root + "/", StringComparison.Ordinal))
            throw new IOException($"{path} is outside {_root}.");
        var parent = ParentOf(path);
        await EnsureRealFoldersAsync(parent);
        if (_server.PwdIsPhysical)
        {
            // A folder swapped for a link shows up as a working directory other than the path.
            if (!await _server.ChangeDirectory(parent) || Trim(await _server.WorkingDirectory() ?? "") != parent)
                throw new IOException($"{parent} was moved or replaced; nothing inside it was removed.");
            await _server.RemoveLeaf(LeafOf(path), isDirectory);
            return;
        }
        await remove(path, isDirectory);
    }

    /// <summary>Checks each folder from the root down to <paramref name="folder"/> once per pass.</summary>
    private async Task EnsureRealFoldersAsync(string folder)
    {
        if (folder == _root || _checked.Contains(folder)) return;
        var parent = ParentOf(folder);
        await EnsureRealFoldersAsync(parent);
        if (await _server.SignOf(parent, LeafOf(folder)) == FtpFolderSign.Link)
            throw new IOException($"{folder} is now a link; nothing inside it was removed.");
        _checked.Add(folder);
    }

    private static string Trim(string path) => path.Length > 1 ? path.TrimEnd('/') : path;

    private static string ParentOf(string path)
    {
        var cut = path.LastIndexOf('/');
        return cut <= 0 ? "/" : path[..cut];
    }

    private static string LeafOf(string path) => path[(path.LastIndexOf('/') + 1)..];
}
