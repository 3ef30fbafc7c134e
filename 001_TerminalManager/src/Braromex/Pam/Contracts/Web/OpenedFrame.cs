using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Braromex.Pam.Contracts.Web;

/// <summary>
/// The authoritative opening — <c>SessionId</c>, the per-session
/// <c>SessionKey</c>, the per-session <c>ProxySecret</c>, the session-scoped
/// CA certificate <c>CaDer</c> and its <c>CaSpkiSha256</c> fingerprint, the
/// working settings, and the server's <c>ServerTime</c>. The frame that
/// carries key material; its keys are zeroed on dispose.
/// </summary>
/// <param name="IdleS">Idle-timeout seconds; 0 disables it.</param>
/// <param name="MaxEnd">The absolute end; null when only idle timeouts apply.</param>
public sealed record OpenedFrame(
    Guid SessionId,
    byte[] SessionKey,
    byte[] ProxySecret,
    byte[] CaDer,
    string CaSpkiSha256,
    string Username,
    string? StartUrl,
    string? Notice,
    WebRelayHints Hints,
    int IdleS,
    DateTimeOffset? MaxEnd,
    DateTimeOffset ServerTime) : WebRelayFrame
{
    public override WebRelayFrameType Type => WebRelayFrameType.Opened;

    /// <summary>
    /// Zeroes both key byte[]s in place; double-zeroing is harmless.
    /// </summary>
    public override void Dispose()
    {
        // ZeroMemory clears the shared arrays in place, so any holder of the same SessionKey or
        // ProxySecret reference sees zeros afterwards; copy first if a key must outlive the frame.
        CryptographicOperations.ZeroMemory(SessionKey);
        CryptographicOperations.ZeroMemory(ProxySecret);
    }

    /// <summary>
    /// Replaces the record's generated member list, so a new sensitive property stays out of
    /// ToString only if it is left out here.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        // Username is masked like the keys; CaDer, Notice, Hints and ServerTime are never printed,
        // and a null MaxEnd prints as "none" in invariant round-trip form.
        builder.Append("SessionId = ").Append(SessionId)
               .Append(", SessionKey = ***, ProxySecret = ***, CaSpkiSha256 = ").Append(CaSpkiSha256)
               .Append(", Username = ***, StartUrl = ").Append(StartUrl)
               .Append(", IdleS = ").Append(IdleS)
               .Append(", MaxEnd = ").Append(MaxEnd?.ToString("O", CultureInfo.InvariantCulture) ?? "none");
        return true;
    }
}
