using System.Collections.Generic;
using System.Linq;
using TerminalManager.Models;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services;

/// <summary>
/// One row of the PAM "On Request" request grid: a resource we can ask for and the
/// <see cref="PamRequestMark"/> on its outstanding-request state (free / pending / scheduled).
/// Pure shaping of the already-loaded catalogue data — the PAM window keeps the
/// WPF bindings (relay commands, resolved resource names).
/// </summary>
public sealed record PamOnRequestEntry(
    PamGateway.PamRequestableServer Server,
    PamRequestMark Mark,
    System.Guid? PendingRequestId = null,
    System.DateTimeOffset? ScheduledStart = null,
    System.Guid? ScheduledRequestId = null,
    IReadOnlyCollection<System.Guid>? BusyAccountIds = null)
{
    /// <summary>The request to follow in the background (approval / end of window) — some request belongs to this resource (pending or scheduled).</summary>
    public System.Guid? WatchRequestId => Mark switch
    {
        PamRequestMark.Pending => PendingRequestId,
        PamRequestMark.Scheduled => ScheduledRequestId,
        _ => null,
    };

    /// <summary>Accounts not held by any request — the pool the user can request from.</summary>
    public IReadOnlyList<PamGateway.PamRequestableAccount> FreeAccounts =>
        Server.Accounts.Where(a => BusyAccountIds == null || !BusyAccountIds.Contains(a.Id)).ToList();

    /// <summary>A request is already outstanding on the resource and at least one account is still free — the user may request another one.</summary>
    public bool CanRequestAnother => (Mark == PamRequestMark.Pending || Mark == PamRequestMark.Scheduled) && FreeAccounts.Count > 0;

    /// <summary>The resource with only its currently free accounts — used when building another request.</summary>
    public PamGateway.PamRequestableServer ServerForNewRequest
    {
        get
        {
            // With BusyAccountIds null every account counts as free; for example three accounts
            // with one busy id give a two-account server.
            var free = FreeAccounts;
            // When no account is free, the full server is returned unchanged rather than one with
            // an empty account list, so callers never receive a server without accounts.
            // FreeAccounts is read once here because each read filters and builds a new list.
            return free is { Count: > 0 } ? Server with { Accounts = free } : Server;
        }
    }
}
