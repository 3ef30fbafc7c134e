using System;
using System.Linq;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services
{
    /// <summary>
    /// Which account a Connect acts on, and whether the person was asked.
    ///
    /// Worked out once, here, so every place that connects follows one
    /// rule rather than deciding for itself.
    /// </summary>
    internal static class PamAccountChoice
    {
        /// <summary>
        /// The account to act on, plus whether that rests on a guess the
        /// person never made.  A remembered account that still exists is
        /// that account and nothing is asked.  Otherwise: one account is
        /// used silently, and several are asked about -- never one chosen
        /// in their place.  No account at all is neither: the answer is
        /// nothing.
        /// </summary>
        public static (PamCatalogAccount? Account, bool FellBack) Pick(PamTreeRow row, System.Guid? remembered)
        {
            // With no accounts, neither a choice nor a question is possible.
            if (row.Accounts.Count == 0) return (null, false);
            if (remembered is { } id)
            {
                var kept = row.Accounts.FirstOrDefault(a => a.Id == id);
                if (kept is not null) return (kept, false);
            }
            // Several accounts with no remembered match return no account and FellBack true, so
            // the caller asks.
            return row.Accounts.Count == 1 ? (row.Accounts[0], false) : (null, true);
        }
    }
}
