/*
 * Turns access-request values into the localized text the app shows: durations, draft problems,
 * phases, approval progress, the granted period, the status box body and grant-ending warnings.
 * All the wording passes through LocalizationService.T or N, with placeholders filled from the
 * request, account or grant. Times are formatted by PamRequestTree.Clock with an optional zone.
 * Problem and Window reuse Duration, and Status reads the phase from the view at the given
 * instant. No method keeps state.
 */
using System;
using System.Globalization;
using System.Linq;
using TerminalManager.Localization;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services
{
    /// <summary>The access request texts as this app speaks them.</summary>
    public static class PamRequestText
    {
        /// <summary>Days when the chosen period fills them, hours when it fills those, minutes otherwise.
        /// The singular by NUMBER: a duration of one day must not read "1 days".</summary>
        public static string Duration(int minutes)
        {
            // Whole days only: 2880 gives the plural form for 2, while 1500 is over a day but not
            // a multiple of 1440, so it falls through.
            if (minutes >= 1440 && minutes % 1440 == 0) return LocalizationService.N("{0} day|{0} days", minutes / 1440);
            // Whole hours: 120 gives "2 h", and 1500 gives "25 h".
            if (minutes >= 60 && minutes % 60 == 0) return LocalizationService.T("{0} h", minutes / 60);
            // Only lengths above an hour with leftover minutes reach this line: 90 gives "1 h 30
            // min". Anything under 60, zero included, drops to plain minutes.
            if (minutes > 60) return LocalizationService.T("{0} h {1} min", minutes / 60, minutes % 60);
            return LocalizationService.T("{0} min", minutes);
        }

        /// <summary>
        /// Any value not listed, None among them, yields an empty string. The out-of-range text
        /// embeds the account's maximum through Duration, so 480 reads "8 h".
        /// </summary>
        public static string Problem(PamDraftProblem problem, PamRequestableAccount account) => problem switch
        {
            PamDraftProblem.ReasonMissing => LocalizationService.T("A reason is required."),
            PamDraftProblem.ReasonTooLong => LocalizationService.T("The reason must be at most 1000 characters."),
            PamDraftProblem.TicketMissing => LocalizationService.T("Enter the ticket number."),
            PamDraftProblem.TicketTooLong => LocalizationService.T("The ticket number must be at most 64 characters."),
            PamDraftProblem.TicketInvalid => LocalizationService.T("The ticket number is missing or does not match the required format."),
            PamDraftProblem.DurationOutOfRange => LocalizationService.T("The duration must be from 1 minute to {0}.", Duration(account.MaxMinutes)),
            PamDraftProblem.StartNotLater => LocalizationService.T("The start must be later than now."),
            PamDraftProblem.StartTooFar => LocalizationService.T("The start can be at most 7 days ahead."),
            PamDraftProblem.OutsideWindow => LocalizationService.T("The period must lie inside the time this access may be requested for."),
            _ => "",
        };

        /// <summary>The state in which the line lands, for someone who asked.</summary>
        public static string State(PamRequestPhase phase) => phase switch
        {
            PamRequestPhase.Pending => LocalizationService.T("Waiting for approval"),
            PamRequestPhase.Scheduled => LocalizationService.T("Scheduled"),
            PamRequestPhase.Active => LocalizationService.T("Active"),
            PamRequestPhase.Ended => LocalizationService.T("Ended"),
            PamRequestPhase.Denied => LocalizationService.T("Denied"),
            PamRequestPhase.Cancelled => LocalizationService.T("Cancelled"),
            PamRequestPhase.Expired => LocalizationService.T("Expired"),
            PamRequestPhase.Revoked => LocalizationService.T("Revoked"),
            _ => LocalizationService.T("Unknown"),
        };

        /// <summary>The period in words; what has to be read is a time in the viewer's OWN zone, never the gateway's or the server's.</summary>
        public static string Window(PamRequestInfo info, DateTimeOffset now, TimeZoneInfo? zone = null)
        {
            // Without a grant there is no real period yet, so only the requested length is
            // described.
            var window = info.Grant;
            if (window is null) return LocalizationService.T("{0} requested", Duration(info.Minutes));
            var tz = zone ?? TimeZoneInfo.Local;
            // Both ends are converted into the viewer's zone first, so the same-day test below
            // compares the viewer's calendar dates.
            var start = TimeZoneInfo.ConvertTime(window.StartsAt, tz);
            var end = TimeZoneInfo.ConvertTime(window.EndsAt, tz);
            // On one day the end is a bare HH:mm after the start; across days it gets the full
            // Clock form. Clock receives the original instants and the zone argument as passed,
            // not the converted values.
            var upTo = start.Date == end.Date ? end.ToString("HH:mm", CultureInfo.InvariantCulture) : PamRequestTree.Clock(window.EndsAt, now, zone);
            return PamRequestTree.Clock(window.StartsAt, now, zone) + " – " + upTo;
        }

        /// <summary>What the asker can answer to, in their own words.</summary>
        public static string Answers(PamRequestInfo info, PamRequestPhase phase) => phase switch
        {
            PamRequestPhase.Pending => info.Quorum is { } q ? LocalizationService.T("{0} of {1} approved", info.Approvals, q) : LocalizationService.T("Waiting"),
            PamRequestPhase.Scheduled or PamRequestPhase.Active or PamRequestPhase.Ended => LocalizationService.T("Approved"),
            PamRequestPhase.Denied => LocalizationService.T("Denied"),
            PamRequestPhase.Revoked => LocalizationService.T("Revoked"),
            _ => "",
        };

        /// <summary>The body of the status box. <paramref name="zone"/> is the viewer's; the own one is the test seam.</summary>
        public static string Status(PamRequestView view, DateTimeOffset now, TimeZoneInfo? zone = null)
        {
            var info = view.Info;
            // The phase is derived for the given instant, so the same view can yield different
            // text as now moves.
            var phase = view.PhaseAt(now);
            // A view carrying a LostCode in a still-open phase gets no live status and points the
            // person to the request list instead; later phases are still described normally.
            if (view.LostCode is not null && phase is PamRequestPhase.Pending or PamRequestPhase.Scheduled)
                return LocalizationService.T("The status is no longer updated. Open My access requests to see it.");
            switch (phase)
            {
                case PamRequestPhase.Pending:
                    var pending = PamRequestTree.Clock(info.ExpiresAt, now, zone);
                    // With a quorum the line shows progress, such as 1 of 2 approved, before the
                    // expiry; without one, only the expiry.
                    var line = info.Quorum is { } need
                        ? LocalizationService.T("Waiting for approval · {0} of {1} approved · expires {2}", info.Approvals, need, pending)
                        : LocalizationService.T("Waiting for approval · expires {0}", pending);
                    // The gateway note is appended only to the pending line, and only while the
                    // view is retrying.
                    return view.Retrying ? line + " · " + LocalizationService.T("cannot reach the gateway, trying again") : line;
                case PamRequestPhase.Scheduled:
                    // The null-forgiving Grant access relies on a scheduled request always
                    // carrying a grant; the start is shown.
                    return LocalizationService.T("Approved · starts {0}", PamRequestTree.Clock(info.Grant!.StartsAt, now, zone));
                case PamRequestPhase.Active:
                    // For an active grant the end is shown instead, with the same reliance on
                    // Grant being present.
                    return LocalizationService.T("Approved · active until {0}", PamRequestTree.Clock(info.Grant!.EndsAt, now, zone));
                case PamRequestPhase.Ended:
                    return LocalizationService.T("This access has ended.");
                case PamRequestPhase.Denied:
                    return LocalizationService.T("The request was denied.");
                case PamRequestPhase.Cancelled:
                    return LocalizationService.T("The request was cancelled.");
                case PamRequestPhase.Expired:
                    return LocalizationService.T("Nobody answered in time; the request expired.");
                case PamRequestPhase.Revoked:
                    return LocalizationService.T("The access was revoked.");
                // Any phase not listed above falls here rather than throwing.
                default:
                    return LocalizationService.T("The state of this request is not known to this app.");
            }
        }

        /// <summary>The approaching end of a grant the person holds, for the bar's warning.</summary>
        public static string GrantEnding(PamGrantEnd end, TimeZoneInfo? zone = null)
            => end.BreakGlass
                ? LocalizationService.T("Your emergency access to {0} as {1} ends at {2}. It cannot be extended.", end.Server, end.Account, PamRequestTree.Clock(end.Until, end.Until, zone))
                : LocalizationService.T("Your access to {0} as {1} ends at {2}. Extend it in My access requests.", end.Server, end.Account, PamRequestTree.Clock(end.Until, end.Until, zone));

        /// <summary>After the end arrived; the same wording the notification gets, so the bar and the bubble say it together.</summary>
        public static string AccessEnded(string server, string account)
            => LocalizationService.T("Your access to {0} as {1} has ended.", server, account);
    }
}
