using System;
using System.Linq;
using System.Threading.Tasks;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services
{
    /// <summary>
    /// What a broken stream is worth to a viewing session, decided where
    /// the wait around it can be tested without a window or a gateway.
    /// </summary>
    public static class PamLossRules
    {
        /// <summary>How long to wait for a catalog answer.</summary>
        public static readonly TimeSpan CatalogWait = TimeSpan.FromSeconds(5);

        /// <summary>An access that ended and one whose way only closed.</summary>
        public static PamLossOutcome Decide(PamTreeRow? row, Guid accountId, DateTimeOffset now)
        {
            // An ended access takes precedence over a closed way for the same account.
            if (PamGrantWarning.AccessEnded(row, accountId, now))
                return PamLossOutcome.AccessEnded;
            return PamCatalogMapper.ChannelClosed(row?.Accounts.FirstOrDefault(a => a.Id == accountId))
                ? PamLossOutcome.WayClosed : PamLossOutcome.Ordinary;
        }

        /// <summary>Worth asking at all.</summary>
        public static bool CatalogCheckApplies(Guid? accountId, bool sessionLive, bool endShown) =>
            accountId is not null && sessionLive && !endShown;

        /// <summary>
        /// Whether the answer arrived within the wait, observing the read's own
        /// result rather than leaving it to become an unobserved exception.
        /// </summary>
        public static async Task<bool> CatalogAnsweredAsync(Task read, bool knownEnded, TimeSpan wait)
        {
            if (knownEnded)
            {
                // When the end is already known the read is awaited without any limit, and its
                // failure propagates.
                await read;
                return true;
            }
            using var stop = new System.Threading.CancellationTokenSource();
            var delay = Task.Delay(wait, stop.Token);
            if (await Task.WhenAny(read, delay) != read)
            {
                // After a timeout the read's fault is still observed, so it is never reported as
                // unobserved.
                _ = read.ContinueWith(
                    t => t.Exception,
                    System.Threading.CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                return false;
            }
            // Cancelling stops the pending delay timer once the read wins.
            stop.Cancel();
            await read;
            return true;
        }
    }
}
