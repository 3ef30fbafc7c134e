using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentFTP;
using FluentFTP.Exceptions;

namespace TerminalManager.Services;

/// <summary>
/// Decides whether a name at a remote path is taken, free or unknown on the
/// connection in hand.
/// </summary>
public static class FtpNameCheck
{
    /// <summary>The server questions the check asks — behind a seam so it can be
    /// tested without opening a socket.</summary>
    public interface IServer
    {
        /// <summary>The entries the listing names — null = unknowable (denied or unintelligible).</summary>
        Task<IReadOnlyList<string>?> NamesIn(string folder);
        /// <summary>Does something answer at the exact path as a file or a folder?</summary>
        Task<bool> SomethingAnswersAt(string path);
        bool CanAskAboutOneName { get; }
        /// <summary>RNFR's answer for the path: true = accepted, false = refused as absent, null = no answer.</summary>
        Task<bool?> RenameSourceAccepted(string path);
    }

    public static async Task<FtpNameState> StateAsync(IServer server, string path, bool caseChangeOnly = false)
    {
        if (!caseChangeOnly)
        {
            // Something answers at the path: never free, whatever any listing claims.
            if (await server.SomethingAnswersAt(path))
                return FtpNameState.Taken;

            // The server can be asked about one name and nothing answered: free.
            if (server.CanAskAboutOneName)
                return FtpNameState.Free;
        }

        // Example: "/x/y/" lists "/x" and looks for "y"; "y" with no slash lists ".".
        var folder = ParentOf(path);
        var leaf = LeafOf(path);

        // A listing naming the exact leaf settles it: taken.
        var listed = await server.NamesIn(folder);
        // Names compare ordinally, so "A" listed does not take "a".
        if (listed != null && listed.Contains(leaf, StringComparer.Ordinal))
            return FtpNameState.Taken;

        // A believable listing that does not name the leaf: free.
        if (listed != null && IsBelievable(listed, folder))
            return FtpNameState.Free;

        // A case-only rename: the target may answer through the source itself on a case-blind
        // server, so an answer there is Unknown, not Taken.
        if (caseChangeOnly)
        {
            if (await server.SomethingAnswersAt(path))
                return FtpNameState.Unknown;

            if (server.CanAskAboutOneName)
                return FtpNameState.Free;
            // Only a 550 refusal proves absence here; acceptance may be the source answering.
            return await server.RenameSourceAccepted(path) == false
                ? FtpNameState.Free
                : FtpNameState.Unknown;
        }

        // No listing settles it: ask RNFR (550 means absence, RFC 1123).
        return await server.RenameSourceAccepted(path) switch
        {
            true => FtpNameState.Taken,
            false => FtpNameState.Free,
            null => FtpNameState.Unknown
        };
    }
    /// <summary>
    /// A listing is believable as evidence of absence only if it names something other
    /// than its own folder.
    /// </summary>
    internal static bool IsBelievable(IReadOnlyList<string> names, string folder)
        => names.Count > 0 && (names.Count != 1 || names[0] != LeafOf(folder));

    internal static string LeafOf(string path) => path.TrimEnd('/').Split('/')[^1];

    /// <summary>The folder the listing must be OF — "/x/" and "/x" are both x's parent.</summary>
    internal static string ParentOf(string path)
    {
        var trimmed = path.TrimEnd('/');
        var cut = trimmed.LastIndexOf('/');
        // A name with no slash is relative to the working folder, hence ".".
        return cut < 0 ? "." : cut == 0 ? "/" : trimmed[..cut];
    }

    /// <summary>
    /// The check's questions asked of a live FluentFTP connection.
    /// </summary>
    public sealed class FluentServer : IServer
    {
        private readonly AsyncFtpClient _client;
        public FluentServer(AsyncFtpClient client) => _client = client;

        public bool CanAskAboutOneName => _client.HasFeature(FtpCapability.SIZE) || _client.HasFeature(FtpCapability.MDTM);

        public async Task<IReadOnlyList<string>?> NamesIn(string folder)
        {
            try
            {
                var listed = await _client.GetListing(folder, FtpListOption.AllFiles);
                // "." and ".." are dropped so they never count as names or as believability.
                return listed.Select(i => i.Name).Where(n => n != "." && n != "..").ToList();
            }
            catch (FtpCommandException)
            {
                // Only a command refusal means unknowable; other failures propagate to the caller.
                return null;
            }
        }

        public async Task<bool> SomethingAnswersAt(string path)
        {
            return await _client.FileExists(path)
                || await _client.DirectoryExists(path);
        }

        public async Task<bool?> RenameSourceAccepted(string path)
        {
            // No CR/LF/NUL: Execute() sends its text as given.
            if (path.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
                return null;
            // 350 is "pending further information", so an accepted RNFR leaves a rename pending on
            // the connection.
            var reply = await _client.Execute("RNFR " + path);
            return reply.Code switch
            {
                "350" => true,
                "550" => false,
                _ => null
            };
        }
    }
}
