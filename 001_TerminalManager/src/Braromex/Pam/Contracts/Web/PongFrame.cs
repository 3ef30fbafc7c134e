namespace Braromex.Pam.Contracts.Web;

/// <summary>
/// A keepalive pong, the reply to <see cref="PingFrame"/>. Zero payload.
/// </summary>
public sealed record PongFrame : WebRelayFrame
{
    /// <summary>
    /// Empty body; only Type distinguishes it from PingFrame.
    /// </summary>
    public override WebRelayFrameType Type => WebRelayFrameType.Pong;
}
