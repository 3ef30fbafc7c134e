using System.Collections.Generic;
using System.IO;
using ZaltaRix.Rdp;

namespace TerminalManager.Controls.ClipboardFiles;

/// <summary>
/// Checks a file list the remote put on its clipboard before it is offered to the local shell: every
/// name must stay below the folder it is pasted into.
/// </summary>
public static class RemoteFileList
{
    /// <summary>Longest relative path a FILEDESCRIPTORW record holds, terminator included.</summary>
    private const int MaxPathChars = 260;

    /// <summary>
    /// The entries as nodes in the remote's order.
    /// </summary>
    /// <exception cref="InvalidDataException">An entry is empty, rooted, climbs out with "..",
    /// holds a NUL, or is 260 characters or longer.</exception>
    public static IReadOnlyList<RemoteFileNode> Validate(RenlaNiaFileEntry[] entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var nodes = new List<RemoteFileNode>(entries.Length);
        for (int i = 0; i < entries.Length; i++)
        {
            var name = entries[i].Name ?? "";
            if (name.Length == 0)
                throw new InvalidDataException($"entry {i} has no name");
            if (name.Contains('\0'))
                throw new InvalidDataException($"entry {i} ('{name.TrimEnd('\0')}') has no terminator or holds a NUL");
            if (name.Length >= MaxPathChars)
                throw new InvalidDataException($"entry {i} is {name.Length} characters long, at or over the {MaxPathChars}-character limit");
            if (name[0] is '\\' or '/' || (name.Length > 1 && name[1] == ':'))
                throw new InvalidDataException($"entry {i} ('{name}') is a rooted path");
            foreach (var part in name.Split('\\', '/'))
                if (part == "..")
                    throw new InvalidDataException($"entry {i} ('{name}') climbs out of its folder");
            nodes.Add(new RemoteFileNode(i, name, entries[i].IsDirectory, entries[i].Size, entries[i].WriteTime));
        }
        return nodes;
    }
}
