using System.Reflection;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace TerminalManager.Services;

/// <summary>
/// SFTP requests that act on a link itself and never on what it points to. SftpClient's own
/// GetAttributes, DeleteFile and RenameFile first resolve the path with REALPATH, which follows a
/// final link, so they would read, delete or rename the target. These send the path as given.
/// </summary>
public static class SftpNoFollow
{
    private static readonly PropertyInfo SessionProperty =
        typeof(SftpClient).GetProperty("SftpSession", BindingFlags.Instance | BindingFlags.NonPublic)
        ?? throw new MissingMemberException(nameof(SftpClient), "SftpSession");

    private static readonly Type SessionType =
        typeof(SftpClient).Assembly.GetType("Renci.SshNet.Sftp.ISftpSession", throwOnError: true)!;

    private static readonly MethodInfo LStat = Request("RequestLStat", typeof(string));
    private static readonly MethodInfo Remove = Request("RequestRemove", typeof(string));
    private static readonly MethodInfo RmDir = Request("RequestRmDir", typeof(string));
    private static readonly MethodInfo Rename = Request("RequestRename", typeof(string), typeof(string));

    private static MethodInfo Request(string name, params Type[] args) =>
        SessionType.GetMethod(name, args) ?? throw new MissingMemberException(SessionType.Name, name);

    private static object Session(SftpClient sftp) =>
        SessionProperty.GetValue(sftp) ?? throw new SshConnectionException("Client not connected.");

    private static object? Call(SftpClient sftp, MethodInfo request, params object[] args)
    {
        try { return request.Invoke(Session(sftp), args); }
        catch (TargetInvocationException ex) when (ex.InnerException is { } inner)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(inner).Throw();
            throw;
        }
    }

    /// <summary>The path's own attributes (a link's, not its target's), or null when nothing is there.</summary>
    public static SftpFileAttributes? NoFollowAttributes(SftpClient sftp, string path)
    {
        try { return (SftpFileAttributes?)Call(sftp, LStat, path); }
        catch (SftpPathNotFoundException) { return null; }
    }

    /// <summary>Whether anything, a dangling link included, stands at the path.</summary>
    public static bool NoFollowExists(SftpClient sftp, string path) => NoFollowAttributes(sftp, path) is not null;

    /// <summary>Removes a file or a link itself; a real directory is refused.</summary>
    public static void NoFollowDeleteFile(SftpClient sftp, string path)
    {
        var attributes = NoFollowAttributes(sftp, path)
            ?? throw new SftpPathNotFoundException($"'{path}' does not exist.");
        if (attributes.IsDirectory && !attributes.IsSymbolicLink)
            throw new IOException($"'{path}' is a folder, not a file.");
        Call(sftp, Remove, path);
    }

    /// <summary>Removes an empty directory; a link, even one to a directory, is refused.</summary>
    public static void NoFollowDeleteDirectory(SftpClient sftp, string path)
    {
        var attributes = NoFollowAttributes(sftp, path)
            ?? throw new SftpPathNotFoundException($"'{path}' does not exist.");
        if (attributes.IsSymbolicLink || !attributes.IsDirectory)
            throw new IOException($"'{path}' is not a folder, so it was not removed as one.");
        Call(sftp, RmDir, path);
    }

    /// <summary>Renames the entry at <paramref name="source"/> itself, a link included.</summary>
    public static void NoFollowRenameFile(SftpClient sftp, string source, string destination)
    {
        if (!NoFollowExists(sftp, source))
            throw new SftpPathNotFoundException($"'{source}' does not exist.");
        Call(sftp, Rename, source, destination);
    }

    /// <summary>
    /// Whether <paramref name="destination"/> is <paramref name="source"/> or lies below it, with
    /// the links on the way to either resolved, so a path that leads back in through a link counts.
    /// </summary>
    public static bool IsSelfOrInside(SftpClient sftp, string source, string destination)
    {
        static string Trim(string p) => p.Length > 1 ? p.TrimEnd('/') : p;
        string Real(string p)
        {
            // The nearest part of the path that exists is resolved; the rest is appended as written.
            var rest = new Stack<string>();
            var at = Trim(p);
            while (true)
            {
                if (at == "/" || NoFollowExists(sftp, at))
                {
                    var real = Trim(Canonical(sftp, at));
                    if (rest.Count == 0) return real;
                    return (real == "/" ? "/" : real + "/") + string.Join('/', rest);
                }
                int cut = at.LastIndexOf('/');
                if (cut < 0) return Trim(p);
                rest.Push(at[(cut + 1)..]);
                at = cut == 0 ? "/" : at[..cut];
            }
        }
        var src = Real(source);
        var dst = Real(destination);
        return dst == src || dst.StartsWith(src == "/" ? "/" : src + "/", StringComparison.Ordinal);
    }

    private static readonly MethodInfo CanonicalPath = Request("GetCanonicalPath", typeof(string));

    private static string Canonical(SftpClient sftp, string path) => (string)Call(sftp, CanonicalPath, path)!;
}
