using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using FluentFTP;
using FluentFTP.Exceptions;

namespace TerminalManager.Services;

/// <summary>
/// The seam between the removal planner (<see cref="FtpMovedRemoval"/>) and a live
/// FTP connection. Each member is one FTP round trip.
/// </summary>
public sealed class FtpSessionRemovalServer : FtpMovedRemoval.IServer
{
    private readonly AsyncFtpClient _client;
    private readonly Func<string, string, Task<FtpListItem?>> _freshEntry;

    public FtpSessionRemovalServer(AsyncFtpClient client, Func<string, string, Task<FtpListItem?>> freshEntry)
    {
        _client = client;
        _freshEntry = freshEntry;
    }

    /// <summary>
    /// On these server types the PWD reply is taken to name the physical directory rather than a
    /// path through links.
    /// </summary>
    public bool PwdIsPhysical => _client.ServerType is FtpServer.BFTPd or FtpServer.MikroTik;

    /// <summary>
    /// The listing options for walking a tree: hidden entries always, and a recursive
    /// listing only where the server runs Unix.
    /// </summary>
    public static FtpListOption TreeListing(AsyncFtpClient client)
        => client.ServerOS == FtpOperatingSystem.Unix
            ? FtpListOption.AllFiles | FtpListOption.Recursive
            : FtpListOption.AllFiles;

    public async Task<bool> ChangeDirectory(string path)
    {
        var reply = await _client.Execute($"CWD {WireSafe(path)}");
        return reply.Success;
    }

    public async Task<string?> WorkingDirectory()
        => ParsePwdReply(await _client.Execute("PWD"));

    public async Task RemoveLeaf(string leaf, bool directory)
    {
        var reply = await _client.Execute(
            $"{(directory ? "RMD" : "DELE")} {WireSafe(leaf)}");
        if (!reply.Success) throw new System.IO.IOException($"{leaf}: {reply.Code} {reply.Message}".TrimEnd());
    }

    public async Task<FtpFolderSign> SignOf(string parent, string name)
    {
        // MLST on the entry itself first for this server type; every absent answer
        // falls through to the next ask.
        if (_client.ServerType == FtpServer.IBMOS400FTP && _client.HasFeature(FtpCapability.MLST))
        {
            // The root parent is special-cased so the target reads "/name" rather than "//name".
            var target = parent == "/" ? "/" + name : parent + "/" + name;
            var said = SignOfMachineReply(await _client.Execute($"MLST {WireSafe(target)}"));
            if (said != null) return said.Value;
        }

        if (_client.HasFeature(FtpCapability.MLST))
        {
            List<string>? lines = null;
            // A refused MLSD leaves lines null and falls through to the fresh listing entry
            // instead of failing the removal.
            try { lines = await _client.ExecuteDownloadText($"MLSD {WireSafe(parent)}"); }
            catch (FluentFTP.Exceptions.FtpCommandException) { }
            if (lines != null)
            {
                // The first line that names the entry wins; lines about other names give null and
                // are skipped.
                var said = lines.Select(l => SignOfMachineLine(l, name)).FirstOrDefault(sign => sign != null);
                if (said != null) return said.Value;
            }
        }

        // Last resort: a fresh listing entry. Anything it cannot vouch for stays NoSign, never
        // Directory.
        var item = await _freshEntry(parent, name);
        if (item == null) return FtpFolderSign.NoSign;
        if (item.Type == FtpObjectType.Link) return FtpFolderSign.Link;
        // A listed folder only counts where the listing's rights string could have
        // marked a link at all.
        if (item.Type == FtpObjectType.Directory && ListingKnowsLinks(item)) return FtpFolderSign.Directory;
        return FtpFolderSign.NoSign;
    }

    /// <summary>
    /// Whether a listing's own rights string is a full Unix-style one whose first
    /// character names the entry kind, and so can speak for link-ness at all.
    /// </summary>
    private static bool ListingKnowsLinks(FtpListItem item)
    {
        var raw = item.RawPermissions;
        // Ten characters is the full "drwxr-xr-x" form; a shorter or DOS-style string cannot mark
        // a link, so its folder verdict is not trusted.
        return !string.IsNullOrEmpty(raw) && raw.Length >= 10
            && "-dlcbps".Contains(raw[0]);
    }

    /// <summary>
    /// Reads one MLST/MLSD fact line — "<c>type=dir;unix.mode=0755;perm=el; name</c>" —
    /// for the named entry. Null when the line is about another name; a line with no
    /// type fact gives no sign.
    /// </summary>
    internal static FtpFolderSign? SignOfMachineLine(string line, string name)
    {
        // The name follows the first "; ", so a name that itself holds "; " still compares whole;
        // "type=dir;perm=el; a; b" names "a; b".
        var sep = line.IndexOf("; ", StringComparison.Ordinal);
        if (sep < 0 || line[(sep + 2)..] != name) return null;
        string? type = null, perm = null;
        var permitted = false;
        foreach (var fact in line[..sep].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var at = fact.IndexOf('=');
            // A fact with no key ("=x") or no "=" at all is ignored rather than failing the line.
            if (at <= 0) continue;
            var key = fact[..at];
            if (key.Equals("type", StringComparison.OrdinalIgnoreCase)) type = fact[(at + 1)..].ToLowerInvariant();
            else if (key.Equals("perm", StringComparison.OrdinalIgnoreCase)) perm = fact[(at + 1)..].ToLowerInvariant();
            else if (key.StartsWith("unix.", StringComparison.OrdinalIgnoreCase)) permitted = true;
        }
        // A line with no type fact gives NoSign, not null, so the caller stops asking further.
        if (type == null) return FtpFolderSign.NoSign;
        if (type.Contains("link", StringComparison.Ordinal)) return FtpFolderSign.Link;
        if (type != "dir") return FtpFolderSign.NoSign;
        // A folder whose perm fact does not allow entering it is treated as a link.
        if (perm != null && perm.Length > 0 && !perm.Contains('e')) return FtpFolderSign.Link;
        // Example: "type=dir;perm=el; a" with no unix fact gives NoSign; adding "unix.mode=0755"
        // gives Directory.
        return permitted ? FtpFolderSign.Directory : FtpFolderSign.NoSign;
    }

    internal static FtpFolderSign? SignOfMachineReply(FtpReply reply)
    {
        if (!reply.Success) return null;
        // MLST puts its fact line among the info lines; the first line holding "; " and "type=" is
        // read, with its own name as the name to match.
        foreach (var line in (reply.InfoMessages ?? "").Split('\n'))
        {
            var trimmed = line.Trim();
            var separator = trimmed.IndexOf("; ", StringComparison.Ordinal);
            if (separator > 0 && trimmed.Contains("type=", StringComparison.OrdinalIgnoreCase))
                return SignOfMachineLine(trimmed, trimmed[(separator + 2)..]);
        }
        return null;
    }

    /// <summary>
    /// Execute() sends its text as given, so a name carrying CR, LF or NUL would break
    /// the control connection; such a name is refused before sending.
    /// </summary>
    private static string WireSafe(string name) => name.IndexOfAny(new[] { '\r', '\n', '\0' }) < 0
        ? name
        : throw new System.IO.IOException("This name cannot be sent over FTP.");

    /// <summary>Extract the quoted path from a PWD / XPWD reply (RFC 959 257).</summary>
    internal static string? ParsePwdReply(FtpReply reply)
    {
        if (!reply.Success) return null;
        var message = reply.Message ?? "";
        var open = message.IndexOf('"');
        if (open < 0) return null;
        var path = new StringBuilder();
        // Example: 257 "/a""b" is current gives /a"b.
        for (var i = open + 1; i < message.Length; i++)
        {
            if (message[i] != '"') { path.Append(message[i]); continue; }
            // a doubled quote is an embedded quote and belongs to the PATH
            if (i + 1 < message.Length && message[i + 1] == '"') { path.Append('"'); i++; continue; }
            // the reply's closing quote — what follows is the vendor's commentary
            return path.ToString();
        }
        // No closing quote: the reply is unreadable, so null rather than a half path.
        return null;
    }
}
