using System;
using System.Collections.Generic;
using System.Linq;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services
{
    /// <summary>
    /// One warning target: the account's access on a server and when it lapses. Record equality
    /// over all fields is what lets a shown set recognise an end already announced.
    /// </summary>
    public sealed record PamGrantEnd(Guid ServerId, Guid AccountId, string Server, string Account, DateTimeOffset Until, bool BreakGlass = false);

    /// <summary>Deciding, as a pure function, whether the bar warns that an approved grant is about to end.</summary>
    public static class PamGrantWarning
    {
        /// <summary>Five minutes before the end.</summary>
        public static readonly TimeSpan Lead = TimeSpan.FromMinutes(5);

        /// <summary>How long after a scheduled start it counts as begun.</summary>
        public static readonly TimeSpan StartReadDelay = TimeSpan.FromSeconds(3);

        /// <summary>All ends still ahead, soonest first, then by server name.</summary>
        public static IReadOnlyList<PamGrantEnd> Ends(PamGateway.PamTree tree, DateTimeOffset now)
        {
            // Ordering here fixes the order of the announced subset returned by Next, which walks
            // this list as given.
            var ends = new List<PamGrantEnd>();
            ends.AddRange(
                (from r in tree.Rows
                 from a in r.Accounts
                 where PamCatalogMapper.RestsOnGrantsAlone(a) && a.Until is { } u && u > now
                 select new PamGrantEnd(r.ServerId, a.Id, r.Name, a.Name, a.Until!.Value, a.Source == "breakglass"))
                .OrderBy(e => e.Until).ThenBy(e => e.Server, StringComparer.Ordinal));
            return [.. ends];
        }

        /// <summary>The subset to announce now, and when the soonest the rest fall due is. Pure: the clock and what was already shown are inputs. The
        /// lead is measured against the end, and nothing is announced after it.</summary>
        public static (IReadOnlyList<PamGrantEnd> Shown, DateTimeOffset? Next) Next(
            IReadOnlyList<PamGrantEnd> ends, ISet<PamGrantEnd> shown, DateTimeOffset now)
        {
            var due = new List<PamGrantEnd>();
            DateTimeOffset? next = null;
            foreach (var e in ends)
            {
                // Already announced, or already over: an end is never announced once it has
                // passed, even if the lead was missed.
                if (shown.Contains(e) || e.Until <= now) continue;
                var at = e.Until - Lead;
                // Inside the lead window, so it is announced now. For an end at 10:00 the lead
                // starts at 9:55; at 9:57 it is due.
                if (at <= now) { due.Add(e); continue; }
                // Keeps only the earliest lead start among the rest, so Next is when the caller
                // should look again; null when nothing is left to wait for.
                if (next is { } n && at >= n) continue;
                next = at;
            }
            return (due, next);
        }

        /// <summary>True when any access in the tree that rests on grants alone has lapsed.</summary>
        public static bool Lapsed(PamGateway.PamTree tree, DateTimeOffset now)
            => tree.Rows.Any(r => r.Accounts.Any(a => PamCatalogMapper.RestsOnGrantsAlone(a) && a.Until is { } u && u <= now));

        /// <summary>The distinct instants at which this person's approved, not yet begun requests are due to start.</summary>
        public static IEnumerable<DateTimeOffset> StartsAhead(IEnumerable<PamRequestInfo> mine, DateTimeOffset now)
            => mine.Where(r => r.Grant is not null && PamRequests.PhaseOf(r, now) == PamRequestPhase.Scheduled)
                   .Select(r => r.Grant!.StartsAt).Distinct();

        /// <summary>The scheduled starts at least <see cref="StartReadDelay"/> past, soonest first.</summary>
        public static IReadOnlyList<DateTimeOffset> StartsBegun(IEnumerable<DateTimeOffset> ahead, DateTimeOffset now)
            => [.. ahead.Where(s => s + StartReadDelay <= now).OrderBy(s => s)];

        /// <summary>True when the account is gone from the row, or its access rests on grants alone and lapses within <see cref="EndSlack"/>.</summary>
        public static bool AccessEnded(PamGateway.PamTreeRow? row, Guid accountId, DateTimeOffset now)
        {
            // A missing row or a missing account both count as ended, so a server dropped from the
            // tree ends its access too.
            var account = row?.Accounts.FirstOrDefault(a => a.Id == accountId);
            // With the 30-second slack, an access lapsing at 10:00:00 counts as ended from
            // 9:59:30.
            return account is null || (PamCatalogMapper.RestsOnGrantsAlone(account) && account.Until is { } u && u <= now + EndSlack);
        }

        /// <summary>How close to its lapse an access already counts as ended.</summary>
        public static readonly TimeSpan EndSlack = TimeSpan.FromSeconds(30);
    }
}
