using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TerminalManager.Services.PamGateway;

/// <summary>
/// One (instance, account) the caller may request, plus the per-account limits, state and
/// policy needed to draft a request.
/// </summary>
public sealed record PamRequestableAccount(
    Guid Id,
    string Name,
    string Template,
    int MaxMinutes,
    int DefaultMinutes,
    string? Reason,
    string? Ticket,
    string? TicketPattern,
    string Approval,
    int? Quorum,
    int EligibleApprovers,
    bool BreakGlass,
    Guid? PendingRequestId,
    DateTimeOffset? WindowStartsAt,
    DateTimeOffset? WindowEndsAt,
    // The break-glass minutes cap; null on non-break-glass accounts.
    int? BreakGlassMinutes = null);

/// <summary>
/// The requestable feed: the servers the caller may request, each with their requestable
/// accounts.
/// </summary>
public sealed record PamRequestable(
    IReadOnlyList<PamRequestableServer> Servers)
{
    // An empty feed: nothing to request.
    public static PamRequestable Empty { get; } =
        new PamRequestable(Array.Empty<PamRequestableServer>());
}
