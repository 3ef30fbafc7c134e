using System.Text;
using System.Text.RegularExpressions;

namespace TerminalManager.Services.PamGateway;

/// <summary>
/// The rules of a PAM request, kept apart from windows and the network: which phase a request is in,
/// what may be done in it, how a draft is cleaned and checked, and when a failed poll is retried.
/// </summary>
public static class PamRequests
{
    /// <summary>The longest reason, in trimmed characters.</summary>
    public const int MaxReasonLength = 1000;

    /// <summary>The longest change ticket, in trimmed characters.</summary>
    public const int MaxTicketLength = 64;

    /// <summary>How far ahead a fixed start may lie.</summary>
    public static readonly TimeSpan MaxStartAhead = TimeSpan.FromDays(7);

    /// <summary>The pause before a poll that failed on the network is tried again.</summary>
    public static readonly TimeSpan NetworkRetry = TimeSpan.FromSeconds(5);

    /// <summary>The pause after a throttled poll when the gateway names none.</summary>
    public static readonly TimeSpan RateLimitRetry = TimeSpan.FromSeconds(10);

    private static readonly int[] StandardMinutes = [15, 30, 60, 120, 240, 480, 1440];

    /// <summary>
    /// Where the request stands at <paramref name="now"/>. A granted request is judged by its
    /// window: scheduled before the start, active inside it, ended after it. A pending one whose
    /// queue has run out reads as expired.
    /// </summary>
    public static PamRequestPhase PhaseOf(PamRequestInfo request, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(request);
        switch (request.State)
        {
            case "pending":
            case "offered":
                return now < request.ExpiresAt ? PamRequestPhase.Pending : PamRequestPhase.Expired;
            case "granted":
            case "approved":
                if (request.Grant is not { } grant)
                    return request.StartAt is { } start && now < start ? PamRequestPhase.Scheduled : PamRequestPhase.Active;
                if (now < grant.StartsAt) return PamRequestPhase.Scheduled;
                return now < grant.EndsAt ? PamRequestPhase.Active : PamRequestPhase.Ended;
            case "released":
            case "ended":
            case "closed":
                return PamRequestPhase.Ended;
            case "rejected":
            case "denied":
                return PamRequestPhase.Denied;
            case "cancelled":
            case "canceled":
                return PamRequestPhase.Cancelled;
            case "expired":
                return PamRequestPhase.Expired;
            case "revoked":
                return PamRequestPhase.Revoked;
            default:
                return PamRequestPhase.Unknown;
        }
    }

    /// <summary>A request may be withdrawn while it waits or before its window begins.</summary>
    public static bool CanCancel(PamRequestPhase phase) => phase is PamRequestPhase.Pending or PamRequestPhase.Scheduled;

    /// <summary>Access may be given back only while it runs.</summary>
    public static bool CanRelease(PamRequestPhase phase) => phase == PamRequestPhase.Active;

    /// <summary>A running ticket access may be extended; standing and log accesses are not.</summary>
    public static bool CanExtend(PamRequestPhase phase, string? kind) =>
        phase == PamRequestPhase.Active && string.Equals(kind, "ticket", StringComparison.Ordinal);

    /// <summary>
    /// How long to wait before a failed poll is tried again: the gateway's Retry-After (or a
    /// default) when throttled, a fixed pause on a network failure or a timeout; null when the
    /// failure is final.
    /// </summary>
    public static TimeSpan? PollDelay(PamApiException failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        return failure.Code switch
        {
            PamErrorCodes.RateLimited => failure.RetryAfter is { } after && after > TimeSpan.Zero ? after : RateLimitRetry,
            "network" or "timeout" => NetworkRetry,
            _ => null,
        };
    }

    /// <summary>How the account asks for a change ticket: "required", "optional", or none.</summary>
    public static PamTicketMode TicketModeOf(PamRequestableAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);
        return account.Ticket?.Trim().ToLowerInvariant() switch
        {
            "required" => PamTicketMode.Required,
            "optional" => PamTicketMode.Optional,
            _ => PamTicketMode.None,
        };
    }

    /// <summary>Whether the form shows the ticket field at all.</summary>
    public static bool TicketFieldShown(PamRequestableAccount account) => TicketModeOf(account) != PamTicketMode.None;

    /// <summary>
    /// Gateway text made safe to show: control, separator and format characters dropped, trimmed,
    /// and cut to <paramref name="max"/> characters without splitting a surrogate pair.
    /// </summary>
    public static string Plain(string text, int max)
    {
        var builder = new StringBuilder(Math.Min(text?.Length ?? 0, max));
        foreach (var rune in (text ?? "").Trim().EnumerateRunes())
        {
            if (PamPlainText.IsDropped(rune)) continue;
            if (builder.Length + rune.Utf16SequenceLength > max) break;
            builder.Append(rune.ToString());
        }
        return builder.ToString().Trim();
    }

    /// <summary>The minutes offered in the duration picker: the usual lengths up to the account's
    /// ceiling, plus its default and its ceiling, ascending.</summary>
    public static IReadOnlyList<int> DurationChoices(PamRequestableAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);
        return StandardMinutes.Where(m => m <= account.MaxMinutes)
            .Append(account.DefaultMinutes).Append(account.MaxMinutes)
            .Where(m => m > 0 && m <= account.MaxMinutes)
            .Distinct().Order().ToList();
    }

    /// <summary>
    /// The values actually sent: the reason and ticket trimmed, a ticket dropped when the field is
    /// hidden or blank, and no duration means the account's default.
    /// </summary>
    public static PamRequestDraft Prepare(PamRequestableAccount account, PamRequestDraft draft)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(draft);
        var ticket = TicketFieldShown(account) && !string.IsNullOrWhiteSpace(draft.Ticket) ? draft.Ticket.Trim() : null;
        return draft with
        {
            Reason = (draft.Reason ?? "").Trim(),
            Ticket = ticket,
            DurationMinutes = draft.DurationMinutes ?? account.DefaultMinutes,
        };
    }

    /// <summary>
    /// The first problem of the draft against the account's rules at <paramref name="now"/>, or
    /// None. The draft is judged as <see cref="Prepare"/> leaves it.
    /// </summary>
    public static PamDraftProblem Check(PamRequestableAccount account, PamRequestDraft draft, DateTimeOffset now)
    {
        var d = Prepare(account, draft);
        if (d.Reason.Length == 0) return PamDraftProblem.ReasonMissing;
        if (d.Reason.Length > MaxReasonLength) return PamDraftProblem.ReasonTooLong;
        if (d.Ticket is null)
        {
            if (TicketModeOf(account) == PamTicketMode.Required) return PamDraftProblem.TicketMissing;
        }
        else
        {
            if (d.Ticket.Length > MaxTicketLength) return PamDraftProblem.TicketTooLong;
            if (d.Ticket.Any(char.IsControl) || !MatchesPattern(d.Ticket, account.TicketPattern))
                return PamDraftProblem.TicketInvalid;
        }
        var minutes = d.DurationMinutes ?? account.DefaultMinutes;
        if (minutes < 1 || minutes > account.MaxMinutes) return PamDraftProblem.DurationOutOfRange;
        var start = d.StartAt ?? now;
        if (d.StartAt is { } at)
        {
            if (at <= now) return PamDraftProblem.StartNotLater;
            if (at - now > MaxStartAhead) return PamDraftProblem.StartTooFar;
        }
        var end = start + TimeSpan.FromMinutes(minutes);
        if (account.WindowStartsAt is { } from && start < from
            || account.WindowEndsAt is { } until && end > until)
            return PamDraftProblem.OutsideWindow;
        return PamDraftProblem.None;
    }

    /// <summary>
    /// The requestable listing without the accounts the tree already reaches; a server left with
    /// no account is dropped.
    /// </summary>
    public static PamRequestable NotYetReachable(PamRequestable requestable, IReadOnlySet<Guid> reachable)
    {
        ArgumentNullException.ThrowIfNull(requestable);
        ArgumentNullException.ThrowIfNull(reachable);
        return new PamRequestable(requestable.Servers
            .Select(s => s with { Accounts = s.Accounts.Where(a => !reachable.Contains(a.Id)).ToList() })
            .Where(s => s.Accounts.Count > 0)
            .ToList());
    }

    // A pattern that is not a valid expression does not hold the ticket back; the gateway judges it.
    private static bool MatchesPattern(string ticket, string? pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return true;
        try
        {
            return Regex.IsMatch(ticket, "^(?:" + pattern + ")$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
        }
        catch (Exception e) when (e is ArgumentException or RegexMatchTimeoutException)
        {
            return true;
        }
    }
}
