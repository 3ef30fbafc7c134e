using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace TerminalManager.Services;

/// <summary>
/// Clearing the web browser's saved data: browsing history, cookies and the other
/// things WebView2 keeps for a profile.
/// </summary>
/// <remarks>
/// Keeps a registry of the live cores so each loaded profile can be cleared at once;
/// a profile that is not loaded clears itself the next time a browser uses it.
/// </remarks>
public static class WebBrowserData
{
    private static readonly object Gate = new();
    private static readonly List<CoreWebView2> Live = new();

    public static void Register(CoreWebView2 core)
    {
        // The Contains check keeps a second Register from adding a duplicate, which one Unregister
        // would not remove.
        lock (Gate) if (!Live.Contains(core)) Live.Add(core);
    }

    public static void Unregister(CoreWebView2 core) { lock (Gate) Live.Remove(core); }

    /// <summary>
    /// Clears every LOADED profile directly and records the request, so a profile that
    /// is not loaded at the moment — no live tab on it — clears itself the first time a
    /// browser uses it (see <see cref="ApplyPendingClearAsync"/>).
    /// </summary>
    public static async Task ClearAllAsync()
    {
        var now = DateTime.UtcNow;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RequestPath)!);
            // The request is recorded before the loaded profiles are cleared, so a profile that
            // loads during this pass still finds it.
            File.WriteAllText(RequestPath, now.Ticks.ToString());
        }
        catch { }

        List<CoreWebView2> snapshot;
        // The list is copied under the lock, and the awaits run outside it.
        lock (Gate) snapshot = Live.ToList();

        var cleared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var core in snapshot)
        {
            try
            {
                var folder = core.Environment.UserDataFolder;
                // Several cores can share one user data folder; each folder is cleared once per
                // pass.
                if (!cleared.Add(folder)) continue; // same profile, already cleared this pass
                await core.Profile.ClearBrowsingDataAsync();
                // The marker is stamped with the request time, so ApplyPendingClearAsync finds
                // done >= requested and does not clear again.
                File.WriteAllText(MarkerOf(folder), now.Ticks.ToString());
            }
            catch { } // disposed since snapshot — it clears itself when a browser loads it next
        }
    }

    private static string RequestPath =>
        RealProfileGuard.Check(ProfilePaths.In("web_clear_requested.txt"));

    private static string MarkerOf(string userDataFolder) =>
        Path.Combine(userDataFolder, "fennenex_cleared.txt");

    /// <summary>
    /// Clears the profile of <paramref name="core"/> when a clear was requested by
    /// <see cref="ClearAllAsync"/> after the profile was last cleared.
    /// </summary>
    public static async Task ApplyPendingClearAsync(CoreWebView2 core)
    {
        try
        {
            if (!File.Exists(RequestPath) ||
                !long.TryParse(File.ReadAllText(RequestPath).Trim(), out var requested)) return;

            var marker = MarkerOf(core.Environment.UserDataFolder);
            // A missing or unreadable marker means the profile is cleared.
            if (File.Exists(marker) && long.TryParse(File.ReadAllText(marker).Trim(), out var done) && done >= requested)
                return;

            await core.Profile.ClearBrowsingDataAsync();
            // The request time is written, not the current time, so any later request (with larger
            // ticks) still triggers a clear.
            File.WriteAllText(marker, requested.ToString());
        }
        catch { }
    }

    /// <summary>
    /// Forgets every remembered untrusted HTTPS response, without a page load: the
    /// remembered exceptions are forgotten and every live core clears its certificate
    /// error actions.
    /// </summary>
    public static async Task ForgetCertificateExceptionsAsync()
    {
        WebTabRules.WebCertExceptions.Forget();
        List<CoreWebView2> snapshot;
        lock (Gate) snapshot = Live.ToList();
        foreach (var core in snapshot)
        {
            try { await core.ClearServerCertificateErrorActionsAsync(); }
            catch { } // disposed since the snapshot: nothing left to clear
        }
    }
}
