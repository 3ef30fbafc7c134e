using System;
using System.Collections.Generic;
using System.Linq;
using TerminalManager.Localization;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services
{
    /// <summary>The asking dialog's mind, without XAML and without the network.</summary>
    public sealed class PamRequestForm
    {
        /// <summary>
        /// Always one of Server.Accounts: the constructor and SelectAccount only ever take it from
        /// that list.
        /// </summary>
        private PamRequestableAccount _account;

        public PamRequestForm(PamRequestableServer server, Guid? accountId = null, Guid? extends = null)
        {
            ArgumentNullException.ThrowIfNull(server);
            // Rejected up front because the fallback to the first account below needs at least
            // one.
            if (server.Accounts.Count == 0) throw new ArgumentException("A server with no account to ask for is not offered.", nameof(server));
            Server = server;
            Extends = extends;
            // An unknown or null account id falls back to the first account rather than failing.
            _account = server.Accounts.FirstOrDefault(a => a.Id == accountId) ?? server.Accounts[0];
        }

        /// <summary>Pre-chosen asking to extend a running access.</summary>
        public static PamRequestForm ForExtension(PamRequestableServer server, PamRequestableAccount account, PamRequestInfo running)
            => new(server, account.Id, running.Id);

        public PamRequestableServer Server { get; }
        public IReadOnlyList<PamRequestableAccount> Accounts => Server.Accounts;

        /// <summary>The account picker is shown only when there is more than one account to choose from.</summary>
        public bool AccountChoiceShown => Accounts.Count > 1;

        public PamRequestableAccount Account => _account;

        /// <summary>The access this asks to extend, or <c>null</c> for one of a new period.</summary>
        public Guid? Extends { get; }

        /// <summary>The start does not apply to asking to extend.</summary>
        public bool StartShown => Extends is null;

        public PamStartMode StartMode { get; set; }
        public DateTimeOffset? StartAt { get; set; }

        public string Reason { get; set; } = "";

        /// <summary>Minutes chosen; <c>null</c> means the account's default.</summary>
        public int? DurationMinutes { get; set; }

        public string Ticket { get; set; } = "";

        public bool TicketShown => PamRequests.TicketFieldShown(Account);
        public bool TicketRequired => PamRequests.TicketModeOf(Account) == PamTicketMode.Required;

        /// <summary>The account's ticket pattern as the hint, or <c>null</c> when it has none.</summary>
        public string? TicketHint => string.IsNullOrWhiteSpace(Account.TicketPattern) ? null : Account.TicketPattern;

        public IReadOnlyList<int> DurationChoices => PamRequests.DurationChoices(Account);
        public int MaxMinutes => Account.MaxMinutes;
        public int DefaultMinutes => Account.DefaultMinutes;
        /// <summary>
        /// Counts the trimmed reason against the 1000-character limit that the reason-too-long
        /// problem names.
        /// </summary>
        public string ReasonCounter => (Reason ?? "").Trim().Length + " / " + 1000;

        /// <summary>Switches to another of the server's accounts; the chosen duration goes back to the account's default.</summary>
        public void SelectAccount(Guid id)
        {
            var account = Accounts.FirstOrDefault(a => a.Id == id);
            // Choosing the current account again keeps the chosen duration; only a real switch
            // resets it.
            if (account is null || ReferenceEquals(account, _account)) return;
            _account = account;
            // The old account's duration may be outside the new one's range, so it returns to the
            // default.
            DurationMinutes = null;
        }

        public PamRequestDraft Draft()
        {
            // The start is sent only for a new request with a fixed start; an extension or an
            // immediate start carries none, whatever StartAt holds.
            var draft = new PamRequestDraft(Server.Id, Account.Id, Reason ?? "", DurationMinutes,
                StartShown && StartMode == PamStartMode.At ? StartAt : null, Ticket, Extends);
            return PamRequests.Prepare(Account, draft);
        }

        /// <summary>
        /// A fixed start with no time picked is reported as a start not later than now, before the
        /// account rules are checked.
        /// </summary>
        public PamDraftProblem Problem(DateTimeOffset now)
            => StartShown && StartMode == PamStartMode.At && StartAt is null ? PamDraftProblem.StartNotLater : PamRequests.Check(Account, Draft(), now);

        /// <summary>TRUE when nothing stands in the way of sending.</summary>
        public bool CanSend(DateTimeOffset now) => Problem(now) == PamDraftProblem.None;
    }
}
