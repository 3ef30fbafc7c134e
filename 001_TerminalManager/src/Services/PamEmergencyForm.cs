using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services
{
    /// <summary>
    /// The form's state for an emergency-access request; it can only be built for an account that
    /// offers emergency access.
    /// </summary>
    public sealed class PamEmergencyForm
    {
        public PamEmergencyForm(PamRequestableServer server, PamRequestableAccount account)
        {
            System.ArgumentNullException.ThrowIfNull(server);
            System.ArgumentNullException.ThrowIfNull(account);
            // Checked at construction, so every form in existence refers to an account that offers
            // it.
            if (!PamBreakGlass.Offered(account))
                throw new System.ArgumentException(
                    "The gateway does not offer emergency access for this account.", nameof(account));
            Server = server;
            Account = account;
        }

        public PamRequestableServer Server { get; }
        public PamRequestableAccount Account { get; }
        public bool Understood { get; set; }
        public string Reason { get; set; } = "";
        public string Ticket { get; set; } = "";
        public string Code { get; set; } = "";

        public System.Nullable<int> Minutes => PamBreakGlass.MinutesOf(Account);

        /// <summary>The one sentence a refused answer put on this form, or none.</summary>
        public string? Refusal { get; private set; }

        /// <summary>
        /// A blank sentence counts as no refusal, so ProblemLine falls back to the local check.
        /// </summary>
        public void Refuse(string? sentence) =>
            Refusal = string.IsNullOrWhiteSpace(sentence) ? null : sentence;

        public void ClearRefusal() => Refusal = null;

        /// <summary>
        /// The warning line under the Account picker: the refusal when one
        /// is in hand, otherwise the local reason the form still does not
        /// complete, but only once Send has been attempted.
        /// </summary>
        public string ProblemLine(bool attempted)
        {
            if (Refusal is not null) return Refusal;
            return attempted ? PamEmergencyText.Problem(Problem()) : "";
        }

        /// <summary>
        /// The ticket field: whether it is shown, whether it is required,
        /// and the pattern to hint at when there is one.
        /// </summary>
        public bool TicketShown => PamRequests.TicketFieldShown(Account);
        public bool TicketRequired =>
            PamRequests.TicketModeOf(Account) == PamTicketMode.Required;
        public string? TicketHint => string.IsNullOrWhiteSpace(Account.TicketPattern)
            ? null : Account.TicketPattern;

        /// <summary>"600 / 1000" — reads as a ratio and names the limit.</summary>
        /// <remarks>Counted trimmed of whitespace.</remarks>
        public string ReasonCounter => (Reason ?? "").Trim().Length + " / " + 1000;

        public PamBreakGlassDraft Draft() => PamBreakGlass.Prepare(Account, new PamBreakGlassDraft(
            Server.Id, Account.Id, Reason ?? "", Code ?? "", Ticket));

        /// <summary>
        /// Checked against the prepared draft, so the check sees what would be sent.
        /// </summary>
        public PamBreakGlassProblem Problem() => PamBreakGlass.Check(Account, Draft());

        /// <summary>
        /// Sending needs both the acknowledgement and a draft with no problem.
        /// </summary>
        public bool CanSend => Understood && Problem() == PamBreakGlassProblem.None;

        public void ClearCode() => Code = "";
    }

}
