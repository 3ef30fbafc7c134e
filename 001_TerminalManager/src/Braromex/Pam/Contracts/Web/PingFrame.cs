namespace Braromex.Pam.Contracts.Web;

/// <summary>
/// Keepalive ping, answered with a <see cref="PongFrame"/>. Zero payload.
/// </summary>
public sealed record PingFrame : WebRelayFrame
{
    /// <summary>
    /// Empty body; only Type distinguishes it on the wire.
    /// </summary>
    public override WebRelayFrameType Type => WebRelayFrameType.Ping;
}
