using TerminalManager.Localization;
using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>
/// The naming rules for connection and credential folders. A path is a list of levels joined by
/// a backslash; it is stored trimmed, with empty levels dropped. Two paths name the same folder
/// when their stored forms differ only in case. Messages are plain English; <see cref="Text"/>
/// turns one into the text shown.
/// </summary>
public static class FolderNameRules
{
    /// <summary>The stored form of a folder path: levels trimmed, empty levels dropped.</summary>
    public static string Stored(string? path) => AppUser.NormalizePath(path);

    /// <summary>Whether both paths name the same folder (stored forms, case ignored).</summary>
    public static bool SameFolder(string? a, string? b)
        => string.Equals(Stored(a), Stored(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>The message for the first level of <paramref name="path"/> that breaks the rules, or null.</summary>
    private static string? Problem(string? path)
    {
        foreach (var level in (path ?? "").Split('\\'))
        {
            var name = level.Trim(AppUser.PathTrim);
            if (name == "*")
                return "A folder cannot be named \"*\".";
            if (name.Any(char.IsControl))
                return "A folder name cannot contain control characters.";
        }
        return null;
    }

    /// <summary>Whether every level of <paramref name="path"/> keeps the rules.</summary>
    public static bool Usable(string? path) => Problem(path) is null;

    /// <summary>Refuses a path that a new folder may not take.</summary>
    public static void AssertNewPath(string? path)
    {
        if (Problem(path) is { } message)
            throw new InvalidOperationException(Text(message));
    }

    /// <summary>
    /// Refuses moving a row from <paramref name="oldFolder"/> into <paramref name="newFolder"/>
    /// when the new folder breaks the rules. A row that stays in its stored folder keeps it.
    /// </summary>
    public static void AssertRowFolderFits(string? oldFolder, string? newFolder)
    {
        if (oldFolder != null && SameFolder(oldFolder, newFolder)) return;
        AssertNewPath(newFolder);
    }

    /// <summary>
    /// Refuses renaming <paramref name="oldPath"/> to <paramref name="newPath"/> when any of the
    /// renamed folders (<paramref name="affected"/>: the folder and those below it) would break the rules.
    /// </summary>
    public static void AssertRenameFits(string oldPath, string newPath, IEnumerable<string> affected)
    {
        AssertNewPath(newPath);
        var oldStored = Stored(oldPath);
        foreach (var path in affected)
        {
            var stored = Stored(path);
            var rest = stored.Length > oldStored.Length ? stored[oldStored.Length..] : "";
            AssertNewPath(Stored(newPath) + rest);
        }
    }

    /// <summary>Refuses an import when any folder it names breaks the rules.</summary>
    public static void AssertImportPaths(IEnumerable<string?> paths)
    {
        foreach (var path in paths)
            if (!string.IsNullOrEmpty(path))
                AssertNewPath(path);
    }

    /// <summary>
    /// Checks one typed folder level (the folder dialog's name box): the trimmed name, or null
    /// with the message when it is empty, holds a backslash or breaks the rules.
    /// </summary>
    public static (string? Name, string Error) TypedLevel(string? text)
    {
        var name = (text ?? "").Trim(AppUser.PathTrim);
        if (name.Length == 0)
            return (null, "Folder name is required.");
        if (name.Contains('\\'))
            return (null, "A folder name cannot contain \"\\\".");
        return Problem(name) is { } message ? (null, message) : (name, "");
    }

    /// <summary>The text shown for one of these messages.</summary>
    public static string Text(string message) => LocalizationService.T(message);
}
