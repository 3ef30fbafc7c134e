using System;
using System.IO;
using System.Security.Cryptography;
using TerminalManager.Localization;

namespace TerminalManager.Services
{
    /// <summary>
    /// Settings writes whose failure must not end the work that asked for them: a save of a
    /// whole settings object, a single setting written quietly, or any settings action whose
    /// failure is logged (quietly) or told to the user (notice). The failures caught are the
    /// ones of <see cref="SettingsWrite.TryUpdate"/>: settings.json unreadable this session, or
    /// the write failing on the disk or in the protection of its secrets.
    /// </summary>
    internal static class SettingsWriteFailures
    {
        /// <summary>Saves <paramref name="settings"/> into <paramref name="profileDir"/>; on failure puts the UI back and tells the user.</summary>
        internal static bool TrySave(AppSettings settings, string profileDir, string title, Action? putBack = null) =>
            Run(() =>
            {
                SettingsService.ThrowIfUnreadable();
                SettingsService.Save(settings, profileDir);
            }, title, putBack, quiet: null);

        /// <summary>Writes one setting; a failure is only logged.</summary>
        internal static bool TryUpdateQuiet(Action<AppSettings> mutate, string what) =>
            Run(() =>
            {
                SettingsService.ThrowIfUnreadable();
                SettingsService.Update(mutate);
            }, "Settings", null, quiet: what);

        /// <summary>Runs a settings action; a failure is only logged.</summary>
        internal static bool TryQuiet(Action action, string what) => Run(action, "Settings", null, quiet: what);

        /// <summary>Runs a settings action; a failure is told to the user under <paramref name="title"/>.</summary>
        internal static bool TryNotice(Action action, string title) => Run(action, title, null, quiet: null);

        private static bool Run(Action action, string title, Action? putBack, string? quiet)
        {
            string message;
            try
            {
                action();
                return true;
            }
            catch (SettingsUnreadableException ex)
            {
                AppLog.Write("settings", quiet != null
                    ? $"{quiet} was not saved: settings.json could not be read this session"
                    : "a setting was not saved: settings.json could not be read this session");
                message = SettingsUnreadable.Text(ex.File, ex.Backup);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
                AppLog.Write("settings", quiet != null
                    ? $"{quiet} was not saved: {ex.GetType().Name}: {ex.Message}"
                    : $"saving the settings failed: {ex.GetType().Name}: {ex.Message}");
                message = LocalizationService.T("Could not save: {0}", ex.Message);
            }
            putBack?.Invoke();
            if (quiet == null)
            {
                try { SettingsWrite.Notice(message, LocalizationService.T(title)); }
                catch (Exception noticeEx) { AppLog.Write("settings", $"the notice could not be shown: {noticeEx.GetType().Name}"); }
            }
            return false;
        }
    }
}
