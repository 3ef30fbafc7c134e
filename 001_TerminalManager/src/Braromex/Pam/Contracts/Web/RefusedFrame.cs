namespace Braromex.Pam.Contracts.Web;

/// <summary>
/// A refusal. <see cref="Code"/> is the refusal key; <see cref="Sentence"/>
/// is optional display text, possibly null.
/// </summary>
public sealed record RefusedFrame(string Code, string? Sentence) : WebRelayFrame
{
    /// <summary>
    /// Code is the key that receivers act on, while Sentence may be null.
    /// </summary>
    public override WebRelayFrameType Type => WebRelayFrameType.Refused;
}
