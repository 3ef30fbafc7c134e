using System;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services
{
    /// <summary>
    /// What a Connect on a catalog point is an instruction to do, decided
    /// before any form is shown.  Gone is not the same as closed: a point
    /// no longer in the latest catalog has its own outcome.
    /// </summary>
    public readonly record struct PamConnectDecision(PamConnectOutcome Outcome, PamCatalogAccount? Account = null);

    /// <summary>
    /// What a Connect is an instruction to do, decided apart from the window
    /// so the decision cannot disagree with what the window draws.
    /// </summary>
    public static class PamConnectRules
    {
        public static PamConnectDecision ForConnect(PamTreeRow? row, System.Guid? remembered)
        {
            // A row missing from the catalog is Gone, checked before the closed state, which needs
            // a row.
            if (row is null) return new(PamConnectOutcome.Gone);
            // A closed row stops here, even when its accounts would otherwise be chosen.
            if (PamCatalogMapper.ChannelClosed(row)) return new(PamConnectOutcome.ShowSentence);
            var (account, fellBack) = PamAccountChoice.Pick(row, remembered);
            if (account is null)
                return new(fellBack ? PamConnectOutcome.AskAccount : PamConnectOutcome.NothingTaken);
            return ForAccount(account);
        }

        /// <summary>
        /// The same rule for an account already in hand: closed stays put,
        /// anything else proceeds.
        /// </summary>
        public static PamConnectDecision ForAccount(PamCatalogAccount account)
        {
            return PamCatalogMapper.ChannelClosed(account)
                ? new PamConnectDecision(PamConnectOutcome.ShowSentence)
                : new PamConnectDecision(PamConnectOutcome.Proceed, account);
        }
    }
}
