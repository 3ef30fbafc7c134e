using System.Text.Json;
using System.Text.Json.Serialization;

namespace TerminalManager.Services.PamGateway;

/// <summary>PAM request as seen by any participant: what is asked, its state, how it is decided.</summary>
public sealed record PamRequestInfo(
    Guid Id,
    long Number,
    /// <summary>ticket | standing | logs.</summary>
    string Kind,
    /// <summary>pending | offered | granted | rejected | expired | revoked.</summary>
    string State,
    Guid ServerId,
    string ServerName,
    Guid AccountId,
    /// <summary>Account name — operational, not a secret.</summary>
    string AccountName,
    string Template,
    int Minutes,
    string Reason,
    DateTimeOffset CreatedAt,
    /// <summary>For a pending request — the expiry of the approval queue; for granted ones it stays what it was at request time.</summary>
    DateTimeOffset ExpiresAt,
    int Approvals,
    /// <summary>Version of the request as the gateway sees it — the proof of which state the decision was made on.</summary>
    string Etag,
    /// <summary>Start of the requested time window (None — starts as soon as approved). Ticket only.</summary>
    DateTimeOffset? StartAt = null,
    /// <summary>Change/incident reference. UI hint, the gateway does not parse it.</summary>
    string? Ticket = null,
    /// <summary>When approve/reject happened.</summary>
    DateTimeOffset? DecidedAt = null,
    /// <summary>Required number of independent approvals (the account value at request time).</summary>
    int? Quorum = null,
    /// <summary>The finished window: session start and end, the only authority for grant-change and revoke.</summary>
    PamGrantWindow? Grant = null,
    /// <summary>Issue: the session the extension is built from.</summary>
    Guid? Extends = null,
    /// <summary>Issue: reject reasons, newest first; an empty list - the holder is asked once more.</summary>
    IReadOnlyList<PamReview>? Reviews = null);

/// <summary>List of requests.</summary>
internal sealed record PamRequestListAnswer(IReadOnlyList<PamRequestInfo> Requests);

/// <summary>Minimal answer: the request number and its state.</summary>
public sealed record PamRequestStateAnswer(Guid Id, string State);

/// <summary>JSON format for the exchange with the emulator.</summary>
internal static class PamJson
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read, so
    /// PascalCase members such as ExpiresAt map to "expiresAt" both ways. Numbers may also be read
    /// from quoted strings. Switching to default options would break the exchange with the
    /// emulator, which sends and expects camelCase. This is one shared static instance. Mutating it
    /// after first use throws, because System.Text.Json locks options once they have served a call.
    /// Create separate options for any other format instead of editing these.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}

/// <summary>PAM screen tree state — handed back from the emulator, subject to the same validation as the users'/trash'.</summary>
internal sealed record PamUiTree(IReadOnlyList<string>? Closed);

/// <summary>The operator's highlighted requests — stored in the host, not in the emulator (where they would not survive a restart).</summary>
internal sealed record PamUiFavorites(IReadOnlyList<PamUiFavoritePair> Favorites);
