/*
 * Works out which colour a folder shows and whether it may be coloured. A folder shows its own
 * valid stored colour, or else the nearest ancestor's colour, which is reported together with that
 * ancestor's path.
 */
using System.Windows;

namespace TerminalManager.Models;

public sealed record FolderColorInfo(string Own, string Inherited, string InheritedFrom)
{
    public string Shown => Own ?? Inherited;
}

public static class FolderColorPolicy
{
    /// <summary>
    /// Colouring is offered only when pamGateway is false, editing is allowed and the normalized
    /// path is not empty.
    /// </summary>
    public static bool Offered(bool pamGateway, bool canEdit, string folderPath)
        => !pamGateway && canEdit && AppUser.NormalizePath(folderPath).Length > 0;

    public static FolderColorInfo Describe(System.Collections.Generic.IReadOnlyDictionary<string, string> colors, string folderPath)
    {
        string path = AppUser.NormalizePath(folderPath);
        if (colors == null || colors.Count == 0 || path.Length == 0)
        {
            return new FolderColorInfo(null, null, null);
        }

        string own = colors.TryGetValue(path, out string stored) && ConnectionMarks.IsColor(stored) ? stored : null;

        // The ancestor search runs even when the folder has its own colour, so Inherited shows the
        // colour beneath it. Example: "A\B" with only "A" set to blue gives own null, inherited
        // blue, from "A".
        string candidate = path;
        while (true)
        {
            int cut = candidate.LastIndexOf('\\');
            if (cut <= 0)
            {
                return new FolderColorInfo(own, null, null);
            }

            candidate = candidate[..cut];
            if (colors.TryGetValue(candidate, out string color) && ConnectionMarks.IsColor(color))
            {
                return new FolderColorInfo(own, color, candidate);
            }
        }
    }
}
