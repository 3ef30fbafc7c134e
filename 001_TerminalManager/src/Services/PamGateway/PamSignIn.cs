
namespace TerminalManager.Services.PamGateway;

/// <summary>
/// An in-progress sign-in that may need the MFA code: when the gateway asked for a second factor,
/// <b>the same object</b> collects it and finishes the sign-in — the caller never gets a session
/// <i>with</i> the challenge left inside.
/// </summary>
/// <remarks>
/// The caller is to ask <see cref="NeedsCode"/> right after the login and then either submit the code
/// or give up — the challenge never leaves this object.
/// </remarks>
public sealed class PamSignIn
{
    private readonly PamGatewayClient _client;
    private readonly string _login;
    private readonly TimeProvider _clock;
    private readonly string? _challenge;
    private int _busy;

    internal PamSignIn(PamGatewayClient client, string login, TimeProvider clock, string? challenge,
        PamGatewaySession? session, bool viaKerberos = false)
    {
        _client = client;
        _login = login;
        _clock = clock;
        _challenge = challenge;
        Session = session;
        // A session handed in means the sign-in is already complete.
        IsOver = session is not null;
        ViaKerberos = viaKerberos;
    }

    /// <summary>The login this sign-in was made with.</summary>
    public string Login => _login;

    /// <summary>Whether the sign-in rode Kerberos.</summary>
    public bool ViaKerberos { get; }

    /// <summary>The second factor is still owed. False = the sign-in is over: either <see cref="Session"/> exists or it ended with an error.</summary>
    public bool NeedsCode => Session is null && !IsOver;

    /// <summary>The sign-in is over — either the session exists or it ended with an error.</summary>
    public bool IsOver { get; private set; }

    /// <summary>The authenticated session — the login may already have produced it (no MFA site). Null while <see cref="NeedsCode"/> holds.</summary>
    public PamGatewaySession? Session { get; private set; }

    /// <summary>
    /// Submits the code from the MFA prompt. Success is the session; a wrong code is a
    /// <see cref="PamApiException"/> with the code <c>auth.code</c> and a network failure one with
    /// <c>network</c> — in both cases the caller may ask for the code again or let go. On any other
    /// error the sign-in is over. A call after the sign-in is over, or while another is running,
    /// throws <c>auth.challenge</c>.
    /// </summary>
    public async Task<PamGatewaySession> SubmitCodeAsync(string code, CancellationToken ct = default)
    {
        if (Session is not null) return Session; // already done (no MFA at this site) — nothing to confirm
        // A missing challenge with no session cannot be confirmed, and is treated the same as a
        // finished sign-in.
        if (IsOver || _challenge is null)
            throw new PamApiException("auth.challenge"); // the sign-in is over — there is no challenge to confirm
        // Interlocked.Exchange lets exactly one caller through while a submit is in flight; any
        // concurrent call sees 1 and is refused instead of sending the same challenge twice.
        if (Interlocked.Exchange(ref _busy, 1) == 1)
            throw new PamApiException("auth.challenge"); // a second click — the first one is still confirming

        try
        {
            // ConfigureAwait(false): the continuation runs on a pool thread, not on the caller's thread.
            var answer = await _client.MfaAsync(_challenge, (code ?? "").Trim(), ct)
                .ConfigureAwait(false);
            // IsOver is set before Session is assigned, so once the session exists NeedsCode reads
            // false and a later call returns it from the first check.
            IsOver = true;
            return Session = new PamGatewaySession(_client, Login, answer.Token, answer.ExpiresAt, _clock,
                answer.Device, answer.DeviceExpiresAt);
        }
        catch (PamApiException ex) when (ex.Code is not ("auth.code" or "network"))
        {
            IsOver = true;
            throw;
        }
        finally { Volatile.Write(ref _busy, 0); }
    }
}
