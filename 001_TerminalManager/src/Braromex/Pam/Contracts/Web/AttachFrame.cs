using System;
using System.Security.Cryptography;
using System.Text;

namespace Braromex.Pam.Contracts.Web;

/// <summary>
/// A second principal attaching: the opaque <c>SessionId</c> and the
/// <c>SessionKey</c>, answered <c>Ok</c>/<c>Refused</c>. Zero on dispose.
/// </summary>
public sealed record AttachFrame(Guid SessionId, byte[] SessionKey) : WebRelayFrame
{
    public override WebRelayFrameType Type => WebRelayFrameType.Attach;

    /// <summary>
    /// Zeroing is in place, so a SessionKey shared with an OpenedFrame is cleared there as well.
    /// </summary>
    public override void Dispose() => CryptographicOperations.ZeroMemory(SessionKey);

    protected override bool PrintMembers(StringBuilder builder)
    {
        // Only SessionId is printed; the key is always masked.
        builder.Append("SessionId = ").Append(SessionId)
               .Append(", SessionKey = ***");
        return true;
    }
}
