using Stubs.PamGateway;
using TerminalManager.Services;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Tests.Pam;

/// <summary>Access requests and break glass through the session's request API against the gateway stand-in.</summary>
public sealed partial class PamGatewayTests
{
    [Fact]
    public async Task ARequestIsFiledAndWatchedUntilTheApproverGrantsIt()
    {
        var (server, account) = _gateway.AddServer("billing-01", null, "ssh", "root", requestable: true, granted: false);
        var api = new PamSessionRequestApi(await SignInAsync());
        var offered = Assert.Single((await api.RequestableAsync(CancellationToken.None)).Servers);
        // The reason is padded on purpose; the filed request carries it trimmed.
        var form = new PamRequestForm(offered) { Reason = "  Rotate the billing certificates  ", DurationMinutes = 30 };
        Assert.Equal(PamDraftProblem.None, form.Problem(DateTimeOffset.UtcNow));
        var flow = new PamRequestFlow(api);
        // Continuations run asynchronously, so the test never resumes inline inside the Changed
        // handler.
        var pending = new TaskCompletionSource<Guid>(TaskCreationOptions.RunContinuationsAsynchronously);
        flow.Changed += view =>
        {
            // TrySetResult because Changed can fire more than once while the request is pending.
            if (view.PhaseAt(DateTimeOffset.UtcNow) == PamRequestPhase.Pending) pending.TrySetResult(view.Info.Id);
        };

        // Not awaited: SendAsync keeps watching until the grant, so the approval must come while
        // it runs.
        var sending = flow.SendAsync(form.Draft(), CancellationToken.None);
        var id = await pending.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("Rotate the billing certificates", flow.View!.Info.Reason);
        Assert.True(flow.View.CanCancel(DateTimeOffset.UtcNow));
        _gateway.Approve(id);
        var sent = await sending.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(PamRequestSendOutcome.Filed, sent.Kind);
        Assert.Equal(id, flow.RequestId);
        Assert.True(flow.View!.CanConnectNow(DateTimeOffset.UtcNow));
        Assert.Equal((server, account), (flow.View.Info.ServerId, flow.View.Info.AccountId));
        var mine = Assert.Single(await api.ListAsync(CancellationToken.None));
        Assert.Equal(PamRequestPhase.Active, PamRequests.PhaseOf(mine, DateTimeOffset.UtcNow));
        Assert.Equal("released", (await api.ReleaseAsync(id, CancellationToken.None)).State);
    }

    [Fact]
    public async Task AGrantedRequestPutsItsAccountInTheCatalogueUntilItIsReleased()
    {
        var (server, account) = _gateway.AddServer("ledger-01", null, "ssh", "auditor", requestable: true, granted: false,
            rules: new PamGatewayStandIn.RequestRules(MaxMinutes: 90, Quorum: 2));
        var session = await SignInAsync();
        var offered = Assert.Single(Assert.Single((await session.RequestableAsync()).Servers).Accounts);
        Assert.Equal((90, 2), (offered.MaxMinutes, offered.Quorum));
        var created = await session.CreateRequestAsync(new PamRequestDraft(server, account, "Quarterly audit", 45, null, null, null));

        _gateway.Approve(created.Id);
        await session.RefreshCatalogAsync();
        Assert.DoesNotContain(session.Tree.Rows, r => r.ServerId == server);
        _gateway.Approve(created.Id);
        await session.RefreshCatalogAsync();

        var row = Assert.Single(session.Tree.Rows, r => r.ServerId == server);
        var grant = (await session.GetRequestAsync(created.Id)).Grant!;
        // The grant lasts the 45 minutes asked for, within the 90-minute limit.
        Assert.Equal(TimeSpan.FromMinutes(45), grant.EndsAt - grant.StartsAt);
        // In the tree, the account's Until is the grant's end.
        Assert.Equal(grant.EndsAt, Assert.Single(row.Accounts).Until);
        await session.ReleaseRequestAsync(created.Id);
        await session.RefreshCatalogAsync();
        Assert.DoesNotContain(session.Tree.Rows, r => r.ServerId == server);
    }

    [Fact]
    public async Task BreakGlassGrantsAtOnceAndSpendsTheCode()
    {
        var (server, account) = _gateway.AddServer("core-sw", null, "ssh", "admin", requestable: true, granted: false, breakGlass: true);
        var session = await SignInAsync();
        var api = new PamSessionRequestApi(session);
        var offered = Assert.Single((await api.RequestableAsync(CancellationToken.None)).Servers);
        var form = new PamEmergencyForm(offered, offered.Accounts[0])
        {
            Understood = true, Reason = "Core switch down, on-call engineer restoring", Code = "314 159",
        };

        var result = await PamEmergencyFlow.UseAsync(api, form);

        Assert.True(result.Granted);
        Assert.Equal("granted", result.Grant!.State);
        // Break glass grants for more than 50 minutes at once.
        Assert.True(result.Grant.EndsAt > DateTimeOffset.UtcNow.AddMinutes(50));
        // Using the form clears its code, so it does not stay in the form.
        Assert.Equal("", form.Code);
        await session.RefreshCatalogAsync();
        var row = Assert.Single(session.Tree.Rows, r => r.ServerId == server);
        Assert.Equal(account, Assert.Single(row.Accounts).Id);
    }
}
