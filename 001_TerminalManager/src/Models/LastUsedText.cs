/*
 * Formats a last-used UTC time and user name as localized text in a chosen time zone with its GMT
 * offset. It also decides whether a timestamp from an answer should replace the one held. AsUtc
 * puts every time on one clock before any comparison.
 */
using System;
using System.Globalization;

namespace TerminalManager.Models;

public static class LastUsedText
{
    public static string Format(DateTime? atUtc, string by, TimeZoneInfo zone)
    {
        if (atUtc is not { } at)
        {
            return Localization.LocalizationService.T("Never");
        }

        var utc = AsUtc(at);
        var local = TimeZoneInfo.ConvertTimeFromUtc(utc, zone);
        // The offset is taken at the UTC instant, so daylight saving for that date applies; e.g.
        // an offset of +02:00 gives "GMT+2".
        var stamp = local.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) + " " + Offset(zone.GetUtcOffset(utc));

        return string.IsNullOrWhiteSpace(by)
            ? Localization.LocalizationService.T("at {0}", stamp)
            : Localization.LocalizationService.T("by {0}, at {1}", by.Trim(), stamp);
    }

    /// <summary>
    /// An Unspecified time is taken to be UTC already and only relabelled; only a Local time is
    /// converted.
    /// </summary>
    public static DateTime AsUtc(this DateTime at) =>
        at.Kind == DateTimeKind.Local ? at.ToUniversalTime() : DateTime.SpecifyKind(at, DateTimeKind.Utc);

    /// <summary>
    /// True when nothing is held yet, when the held time still equals the guess sent out, or when
    /// the answer is not older than the held time.
    /// </summary>
    public static bool AnswerApplies(DateTime? held, DateTime? guess, DateTime answer)
    {
        if (held is not { } mine)
        {
            return true;
        }

        if (guess is { } g && AsUtc(mine) == AsUtc(g))
        {
            return true;
        }

        return AsUtc(mine) <= AsUtc(answer);
    }

    public static string Offset(TimeSpan offset)
    {
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        var magnitude = offset.Duration();
        // Hours are truncated and minutes added only when present; 5:30 gives "GMT+5:30" and -3:00
        // gives "GMT-3".
        var hours = ((int)magnitude.TotalHours).ToString(CultureInfo.InvariantCulture);
        return magnitude.Minutes == 0
            ? "GMT" + sign + hours
            : $"GMT{sign}{hours}:{magnitude.Minutes:00}";
    }
}
