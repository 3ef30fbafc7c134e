/*
 * Decides whether a connection counts as recent and phrases how long ago it was, with both times
 * made UTC through LastUsedText.AsUtc. Ago steps from minutes to hours to calendar days in the
 * given zone, and shows a plain date after a week.
 */
using System;
using System.Globalization;

namespace TerminalManager.Models;

/// <summary>
/// What counts as recently used: last connected within the window.
/// </summary>
public static class RecentRule
{
    public static readonly TimeSpan Window = TimeSpan.FromDays(7);

    /// <summary>
    /// The boundary is inclusive: a time exactly seven days back still counts, and a null time
    /// never does.
    /// </summary>
    public static bool IsRecent(DateTime? atUtc, DateTime nowUtc)
        => atUtc is { } at && LastUsedText.AsUtc(at) >= LastUsedText.AsUtc(nowUtc) - Window;

    /// <summary>
    /// "3 h ago" / "yesterday" / "4 d ago". Beyond the week the local date is shown.
    /// </summary>
    public static string Ago(DateTime? atUtc, DateTime nowUtc, TimeZoneInfo zone)
    {
        if (atUtc is not { } at)
        {
            return "";
        }

        var then = LastUsedText.AsUtc(at);
        var now = LastUsedText.AsUtc(nowUtc);
        var since = now - then;

        // A future time makes since negative, so it also reads "just now".
        if (since < TimeSpan.FromMinutes(1))
        {
            return Localization.LocalizationService.T("just now");
        }

        if (since < TimeSpan.FromHours(1))
        {
            return Localization.LocalizationService.T("{0} min ago", (int)since.TotalMinutes);
        }

        var localThen = TimeZoneInfo.ConvertTimeFromUtc(then, zone);
        // Days count local calendar dates, not 24-hour spans: 02:00 to 01:00 the next day is 23
        // hours and reads "yesterday".
        var days = (TimeZoneInfo.ConvertTimeFromUtc(now, zone).Date - localThen.Date).Days;

        if (days == 0)
        {
            return Localization.LocalizationService.T("{0} h ago", (int)since.TotalHours);
        }

        if (days == 1)
        {
            return Localization.LocalizationService.T("yesterday");
        }

        if (days < 7)
        {
            return Localization.LocalizationService.T("{0} d ago", days);
        }

        // Reached at seven or more calendar days.
        return localThen.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    }
}
