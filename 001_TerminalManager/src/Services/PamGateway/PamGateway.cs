using System.Text.Json.Serialization;

namespace TerminalManager.Services.PamGateway;

/// <summary>
/// The pair holds strings, while the change records below hold Guid ids.
/// </summary>
internal sealed record PamUiFavoritePair(string Server, string Account);

internal sealed record PamUiFavoriteChange(Guid Server, Guid Account, bool On);

/// <summary>
/// Folders lists the ids whose open state changes together to Open.
/// </summary>
internal sealed record PamUiTreeChange(IReadOnlyList<Guid> Folders, bool Open);

/// <summary>
/// What the member has filled into the break glass box -- the reason, the optional ticket,
/// and the code -- the one place its checks are decided so the tests need no window.
/// Ticket null means the line does not show the field.
/// </summary>
public sealed record PamBreakGlassDraft(
    Guid Server,
    Guid Account,
    string Reason,
    string Code,
    string? Ticket = null)
{
    // The reason and the code stay out of any log line.
    public override string ToString() =>
        $"PamBreakGlassDraft {{ Server = {Server}, Account = {Account} }}";
}

/// <summary>
/// The wire shape of POST /api/v1/breakglass: reason, optional ticket, code,
/// member-account-scoped. A missing ticket is left out of the body rather than sent as null.
/// </summary>
internal sealed record PamBreakGlassBody(
    Guid Server,
    Guid Account,
    string Reason,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Ticket,
    string Code)
{
    // The reason and the code stay out of any log line.
    public override string ToString() =>
        $"PamBreakGlassBody {{ Server = {Server}, Account = {Account} }}";
}

/// <summary>A break glass request's row -- the same fields a queued request carries. The grant is absent when the store queued rather than granting.</summary>
public sealed record PamBreakGlassResult(
    Guid Id,
    long Number,
    string State,
    DateTimeOffset EndsAt,
    PamGrantWindow? Grant);

/// <summary>
/// Break glass -- an immediate, attributed, expiring claim on a requestable account held by
/// someone else. One checked path for the box's reason, optional ticket and code, and for
/// reading the answer back.
/// </summary>
public static class PamBreakGlass
{
    // The reason's floor and ceiling, trimmed characters.
    public const int MinReasonLength = 20;
    /// <summary>
    /// Both bounds are inclusive: 20 and 1000 trimmed characters pass, 19 and 1001 do not.
    /// </summary>
    public const int MaxReasonLength = 1000;

    // The magic code's shape -- six digits after the spacing is removed, the same as a normal
    // request's.
    public const int CodeLength = 6;

    // The longest offered grant, in minutes, that is quoted in the offer's notice.
    public const int MaxQuotedMinutes = 1440;

    /// <summary>
    /// Whether the directory offers break glass for this account.
    /// </summary>
    public static bool Offered(PamRequestableAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);
        return account.BreakGlass;
    }

    /// <summary>
    /// The offered grant length in minutes for the offer's time notice, null when none is
    /// quoted or the quote is not a usable length -- the offer is shown without the minutes
    /// rather than with a guess.
    /// </summary>
    public static int? MinutesOf(PamRequestableAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);
        // Break glass must be offered before any minutes are quoted; a quote of 0, a negative one
        // or one over 1440 gives null, while 1440 itself is quoted.
        return Offered(account)
               && account.BreakGlassMinutes is > 0 and <= MaxQuotedMinutes
            ? account.BreakGlassMinutes : null;
    }

    /// <summary>
    /// Cleans a magic code -- the spacing the display shows is not the code itself.
    /// </summary>
    public static string NormalizeCode(string? code) =>
        string.IsNullOrEmpty(code) ? ""
            : string.Concat(code.Where(c => !char.IsWhiteSpace(c)));

    /// <summary>
    /// The trimmed values actually submitted: the reason trimmed, the code normalized, the
    /// ticket trimmed and dropped when the line does not show the field or it is blank.
    /// </summary>
    public static PamBreakGlassDraft Prepare(PamRequestableAccount account, PamBreakGlassDraft draft)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(draft);
        // A ticket typed while the field is hidden is dropped rather than sent, and whitespace
        // alone counts as no ticket.
        var ticket = PamRequests.TicketFieldShown(account) && !string.IsNullOrWhiteSpace(draft.Ticket)
            ? draft.Ticket!.Trim() : null;
        return draft with
        {
            Reason = (draft.Reason ?? "").Trim(),
            Code = NormalizeCode(draft.Code),
            Ticket = ticket,
        };
    }

    // Six digits -- the shape the spacing leaves once normalized.
    public static bool IsCode(string? normalized) =>
        normalized is { Length: CodeLength } && normalized.All(char.IsAsciiDigit);

    /// <summary>
    /// The first problem for this line, or none when the draft is submittable. The ticket
    /// check follows the per-line mode, which is why the account is here -- a required
    /// ticket left blank is TicketMissing.
    /// </summary>
    public static PamBreakGlassProblem Check(PamRequestableAccount account, PamBreakGlassDraft draft)
    {
        // Every rule is judged on the prepared draft, so a reason padded with spaces to reach
        // twenty characters still reports ReasonShort, and "123 456" passes as a code.
        var d = Prepare(account, draft);
        if (d.Reason.Length < MinReasonLength) return PamBreakGlassProblem.ReasonShort;
        if (d.Reason.Length > MaxReasonLength) return PamBreakGlassProblem.ReasonTooLong;
        // A null ticket here covers both a hidden field and a blank entry; only a line whose mode
        // is Required turns that into a problem, so an optional ticket may stay empty.
        if (d.Ticket is null)
        {
            if (PamRequests.TicketModeOf(account) == PamTicketMode.Required)
                return PamBreakGlassProblem.TicketMissing;
        }
        else
        {
            // A ticket is checked for length and control characters only once it has survived
            // Prepare, so a blank ticket never reaches these checks; the 64 limit counts trimmed
            // characters.
            if (d.Ticket.Length > 64) return PamBreakGlassProblem.TicketTooLong;
            if (d.Ticket.Any(char.IsControl)) return PamBreakGlassProblem.TicketInvalid;
        }
        // The code is checked last, so a draft with both a short reason and a bad code reports
        // only ReasonShort.
        return IsCode(d.Code) ? PamBreakGlassProblem.None : PamBreakGlassProblem.CodeShape;
    }

    /// <summary>
    /// Whether a break glass answer carries the window the member was told -- a row id that is
    /// set and an approved window with its bounds. A queued answer carries no grant, so the
    /// window must be read back from the requests refresh instead.
    /// </summary>
    internal static bool Valid(PamBreakGlassResult result) =>
        result is not null && result.Id != Guid.Empty
                           && string.Equals(result.State, "granted", StringComparison.Ordinal)
                           && result.EndsAt != default
                           && result.Grant is { } g && g.EndsAt > g.StartsAt;
}
