using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using ZaltaRix.Rdp;

namespace TerminalManager.Controls.ClipboardFiles;

/// <summary>
/// Flattens a copied local file set into the RDP transfer layout — the flattening the
/// DLL's <see cref="IRenlaNiaFileObject"/> contract expects. Pure, synchronous, no Windows
/// dependencies, so the WSL suite covers it directly.
/// 
/// Names are relative to the parent of each copied root ("Folder\sub\file.txt").
/// </summary>
public static class LocalFileEnumerator
{
    /// <summary>
    /// The per-transfer entry cap — kept here because the transfer side would otherwise allocate the
    /// whole enumerated set (one entry per file, each with its own name array) on the clipboard owner
    /// thread before the library's cap could measure it. A workspace copy is easily 10^5+ entries; the
    /// cap is generous for deliberate use and bounds a mistake.
    /// </summary>
    public const int MaxEntries = 65536;

    /// <summary>
    /// Enumerates copied items (full paths of files or directories) into a transfer entry set.
    /// </summary>
    /// <exception cref="InvalidDataException">A copied item has no parent directory to build relative
    /// names from.</exception>
    public static RenlaNiaFileEntry[] Enumerate(IEnumerable<string> paths) => Enumerate(paths, MaxEntries);

    /// <param name="maxEntries">The cap, parameterised so the tests can exercise it without staging
    /// <see cref="MaxEntries"/> real files.</param>
    internal static RenlaNiaFileEntry[] Enumerate(IEnumerable<string> paths, int maxEntries)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var nodes = new List<LocalListedNode>();
        foreach (var root in paths)
        {
            // A root that ResolveRoot yields nothing for is skipped without error; an empty or
            // fully skipped input returns an empty array.
            if (LocalFileOpen.ResolveRoot(Path.GetFullPath(root)) is not { } path) continue;
            // GetDirectoryName gives null for a volume root such as "C:\", so copying a whole
            // drive throws rather than producing names with no folder part.
            var parent = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(parent))
            {
                throw new InvalidDataException($"'{path}' has no parent directory to build relative names from");
            }
            // All roots list into one shared node list, and that list becomes the entry array in
            // the same order.
            LocalFileOpen.ListRoot(path, maxEntries, nodes, true);
        }

        var entries = new List<RenlaNiaFileEntry>(nodes.Count);
        var identities = new List<LocalEntryId?>(nodes.Count);
        foreach (var node in nodes)
        {
            entries.Add(new RenlaNiaFileEntry
            {
                Name = node.RelativeName,
                Size = node.Size,
                Attributes = node.Attributes,
                WriteTime = unchecked((ulong)node.WriteTime)
            });
            // Same index as the entry just added; IdentitiesOf depends on this one-to-one pairing
            // by position.
            identities.Add(node.Id);
        }

        var transferEntries = entries.ToArray();
        // Keyed by this array instance: a copy, or a new array with equal contents, finds no
        // identities.
        Identities.AddOrUpdate(transferEntries, identities.ToArray());
        return transferEntries;
    }

    /// <summary>
    /// The source identity array <see cref="Enumerate"/> runs with, parallel to the entry array it
    /// returned: keying this table on the entry ARRAY keeps the pairing position-preserving, and it
    /// lives exactly as long as the array it describes (weak key).
    /// </summary>
    internal static LocalEntryId?[]? IdentitiesOf(RenlaNiaFileEntry[] entries) =>
        Identities.TryGetValue(entries, out var ids) ? ids : null;

    /// <summary>
    /// An entry goes away with its key array, so the table never keeps a transfer set alive on its
    /// own.
    /// </summary>
    private static readonly ConditionalWeakTable<RenlaNiaFileEntry[], LocalEntryId?[]> Identities = new();
}

/// <summary>
/// A local filesystem object's identity as the order-time re-check compares it across renames of a
/// held descriptor: volume + low + high in Linux <c>stat</c> (128-bit fsid on ZFS&amp;co where high
/// is the fsid, high 0 elsewhere), volume + id low/high (128-bit id; <c>IdLowPart</c> is
/// ReFS-unreliable by documentation) in Windows by-handle info.
/// 
/// <see cref="FromStat"/> marks a LINUX fstat identity that originated 32-bit and may be
/// <c>dev_t</c>-masked relative to the listing volume: matching compares the low 32 bits of the volume
/// there instead of full volume equality. Every other identity compares with exact equality.
/// </summary>
internal readonly record struct LocalEntryId(ulong Volume, ulong Low, ulong High, bool FromStat = false)
{
    /// <summary>Stat-originated identity for tests and call sites that need it explicitly.</summary>
    internal static LocalEntryId OfStat(ulong dev, ulong ino, ulong high = 0) => new(dev, ino, high, FromStat: true);

    /// <summary>
    /// Only the argument's volume is masked: a listed volume 0x5 matches an actual 0x3_00000005,
    /// but a listed 0x3_00000005 does not match an actual 0x5. Low and High always have to be
    /// equal.
    /// </summary>
    internal bool Matches(LocalEntryId actual) =>
        FromStat
            ? Low == actual.Low && High == actual.High && (Volume == actual.Volume || Volume == (actual.Volume & 0xFFFFFFFFUL))
            : this == actual;
}

/// <summary>
/// One source root of a transfer: <c>Ids</c> parallels <c>Below</c> with each name's identity as listed.
/// </summary>
internal sealed record LocalTarget(string Root, string[] Below, LocalEntryId?[]? Ids);

/// <summary>
/// A listed filesystem object.
/// </summary>
internal sealed record LocalListedNode(string FullPath, string RelativeName, bool IsDirectory, ulong Size, uint Attributes, long WriteTime, LocalEntryId? Id, int ParentIndex);
