using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TerminalManager.Services.LocalServers;

/// <summary>
/// The FTP server's view of the shared folder: every path goes through the <see cref="RootJail"/>,
/// upload parts are hidden, and an upload is written under a temporary name and cut into place
/// only when complete (see <see cref="CutUploads"/>).
/// </summary>
public sealed class JailedFtpFileSystem(RootJail jail, bool allowWrite, JailedFtpFileSystem.CutUploads cuts)
{
    /// <summary>
    /// The uploads in progress, shared by every session of the server: one target takes one
    /// upload at a time, and each finished part is renamed over its target.
    /// </summary>
    public sealed class CutUploads
    {
        private readonly Dictionary<string, string> _parts = new(StringComparer.Ordinal);

        /// <summary>The part file for an upload to <paramref name="target"/>; null when one is already running.</summary>
        public string? Begin(string target)
        {
            lock (_parts)
            {
                if (_parts.ContainsKey(target)) return null;
                var part = UploadPart.PathFor(target);
                _parts[target] = part;
                return part;
            }
        }

        /// <summary>Puts the finished part in place of its target.</summary>
        public void Commit(string target)
        {
            string part;
            lock (_parts)
            {
                if (!_parts.Remove(target, out part!)) return;
            }
            File.Move(part, target, overwrite: true);
        }

        /// <summary>Drops an unfinished upload.</summary>
        public void Abort(string target)
        {
            string? part;
            lock (_parts) _parts.Remove(target, out part);
            if (part != null && File.Exists(part)) try { File.Delete(part); } catch (IOException) { }
        }

        public bool InProgress(string target)
        {
            lock (_parts) return _parts.ContainsKey(target);
        }
    }

    public bool AllowWrite => allowWrite;

    /// <summary>The local path of a client path seen from <paramref name="current"/>.</summary>
    public string Local(string clientPath, string current) => jail.Resolve(clientPath, current);

    /// <summary>The client's path for a local path.</summary>
    public string Client(string local) => jail.ClientPathOf(local);

    public bool IsFolder(string local) => Directory.Exists(local);

    public bool IsFile(string local) => File.Exists(local) && !UploadPart.IsPart(Path.GetFileName(local));

    /// <summary>The entries of a folder, parts left out, folders first.</summary>
    public IReadOnlyList<FileSystemInfo> List(string local)
        => new DirectoryInfo(local).EnumerateFileSystemInfos()
            .Where(e => !UploadPart.IsPart(e.Name))
            .OrderBy(e => e is FileInfo).ThenBy(e => e.Name, StringComparer.Ordinal)
            .ToList();

    public Stream OpenRead(string local) => new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);

    /// <summary>Starts an upload: the stream to write and the action that puts it in place (true) or drops it (false).</summary>
    public (Stream Stream, Action<bool> Finish) BeginUpload(string local)
    {
        RequireWrite();
        if (Directory.Exists(local)) throw new IOException("A folder has that name.");
        var part = cuts.Begin(local) ?? throw new IOException("Another upload to this file is running.");
        try
        {
            var stream = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, useAsync: true);
            return (stream, ok => { if (ok) cuts.Commit(local); else cuts.Abort(local); });
        }
        catch
        {
            cuts.Abort(local);
            throw;
        }
    }

    public void Delete(string local)
    {
        RequireWrite();
        if (!IsFile(local)) throw new FileNotFoundException("No such file.");
        File.Delete(local);
    }

    public void MakeFolder(string local)
    {
        RequireWrite();
        if (Directory.Exists(local) || File.Exists(local)) throw new IOException("The name is taken.");
        Directory.CreateDirectory(local);
    }

    public void RemoveFolder(string local)
    {
        RequireWrite();
        if (local == jail.Root) throw new UnauthorizedAccessException("The shared folder itself cannot be removed.");
        Directory.Delete(local, recursive: false);
    }

    public void Rename(string from, string to)
    {
        RequireWrite();
        if (from == jail.Root) throw new UnauthorizedAccessException("The shared folder itself cannot be renamed.");
        if (File.Exists(to) || Directory.Exists(to)) throw new IOException("The name is taken.");
        if (cuts.InProgress(from) || cuts.InProgress(to)) throw new IOException("An upload to this file is running.");
        if (Directory.Exists(from)) Directory.Move(from, to);
        else if (IsFile(from)) File.Move(from, to);
        else throw new FileNotFoundException("No such file.");
    }

    private void RequireWrite()
    {
        if (!allowWrite) throw new UnauthorizedAccessException("This server is read-only.");
    }
}
