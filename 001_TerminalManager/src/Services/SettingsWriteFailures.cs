using System.IO;
using System.Security.Cryptography;
using TerminalManager.Localization;

namespace TerminalManager.Services;

/// <summary>
/// Settings writes that may fail (an unreadable settings.json this session, a locked or full
/// disk, protection unavailable): each form logs the failure, and the noisy ones also tell the
/// user and put back what the caller changed. None of them throws for those failures.
/// </summary>
public static class SettingsWriteFailures
{
    /// <summary>
    /// Saves <paramref name="settings"/> into the profile folder they were loaded from
    /// (<paramref name="profileDir"/>, as given by SettingsService.Load(out ...)). On failure
    /// runs <paramref name="putBack"/>, tells the user under <paramref name="title"/> and
    /// returns false.
    /// </summary>
    public static bool TrySave(AppSettings settings, string? profileDir, string title, Action? putBack = null)
    {
        return Try(() =>
        {
            SettingsService.ThrowIfUnreadable();
            if (string.IsNullOrEmpty(profileDir))
                SettingsService.Save(settings);
            else
                SettingsService.Save(settings, profileDir);
        }, title, putBack, quiet: false, "saving the settings");
    }

    /// <summary>Runs a settings change through SettingsService.Update; a failure is only logged.</summary>
    public static bool TryUpdateQuiet(Action<AppSettings> mutate, string what) =>
        Try(() =>
        {
            SettingsService.ThrowIfUnreadable();
            SettingsService.Update(mutate);
        }, "Settings", null, quiet: true, what);

    /// <summary>Runs a write that touches the settings; a failure is only logged.</summary>
    public static bool TryQuiet(Action write, string what) =>
        Try(write, "Settings", null, quiet: true, what);

    /// <summary>Runs a write that touches the settings; a failure is logged and shown to the user.</summary>
    public static bool TryNotice(Action write, string title) =>
        Try(write, title, null, quiet: false, "a settings write");

    private static bool Try(Action write, string title, Action? putBack, bool quiet, string what)
    {
        try
        {
            write();
            return true;
        }
        catch (Exception ex) when (ex is SettingsUnreadableException or IOException
            or UnauthorizedAccessException or CryptographicException)
        {
            AppLog.Write("settings", $"{what} was not saved: {ex.GetType().Name}: {ex.Message}");
            putBack?.Invoke();
            if (quiet)
                return false;
            try
            {
                var message = ex is SettingsUnreadableException unreadable
                    ? SettingsUnreadable.Text(unreadable)
                    : LocalizationService.T("Could not save: {0}", ex.Message);
                SettingsWrite.Notice(message, LocalizationService.T(title));
            }
            catch (Exception noticeEx)
            {
                AppLog.Write("settings", $"the notice could not be shown: {noticeEx.GetType().Name}");
            }
            return false;
        }
    }
}
