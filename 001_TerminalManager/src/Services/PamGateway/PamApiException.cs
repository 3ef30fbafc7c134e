using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace TerminalManager.Services.PamGateway;

/// <summary>
/// A refused gateway call; the message is always the readable text and never the raw server body.
/// </summary>
public sealed class PamApiException : Exception
{
    public PamApiException(string code, int status, string serverMessage,
        TimeSpan? retryAfter = null, Exception? inner = null, string? fix = null,
        string? reason = null, Guid? requestId = null)
        // auth.kerberos never quotes its free-text reason, only the known one.
        : base(code == PamErrorCodes.AuthKerberos
                ? PamErrorText.ForKerberos(PamKerberosReasons.Known(reason))
                : PamErrorText.For(code, serverMessage, fix), inner)
    {
        Code = code;
        // A reason is kept only for auth.kerberos, and only when it is one of the known reasons.
        Reason = code == PamErrorCodes.AuthKerberos ? PamKerberosReasons.Known(reason) : null;
        // A request id is kept only for request.duplicate, pointing to the request that already
        // exists.
        RequestId = code == PamErrorCodes.RequestDuplicate ? requestId : null;
        Status = status;
        ServerMessage = serverMessage;
        RetryAfter = retryAfter;
        // Only a known fix value is kept.
        Fix = PamErrorText.KnownFix(fix);
        OffersConsole = PamErrorText.OffersConsole(code, serverMessage, fix);
    }

    /// <summary>A refusal with nothing but its code, raised before any call is made.</summary>
    public PamApiException(string code) : this(code, 0, "")
    {
    }

    /// <summary>A refusal with no HTTP answer behind it when <paramref name="status"/> is null.</summary>
    public PamApiException(string code, int? status, string? serverMessage, TimeSpan? retryAfter = null,
        Exception? inner = null)
        : this(code, status ?? 0, serverMessage ?? "", retryAfter, inner)
    {
    }

    /// <summary>The gateway's error answer, with its message, fix, reason and request id.</summary>
    internal PamApiException(string code, int status, PamErrorBody? body)
        : this(code, status, body?.Message ?? "", null, null, body?.Fix, body?.Reason,
            Guid.TryParse(body?.RequestId, out var id) ? id : null)
    {
    }

    public string Code { get; }

    public string? Fix { get; }

    public bool OffersConsole { get; }

    public string? Reason { get; }

    public Guid? RequestId { get; }

    public int Status { get; }

    public string ServerMessage { get; }

    public TimeSpan? RetryAfter { get; }

    /// <summary>
    /// A token that is invalid or has expired cannot be reused, so the caller has to sign in again.
    /// </summary>
    public bool EndsTheSession => Code is PamErrorCodes.TokenInvalid or PamErrorCodes.TokenExpired;
}
