using TerminalManager.Localization;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services;

/// <summary>Result of one emergency-access attempt.</summary>
public sealed record PamEmergencyResult(
    bool Granted,
    PamBreakGlassResult? Grant = null,
    string? Message = null,
    string? Code = null,
    bool Uncertain = false);

/// <summary>
/// The emergency-access use-case behind the break-glass form.
///
/// It validates, builds the draft, calls the break-glass endpoint and tells the form what to do with its fields, so the
/// window owns none of this logic and the tests can drive every case through a fake API. Nothing here touches the
/// network directly: a <see cref="IPamBreakGlassApi" /> does, and tests substitute one.
/// </summary>
public static class PamEmergencyFlow
{
    /// <summary>
    /// Validates the form, makes the two-factor call and tells the form what to do with its fields.
    ///
    /// A refusal keeps the reason and the ticket (the engineer should not retype them) and shows the refusal on the
    /// form; the code is cleared before the call. A form that is not confirmed or not valid is refused before any call
    /// is made.
    /// </summary>
    public static async Task<PamEmergencyResult> UseAsync(
        IPamBreakGlassApi api,
        PamEmergencyForm form,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(form);

        // The problem is computed before the confirmation check so that an unconfirmed form with
        // an invalid field still reports that field.
        var problem = form.Problem();
        if (!form.Understood || problem != PamBreakGlassProblem.None)
        {
            // A form that is valid but not confirmed returns no message, and the code stays on the
            // form because no call was made.
            return new PamEmergencyResult(
                false,
                Message: problem == PamBreakGlassProblem.None ? null : PamEmergencyText.Problem(problem));
        }

        // The draft is taken before the code is cleared, so it still carries the code the engineer
        // typed.
        var draft = form.Draft();

        // The code is spent even when the call fails, and must never be sent a second time. Clear it before the call.
        form.ClearCode();

        try
        {
            // Only a PamApiException is turned into a result; cancellation and any other exception
            // reach the caller, and the code stays cleared.
            var grant = await api.BreakGlassAsync(draft, ct).ConfigureAwait(false);
            return new PamEmergencyResult(true, grant);
        }
        catch (PamApiException e)
        {
            var message = PamEmergencyText.Refusal(e);
            form.Refuse(message);
            // Uncertain tells the form not to report a plain failure for "network", "protocol" and
            // "server.error", since access may already be open.
            return new PamEmergencyResult(false, Message: message, Code: e.Code, Uncertain: IsUncertain(e));
        }
    }

    /// <summary>
    /// Whether a failure left it unclear if emergency access was granted.
    ///
    /// A timeout or a dropped connection after the server may already have granted it cannot be told apart from a
    /// refusal that happened before the grant, and the engineer must not be shown "failed" when access may be open,
    /// nor be invited to try again at once.
    /// </summary>
    public static bool IsUncertain(PamApiException e) => e.Code
        is "network" or "protocol" or "server.error";
}

/// <summary>The fixed sentences of the emergency flow.</summary>
public static class PamEmergencyText
{
    /// <summary>
    /// An unrecognised problem, including None, gives an empty string.
    /// </summary>
    public static string Problem(PamBreakGlassProblem problem) => problem switch
    {
        PamBreakGlassProblem.ReasonShort => LocalizationService.T("Write a reason of at least 20 characters."),
        PamBreakGlassProblem.ReasonTooLong => LocalizationService.T(
            "The reason must be at most 1000 characters."),
        PamBreakGlassProblem.TicketMissing => LocalizationService.T("Enter the ticket number."),
        PamBreakGlassProblem.TicketTooLong => LocalizationService.T(
            "The ticket number must be at most 64 characters."),
        PamBreakGlassProblem.TicketInvalid => LocalizationService.T(
            "The ticket number is missing or does not match the required format."),
        PamBreakGlassProblem.CodeShape => LocalizationService.T(
            "Enter the six-digit code from your authenticator app."),
        _ => "",
    };

    /// <summary>
    /// The sentence shown when the server refuses. A wrong code is the common case and must look like one; every other
    /// refusal keeps the server's own words.
    /// </summary>
    public static string Refusal(PamApiException e) =>
        e.Code == "auth.code"
            ? LocalizationService.T("The code is wrong or was already used.")
            : e.Message;

    /// <summary>The warning shown above the form, with the length of the access when it is known.</summary>
    public static string Warning(string server, string account, int? minutes) => minutes is { } m
        ? LocalizationService.P(
            "This skips approval. You will be let in to {0} as {1} for {2} minute. The use is recorded and "
                + "must be reviewed afterwards. Use it only if the work cannot wait.|This skips approval. You will "
                + "be let in to {0} as {1} for {2} minutes. The use is recorded and must be reviewed afterwards. "
                + "Use it only if the work cannot wait.",
            m,
            server,
            account,
            m)
        : LocalizationService.T(
            "This skips approval. You will be let in to {0} as {1}. The use is recorded and must be reviewed "
                + "afterwards. Use it only if the work cannot wait.",
            server,
            account);

    /// <summary>The grant screen's header, with the server's own time shown exactly as the rest of the client shows it.</summary>
    public static string Done(DateTimeOffset endsAt, DateTimeOffset now, TimeZoneInfo? zone = null) =>
        LocalizationService.T(
            "Emergency access granted until {0}. This use will be reviewed.",
            PamRequestTree.Clock(endsAt, now, zone));
}
