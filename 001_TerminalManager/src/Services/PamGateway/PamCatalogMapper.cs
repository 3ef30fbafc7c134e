using System.Security.Cryptography;
using System.Text;

namespace TerminalManager.Services.PamGateway;

/// <summary>
/// Pure catalog to tree mapping. It reads no clock and touches no file, so the same input maps
/// identically on every run. Every name passes through the plain-text cleaning before it reaches a
/// row, and every account is listed under the server that stated it.
/// </summary>
public static class PamCatalogMapper
{
    /// <summary>The path separator. A backslash inside a folder name is replaced by a slash, so a join
    /// on it cannot split one folder in two.</summary>
    private const char Separator = '\\';

    public const string ProtocolSsh = "ssh";
    public const string ProtocolTelnet = "telnet";
    public const string ProtocolRdp = "rdp";
    public const string ProtocolPostgresql = "postgresql";
    public const string ProtocolMysql = "mysql";
    public const string ProtocolMssql = "mssql";
    public const string ProtocolVnc = "vnc";
    public const string ProtocolWinrm = "winrm";
    public const string ProtocolApp = "app";
    public const string ProtocolWeb = "web";

    /// <summary>Folder levels a path may have; a folder below them starts again at the top level. The
    /// catalog is small, but a cycle in it is possible to write and must not hang the view.</summary>
    public const int MaxDepth = 32;

    /// <summary>The longest name kept; a longer one is clipped.</summary>
    public const int MaxNameLength = 128;

    public const string SourceStanding = "standing";
    public const string SourceRequest = "request";
    public const string SourceBreakGlass = "breakglass";

    /// <summary>RDP and a published application open a remote desktop tab.</summary>
    public static bool OpensRdpTab(string protocol)
    {
        return protocol == ProtocolRdp || protocol == ProtocolApp;
    }

    public static bool IsDatabase(string protocol)
    {
        return protocol == ProtocolPostgresql || protocol == ProtocolMysql
            || protocol == ProtocolMssql;
    }

    /// <summary>A web protocol opens a web tab.</summary>
    public static bool OpensWebTab(string protocol)
    {
        return protocol == ProtocolWeb;
    }

    /// <summary>Only a protocol the client renders is shown at all: anything else is a catalog a newer
    /// gateway wrote, and a row no client can open is not offered rather than half-drawn. An absent
    /// protocol is read as SSH.</summary>
    private static bool IsKnown(string? protocol)
    {
        return protocol is null
            || protocol == ProtocolSsh || protocol == ProtocolRdp || protocol == ProtocolVnc
            || protocol == ProtocolApp || protocol == ProtocolWeb || protocol == ProtocolTelnet
            || protocol == ProtocolWinrm || IsDatabase(protocol);
    }

    /// <summary>A clipboard wording outside none, in, out and both is read as "none".</summary>
    private static string ClipboardWord(string? word)
    {
        return word == "none" || word == "in" || word == "out" || word == "both"
            ? word : "none";
    }

    /// <summary>VNC accounts get their clipboard wording normalised and remote input on unless the
    /// catalog turned it off.</summary>
    private static PamCatalogAccount VncHints(PamCatalogAccount account)
    {
        // RemoteInput stays false only when the catalog says false; null becomes true.
        return account with
        {
            Clipboard = ClipboardWord(account.Clipboard),
            RemoteInput = account.RemoteInput ?? true
        };
    }

    /// <summary>Maps a whole catalog to the levels a client draws. The catalog is a graph an owner
    /// edited by hand; the result is a forest: a cycle is broken at the folder whose walk reached it
    /// first, and a folder whose parent is missing starts at the top. Every ordering is total (name,
    /// then the identifier below it), so the order the catalog lists things in does not matter.</summary>
    public static PamTree Map(PamCatalog catalog)
    {
        // First occurrence wins: a guid written twice is a merge artefact, and ToDictionary would throw.
        var folders = new Dictionary<Guid, PamCatalogFolder>();
        foreach (PamCatalogFolder folder in catalog.Folders)
        {
            folders.TryAdd(folder.Id, folder);
        }
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The counter survives between collisions: two distinct names can each land on the same
        // suffixed string, and restarting at two would give the second a name already issued.
        var nextSuffix = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        string Unique(string candidate)
        {
            // The check ignores case, so "ops" and "Ops" collide. This is what lets the path-to-id
            // dictionary below be built without a duplicate-key throw.
            if (taken.Add(candidate))
            {
                return candidate;
            }
            // A repeat starts at " (2)", or where the last collision on this candidate stopped.
            // Example: a second "Ops" becomes "Ops (2)" and stores 3, so a third "Ops" tries "Ops
            // (3)" first.
            int suffix = nextSuffix.TryGetValue(candidate, out int start) ? start : 2;
            string result;
            do
            {
                result = candidate + " (" + suffix++ + ")";
            }
            while (!taken.Add(result));
            // Store the suffix after the one issued, so the next collision on this candidate never
            // re-tries a taken one.
            nextSuffix[candidate] = suffix;
            return result;
        }

        // Ancestors before the names below them: every folder is resolved once, in name order, so
        // where a cycle is broken and which name gets a suffix do not depend on the order the catalog
        // lists the folders.
        var paths = new Dictionary<Guid, (string Path, int Depth)>();
        foreach (PamCatalogFolder folder in folders.Values
            .OrderBy(f => Clean(f.Name), StringComparer.OrdinalIgnoreCase).ThenBy(f => f.Id))
        {
            Resolve(folder.Id);
        }

        Dictionary<Guid, PamCatalogServer> servers = new();
        foreach (PamCatalogServer server in catalog.Servers)
        {
            // A server with an unrecognised protocol is dropped before ids are assigned, so it
            // takes no number.
            if (IsKnown(server.Protocol))
            {
                // A duplicate server guid keeps its first entry.
                servers.TryAdd(server.Id, server);
            }
        }
        IReadOnlyDictionary<Guid, int> ids = AssignIds(servers.Keys, StableId);

        List<PamTreeRow> rows = servers.Values.Select(s =>
        {
            int id = ids[s.Id];
            Guid serverId = s.Id;
            string name = Clean(s.Name);
            // A server with no folder, or with a folder id the catalog lacks, sits at the top
            // level with an empty path.
            string folderPath = s.FolderId is { } folderId && paths.TryGetValue(folderId, out var resolved)
                ? resolved.Path : "";
            // Accounts of a VNC server get the VNC defaults.
            IReadOnlyList<PamCatalogAccount> accounts = s.Accounts
                .Select(a => s.Protocol == ProtocolVnc ? VncHints(a) : a)
                .GroupBy(a => a.Id).Select(g => g.First()).Select(a => a with { Name = Clean(a.Name), ChannelOff = a.ChannelOff == true ? true : null })
                .Select(Provenance).OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ThenBy(a => a.Id).ToList();
            string protocol = s.Protocol ?? ProtocolSsh;
            bool plain = s.Protocol == ProtocolTelnet ||
                (s.Protocol == ProtocolVnc && s.Cleartext == true);
            bool weak = (s.Protocol == ProtocolVnc || s.Protocol == ProtocolWinrm) && s.Weak;
            // An app whose kind is neither web nor program keeps its host but gets a null kind. An
            // app server with no App at all gets an empty host.
            PamTreeApp? application = s.Protocol == ProtocolApp
                ? s.App is { } host && (host.Kind == ProtocolWeb || host.Kind == "program")
                    ? new PamTreeApp(host.Kind, CleanOrEmpty(host.Host))
                    : new PamTreeApp(null, CleanOrEmpty(s.App?.Host))
                : null;
            return new PamTreeRow(id, serverId, name, folderPath, accounts, protocol, plain, weak, application);
        }).OrderBy(r => r.FolderPath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.ServerId).ToList();

        // Every path in paths went through Unique, so the keys are distinct without regard to case
        // and ToDictionary cannot throw.
        return new PamTree(paths.Values.Select(p => p.Path).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList(), rows,
            paths.ToDictionary(p => p.Value.Path, p => p.Key, StringComparer.OrdinalIgnoreCase));

        (string Path, int Depth) Resolve(Guid start)
        {
            // Memoised: a folder resolved as part of an earlier chain is not walked again, and
            // keeps the unique name it was issued then.
            if (paths.TryGetValue(start, out var known))
            {
                return known;
            }

            // Rise until a path is known, a parent the graph does not have, or a folder this walk
            // already passed; the chain found is then opened from the top down.
            var chain = new List<Guid>();
            var visited = new HashSet<Guid>();
            (string Base, int Depth) parent = ("", 0);
            Guid current = start;
            while (true)
            {
                // Stop at the first ancestor already resolved and build on its path and depth.
                if (paths.TryGetValue(current, out var found))
                {
                    parent = found;
                    break;
                }
                chain.Add(current);
                visited.Add(current);
                // The walk stops at a root, at a parent id not in the catalog, or at a parent this
                // walk already passed. In a cycle, the folder reached last becomes the top of its
                // chain and so a top-level folder.
                if (folders[current].ParentId is not { } up || !folders.ContainsKey(up) || visited.Contains(up))
                {
                    break;
                }
                current = up;
            }

            // Top down, so each parent's unique path exists before a child is joined to it.
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                // Any backslash in the name becomes a slash, so joining on Separator cannot invent
                // an extra level.
                string name = Clean(folders[chain[i]].Name).Replace(Separator, '/');
                (string Base, int Depth) from = parent.Depth < MaxDepth ? parent : ("", 0);
                parent = (Unique(from.Base.Length == 0 ? name : from.Base + Separator + name),
                    from.Depth + 1);
                paths[chain[i]] = parent;
            }
            return parent;
        }
    }

    /// <summary>Whether command control is in force for the account: only an explicit <c>false</c>
    /// turns it off, and an absent value does not.</summary>
    public static bool CommandControlApplies(PamCatalogAccount account)
    {
        // A null account counts as controlled.
        return account == null || account.CommandControl != false;
    }

    /// <summary>Whether the catalog explicitly states command control as on.</summary>
    public static bool CommandControlStated(PamCatalogAccount? account)
    {
        return account?.CommandControl == true;
    }

    /// <summary>Whether the channel of this account is closed by the catalog.</summary>
    public static bool ChannelClosed(PamCatalogAccount? account)
    {
        return account?.ChannelOff == true;
    }

    /// <summary>A server whose every account is closed cannot open anything: its row says so where the
    /// choice would otherwise be made, rather than failing after it.</summary>
    public static bool ChannelClosed(PamTreeRow? row)
    {
        // A row with no accounts is not reported as closed.
        return row is { Accounts.Count: > 0 } && row.Accounts.All(ChannelClosed);
    }

    /// <summary>Whether the account's authority ends when its grants run out: true for a request or a
    /// break-glass source.</summary>
    public static bool RestsOnGrantsAlone(PamCatalogAccount account)
    {
        return account.Source is SourceRequest or SourceBreakGlass;
    }

    /// <summary>The account as the mapper offers it: a source outside the three known words is absent,
    /// and an account that does not rest on grants alone carries no end instant.</summary>
    private static PamCatalogAccount Provenance(PamCatalogAccount account)
    {
        string? source = account.Source is SourceStanding or SourceRequest or SourceBreakGlass
            ? account.Source : null;
        var normalised = account with { Source = source };
        // Until is cleared for standing and unknown sources, so an end instant appears only on
        // request and break-glass accounts.
        return RestsOnGrantsAlone(normalised) ? normalised : normalised with { Until = null };
    }

    /// <summary>A name, cleaned at the boundary of the plain-text domain before it is shown.</summary>
    internal static string Display(string text)
    {
        return Clean(text);
    }

    /// <summary>The one caller that does not substitute a dash: an empty value stays empty, because a
    /// dash there would be read as the value rather than as a name for one.</summary>
    internal static string DisplayOrEmpty(string text)
    {
        return CleanOrEmpty(text);
    }

    /// <summary>A row's number across runs: the first four bytes of the SHA-256 of the guid, reduced to
    /// 1..2147483647. The guid survives a rename and a move, so the number does too.</summary>
    public static int StableId(Guid serverId)
    {
        // The first four bytes are read in machine byte order, not in network order.
        return Positive(BitConverter.ToInt32(SHA256.HashData(serverId.ToByteArray()), 0));
    }

    /// <summary>Every guid gets the number its hash gives it, and a number already issued is bumped to
    /// the next free one in order of the guid rather than in order of arrival: the result never depends
    /// on the order the catalog lists the rows. <paramref name="hash"/> is <see cref="StableId"/> in
    /// production; a test can reach the collision path by handing every guid the same number.</summary>
    internal static IReadOnlyDictionary<Guid, int> AssignIds(IEnumerable<Guid> serverIds,
        Func<Guid, int> hash)
    {
        var result = new Dictionary<Guid, int>();
        var taken = new HashSet<int>();
        // Sorting by guid fixes who is bumped on a collision. Distinct keeps a repeated guid from
        // bumping itself.
        foreach (Guid guid in serverIds.Distinct().OrderBy(g => g))
        {
            int id = Positive(hash(guid));
            while (!taken.Add(id))
            {
                // Probe upward and wrap from int.MaxValue to 1, never 0. Example: ids 5 and 6 are
                // taken and a hash gives 5, so this guid gets 7.
                id = id == int.MaxValue ? 1 : id + 1;
            }
            result[guid] = id;
        }
        return result;
    }

    /// <summary>The hash as the client sees it: 1..2147483647.</summary>
    private static int Positive(int value)
    {
        // Clearing the sign bit maps a negative hash into range. Example: -5 gives 2147483643.
        // int.MinValue gives 0, which becomes 1.
        int bits = value & int.MaxValue;
        return bits == 0 ? 1 : bits;
    }

    private static string CleanOrEmpty(string? text)
    {
        string cleaned = Clean(text);
        // A dash here only ever means the text cleaned to nothing. A name that is itself a lone
        // dash also becomes empty.
        return cleaned == EmptyName ? "" : cleaned;
    }

    /// <summary>One plain-text cleaning used by every treatment: dropped characters are removed, the
    /// result is trimmed and clipped, and a name that ends up empty is shown as a dash.</summary>
    private static string Clean(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return EmptyName;
        }
        // Initial capacity is capped at 256, since the result is clipped to 128 anyway.
        var kept = new StringBuilder(Math.Min(text.Length, 256));
        foreach (Rune rune in text.EnumerateRunes())
        {
            if (!PamPlainText.IsDropped(rune))
            {
                kept.Append(rune);
            }
        }
        string result = kept.ToString().Trim();
        if (result.Length > MaxNameLength)
        {
            // Never cut a surrogate pair in half.
            result = result[..(char.IsHighSurrogate(result[MaxNameLength - 1])
                ? MaxNameLength - 1 : MaxNameLength)].TrimEnd();
        }
        return result.Length == 0 ? EmptyName : result;
    }

    private static readonly string EmptyName = "—";
}
