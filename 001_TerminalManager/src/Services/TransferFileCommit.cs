using TerminalManager.Localization;

namespace TerminalManager.Services;

/// <summary>
/// Puts a finished staging copy in the place of its target, so a target is only ever replaced by a
/// complete copy. A folder in the target's place is replaced only with the user's consent; until
/// the copy is in, the old target is kept aside and comes back if anything fails.
/// </summary>
public static class TransferFileCommit
{
    public static void ReplaceFromStaging(string staging, string target, bool replaceFolder)
    {
        bool targetIsFolder = Directory.Exists(target);
        if (targetIsFolder && !replaceFolder)
            throw new IOException(LocalizationService.T("\"{0}\" is a folder. A file is not put in its place; nothing was changed.", target));
        bool stagingIsFolder = Directory.Exists(staging);
        if (!targetIsFolder && !File.Exists(target))
        {
            Move(staging, target, stagingIsFolder);
            return;
        }
        if (!targetIsFolder && !stagingIsFolder)
        {
            File.Move(staging, target, overwrite: true);
            return;
        }
        var aside = target + ".replaced-" + Guid.NewGuid().ToString("N")[..8];
        Move(target, aside, targetIsFolder);
        try { Move(staging, target, stagingIsFolder); }
        catch
        {
            Move(aside, target, targetIsFolder);
            throw;
        }
        try
        {
            if (targetIsFolder) Directory.Delete(aside, recursive: true);
            else File.Delete(aside);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Write("files", $"The replaced copy {aside} could not be removed: {ex.Message}");
        }
    }

    private static void Move(string from, string to, bool folder)
    {
        if (folder) Directory.Move(from, to);
        else File.Move(from, to);
    }
}
