using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services;

/// <summary>
/// The root block of the tree's first page: the servers waiting for filing or
/// approval, read out of the requestable listing. One pass, decided here, so
/// the terminal list and the Vault tree cannot quite read the same catalogue
/// two different ways.
/// </summary>
public static class PamRequestTree
{
    /// <summary>
    /// The root pseudo-group's path. The control character keeps it away from
    /// any real group name, so an AD group called like the root cannot merge
    /// into it.
    /// </summary>
    public const string RootPath = "\u0001On request";

    /// <summary>
    /// The requestable servers this user still cannot open, each with the state
    /// of a request for it (waiting, approved and starting later, or none),
    /// ordered by name.
    /// </summary>
    /// <param name="requestable">The requestable listing; <see cref="PamRequests.NotYetReachable"/> pulls out what the tree already holds.</param>
    /// <param name="tree">The tree the root block has to stay clear of.</param>
    /// <param name="mine">The caller's own requests.</param>
    /// <param name="now">The instant the phases are decided at.</param>
    public static IReadOnlyList<PamOnRequestEntry> Build(
        PamRequestable requestable,
        PamTree tree,
        IReadOnlyList<PamRequestInfo> mine,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(requestable);
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(mine);

        // Every account id already in the tree; the requestable listing is filtered against these
        // so a server reachable through the tree never turns up again in the root block.
        var listed = tree.Rows.SelectMany(r => r.Accounts.Select(a => a.Id)).ToHashSet();
        var servers = PamRequests.NotYetReachable(requestable, listed);

        var entries = new List<PamOnRequestEntry>();
        // Ordering by name without case, then by id, keeps the block stable between refreshes even
        // when two servers share a name.
        foreach (var server in servers.Servers
            .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ThenBy(s => s.Id))
        {
            // Only this server's own account ids count below, so a request in mine for an account
            // the listing no longer offers marks nothing here.
            var accounts = server.Accounts.Select(a => a.Id).ToHashSet();

            // Every account of the server that a request answers: one row answers for
            // the whole server, so its ids travel along.
            var validAccounts = server.Accounts.Where(a => a.PendingRequestId is not null)
                .Select(a => a.Id).Concat(
                    mine.Where(r => r.ServerId == server.Id && accounts.Contains(r.AccountId)
                        && PamRequests.PhaseOf(r, now) is PamRequestPhase.Pending or PamRequestPhase.Scheduled
                            or PamRequestPhase.Active).Select(r => r.AccountId))
                .Distinct().ToList();

            // A pending id the listing carries wins over one found among the caller's own
            // requests; the first non-null account id is taken, so with several only one is shown.
            var pending = server.Accounts.Select(a => a.PendingRequestId)
                .FirstOrDefault(id => id is not null)
                ?? mine.Where(r => r.ServerId == server.Id && accounts.Contains(r.AccountId)
                    && PamRequests.PhaseOf(r, now) == PamRequestPhase.Pending).Select(r => (Guid?)r.Id).FirstOrDefault();
            // Pending is checked before scheduled, so a server with both a waiting and a scheduled
            // request shows as waiting.
            if (pending is not null)
            {
                // A request waiting with the approvers says so, whatever else
                // was filed for the server.
                entries.Add(new PamOnRequestEntry(server, PamRequestMark.Pending, pending, null, null, validAccounts));
                continue;
            }

            // A server answered about twice gives the nearest starting moment:
            // the tray states one state per row.
            var scheduled = mine
                .Where(r => r.ServerId == server.Id && accounts.Contains(r.AccountId)
                    && PamRequests.PhaseOf(r, now) == PamRequestPhase.Scheduled)
                .OrderBy(r => r.Grant.StartsAt).FirstOrDefault();
            // With no pending and no scheduled request the server is merely offered on request;
            // validAccounts may still hold the ids of active requests.
            entries.Add(scheduled is null
                ? new PamOnRequestEntry(server, PamRequestMark.OnRequest, null, null, null, validAccounts)
                : new PamOnRequestEntry(server, PamRequestMark.Scheduled, null, scheduled.Grant.StartsAt, scheduled.Id, validAccounts));
        }
        return entries;
    }

    /// <summary>
    /// True while <paramref name="another"/> still carries accounts and
    /// <paramref name="phase"/> is a pending or scheduled request.
    /// </summary>
    public static bool AnotherShown(PamRequestPhase phase, PamRequestableServer? another) =>
        another is { Accounts.Count: > 0 } && phase is PamRequestPhase.Pending or PamRequestPhase.Scheduled;

    /// <summary>
    /// <paramref name="server"/> with the account <paramref name="filedAccount"/>
    /// left out, for the tray's parting of a server leaving the root block while
    /// its other account still answers a filed request; <c>null</c> if nothing
    /// is left behind.
    /// </summary>
    public static PamRequestableServer? AnotherAfterFiling(PamRequestableServer server, Guid filedAccount)
    {
        // An account id that the server does not carry leaves the whole list in place, and the
        // server comes back as it was.
        var left = server.Accounts.Where(a => a.Id != filedAccount).ToList();
        // A null here means the filed account was the server's last, so no second row is left to
        // show.
        return left.Count > 0 ? server with { Accounts = left } : null;
    }

    /// <summary>
    /// The block seen by converting and grouping: a pseudo-client per root server
    /// not already in the tree. Ids step past those the tree already uses, so no
    /// two rows share one.
    /// </summary>
    public static IReadOnlyList<Client> ToClients(
        IReadOnlyList<PamOnRequestEntry> entries,
        PamTree tree, string host, DateTimeOffset? now = null, TimeZoneInfo? zone = null)
    {
        // Ids the tree already holds; each new pseudo-client's id is added as it is taken, so the
        // ids within this block cannot collide with each other either.
        var taken = tree.Rows.Select(r => r.Id).ToHashSet();
        var listed = tree.Rows.Select(r => r.ServerId).ToHashSet();
        var at = now ?? DateTimeOffset.UtcNow;

        var clients = new List<Client>();
        // Ordering by server id fixes which of two colliding servers keeps the stable id and which
        // steps past it, so the same input yields the same ids each time.
        foreach (var entry in entries.Where(e => !listed.Contains(e.Server.Id)).OrderBy(e => e.Server.Id))
        {
            var id = PamCatalogMapper.StableId(entry.Server.Id);
            // Add returns false when the id is already held, so the loop walks up until it reaches
            // a free id.
            while (!taken.Add(id))
            {
                // Past int.MaxValue the search wraps to 1 rather than overflowing; 0 and negatives
                // are never handed out by this step.
                id = id == int.MaxValue ? 1 : id + 1;
            }

            // Port 0 and the gateway host stand for a row that cannot be opened directly; the
            // RootPath group keeps it in the root block.
            clients.Add(new Client
            {
                Id = id,
                Uid = entry.Server.Id.ToString("N"),
                Name = PamCatalogMapper.Display(entry.Server.Name),
                Type = Client.PamRowType(entry.Server.Protocol),
                PamProtocol = entry.Server.Protocol,
                PamCleartext = entry.Server.Protocol == "telnet",
                PamWeak = entry.Server.Weak == true && entry.Server.Protocol == "winrm",
                Group = RootPath,
                Host = host,
                Port = 0,
                // The server's only account, when it has exactly one.
                Username = entry.Server.Accounts.Count == 1 ? entry.Server.Accounts[0].Name : "",
                PamMark = entry.Mark,
                PamRequestServerId = entry.Server.Id,
                PamNote = RootNote(entry, at, zone),
            });
        }
        return clients;
    }

    /// <summary>The sentence under a root row: what it answers.</summary>
    public static string RootNote(PamOnRequestEntry entry, DateTimeOffset now, TimeZoneInfo? zone = null) =>
        MarkNote(entry, now, zone);

    /// <summary>
    /// The mark's sentence: a wait, the date access starts, or that access is
    /// given on request.
    /// </summary>
    private static string MarkNote(PamOnRequestEntry entry, DateTimeOffset now, TimeZoneInfo? zone) => entry.Mark switch
    {
        PamRequestMark.Pending => LocalizationService.T("Your request is waiting for approval."),
        PamRequestMark.Scheduled => LocalizationService.T("Approved. Access starts {0}.", Clock(entry.ScheduledStart!.Value, now, zone)),
        _ => LocalizationService.T("Access to this server is given on request."),
    };

    /// <summary>
    /// <paramref name="order"/> with the root block last: the board's way of
    /// setting groups out, so the servers already there do not shift when a
    /// request is filed and the listing turns up next time.
    /// </summary>
    public static List<string> RootLast(IEnumerable<string> order)
    {
        var list = order.ToList();
        // Matched by prefix, so subgroups under the root path move along with it and keep their
        // relative order.
        var root = list.Where(p => p.StartsWith(RootPath, StringComparison.Ordinal)).ToList();
        list.RemoveAll(p => p.StartsWith(RootPath, StringComparison.Ordinal));
        list.AddRange(root);
        return list;
    }

    /// <summary>
    /// The Until column's value for a catalogue row: the earliest instant a held
    /// account keeps it to, <c>null</c> when the row has no accounts or any of
    /// them is not timed by grants alone.
    /// </summary>
    public static string? RowUntilText(PamTreeRow row, DateTimeOffset now, TimeZoneInfo? zone = null) =>
        row.Accounts.Count > 0 && row.Accounts.All(a => PamCatalogMapper.RestsOnGrantsAlone(a) && a.Until is not null)
            ? UntilText(row.Accounts.Min(a => a.Until!.Value), now, zone)
            : null;

    /// <summary>
    /// The row's time reading as a tooltip over its Until cell: a line per
    /// timed account holding it. <c>null</c> when no account is timed.
    /// </summary>
    public static string? RowUntilNote(PamTreeRow row, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        var lines = row.Accounts.Where(a => PamCatalogMapper.RestsOnGrantsAlone(a) && a.Until is not null)
            .Select(a => a.Name + ": " + UntilText(a.Until!.Value, now, zone));
        // With no timed account the join is empty and null is returned, so no tooltip appears
        // instead of an empty one.
        var note = string.Join('\n', lines);
        return note == "" ? null : note;
    }

    /// <summary>
    /// The sentences under a tree row: a closed channel; the state of the
    /// account's pending or scheduled request; and the row's time reading.
    /// </summary>
    public static string? RowNote(PamTreeRow row, DateTimeOffset now, TimeZoneInfo? zone = null, PamOnRequestEntry? request = null)
    {
        var lines = new List<string>(3);
        if (PamCatalogMapper.ChannelClosed(row))
        {
            lines.Add(PamErrorText.ChannelOffSentence());
        }

        // RowMark returns None for a null request, so request is non-null whenever this branch
        // runs.
        if (RowMark(request) != PamRequestMark.None)
        {
            lines.Add(MarkNote(request!, now, zone));
        }

        if (RowUntilNote(row, now, zone) is { } untilNote)
        {
            lines.Add(untilNote);
        }

        // With none of the three lines present this returns an empty string, not null.
        return string.Join('\n', lines);
    }

    /// <summary>
    /// The mark a request adds to a row: a wait, or a start the approver named;
    /// none for anything else.
    /// </summary>
    public static PamRequestMark RowMark(PamOnRequestEntry? request) =>
        request?.Mark is PamRequestMark.Pending or PamRequestMark.Scheduled ? request.Mark : PamRequestMark.None;

    /// <summary>The end of an access in words, as the Until column shows it.</summary>
    public static string UntilText(DateTimeOffset until, DateTimeOffset now, TimeZoneInfo? zone = null) =>
        LocalizationService.T("until {0}", Clock(until, now, zone));

    /// <summary>
    /// The moment in words for the board: bare while it is today,
    /// "yyyy-MM-dd HH:mm" for the days after. The instant is picked in UTC and
    /// read in the operator's zone.
    /// </summary>
    public static string Clock(DateTimeOffset moment, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        // Both instants are converted into the same zone before their dates are compared, so
        // "today" is the operator's day, not the UTC one. Example: with an operator three hours
        // ahead of UTC, a moment at 22:30 UTC on the 1st and a now of 09:00 UTC on the 1st read
        // 01:30 on the 2nd against 12:00 on the 1st, and print with the date.
        var there = zone ?? TimeZoneInfo.Local;
        var at = TimeZoneInfo.ConvertTime(moment, there);
        var today = TimeZoneInfo.ConvertTime(now, there);
        return at.Date == today.Date
            ? at.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : at.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// True while a ticket refusal may still have an answer: a server in the
    /// tree carrying no accounts at all has nothing to request.
    /// </summary>
    public static bool OffersRequestAfter(PamApiException failure, PamRequestable? requestable, Guid serverId) =>
        failure.Code == "ticket.denied"
        && requestable?.Servers.Any(s => s.Id == serverId && s.Accounts.Count > 0) == true;
}
