using TerminalManager.Services;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Tests.Pam;

public class PamRequestRuleTests
{
    /// <summary>
    /// A fixed clock lets phases and windows be tested at exact instants.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The second time, Now + 30 min, is when a pending request expires, as the phase test shows.
    /// </summary>
    private static PamRequestInfo Request(string state, PamGrantWindow? grant = null) => new(
        Guid.NewGuid(), 1, "ticket", state, Guid.NewGuid(), "s", Guid.NewGuid(), "a", "t", 60, "why",
        Now.AddMinutes(-5), Now.AddMinutes(30), 0, "e1", Grant: grant);

    /// <summary>
    /// 120 is the longest duration a draft may ask for; 121 minutes is refused below.
    /// </summary>
    private static PamRequestableAccount Account(string? ticket = null, string? pattern = null,
        DateTimeOffset? windowEnds = null) => new(
        Guid.NewGuid(), "root", "t", 120, 60, null, ticket, pattern, "manual", 1, 1, false, null, null, windowEnds);

    [Fact]
    public void AGrantedRequestIsJudgedByItsWindowAndAnOverduePendingOneHasExpired()
    {
        var window = new PamGrantWindow(Now.AddMinutes(10), Now.AddMinutes(70));
        Assert.Equal(PamRequestPhase.Scheduled, PamRequests.PhaseOf(Request("granted", window), Now));
        // A window's start counts as inside it.
        Assert.Equal(PamRequestPhase.Active, PamRequests.PhaseOf(Request("granted", window), Now.AddMinutes(10)));
        // Its end counts as outside, so at +70 min the grant has ended.
        Assert.Equal(PamRequestPhase.Ended, PamRequests.PhaseOf(Request("granted", window), Now.AddMinutes(70)));
        Assert.Equal(PamRequestPhase.Pending, PamRequests.PhaseOf(Request("pending"), Now));
        // At exactly its expiry, a pending request has expired.
        Assert.Equal(PamRequestPhase.Expired, PamRequests.PhaseOf(Request("pending"), Now.AddMinutes(30)));
        // A state it does not know maps to Unknown rather than throwing.
        Assert.Equal(PamRequestPhase.Unknown, PamRequests.PhaseOf(Request("paused"), Now));
        Assert.True(PamRequests.CanCancel(PamRequestPhase.Scheduled));
        Assert.False(PamRequests.CanRelease(PamRequestPhase.Scheduled));
        Assert.True(PamRequests.CanExtend(PamRequestPhase.Active, "ticket"));
        Assert.False(PamRequests.CanExtend(PamRequestPhase.Active, "standing"));
    }

    [Fact]
    public void ADraftIsCheckedOnItsTrimmedValuesAgainstTheAccountsRules()
    {
        PamRequestDraft Draft(string reason, int? minutes = null, DateTimeOffset? start = null, string? ticket = null)
            => new(Guid.NewGuid(), Guid.NewGuid(), reason, minutes, start, ticket, null);

        Assert.Equal(PamDraftProblem.ReasonMissing, PamRequests.Check(Account(), Draft("   "), Now));
        Assert.Equal(PamDraftProblem.TicketMissing, PamRequests.Check(Account("required"), Draft("why", ticket: "  "), Now));
        Assert.Equal(PamDraftProblem.TicketInvalid, PamRequests.Check(Account("optional", "CHG-[0-9]+"), Draft("why", ticket: "CHG-12x"), Now));
        Assert.Equal(PamDraftProblem.None, PamRequests.Check(Account("optional", "CHG-[0-9]+"), Draft("why", ticket: " CHG-12 "), Now));
        // With no ticket rule on the account, Prepare drops the ticket the draft carried.
        Assert.Null(PamRequests.Prepare(Account(), Draft("why", ticket: "CHG-1")).Ticket);
        Assert.Equal(PamDraftProblem.DurationOutOfRange, PamRequests.Check(Account(), Draft("why", 121), Now));
        // A start equal to now is refused; it must be later.
        Assert.Equal(PamDraftProblem.StartNotLater, PamRequests.Check(Account(), Draft("why", start: Now), Now));
        Assert.Equal(PamDraftProblem.StartTooFar, PamRequests.Check(Account(), Draft("why", start: Now.AddDays(8)), Now));
        Assert.Equal(PamDraftProblem.OutsideWindow,
            PamRequests.Check(Account(windowEnds: Now.AddMinutes(30)), Draft("why", 60), Now));
        // The choices stop at the account's 120-minute limit.
        Assert.Equal([15, 30, 60, 120], PamRequests.DurationChoices(Account()));
    }

    [Fact]
    public void PlainTextDropsControlAndFormatCharactersAndCapsTheLength()
    {
        // U+202E and the newline are dropped, and the outer spaces are trimmed.
        Assert.Equal("abc", PamRequests.Plain(" a\u202Eb\nc ", 10));
        // The emoji is two UTF-16 units, so "ab" plus it makes 4 against a cap of 3. The whole
        // pair is dropped, not split.
        Assert.Equal("ab", PamRequests.Plain("ab😀", 3));
    }
}
