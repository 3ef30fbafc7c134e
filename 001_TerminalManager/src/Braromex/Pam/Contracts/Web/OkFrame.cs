namespace Braromex.Pam.Contracts.Web;

/// <summary>
/// A successful acknowledgment, e.g. the answer to an <see cref="AttachFrame"/>.
/// </summary>
public sealed record OkFrame : WebRelayFrame
{
    /// <summary>
    /// No payload, so it says nothing about which request it answers.
    /// </summary>
    public override WebRelayFrameType Type => WebRelayFrameType.Ok;
}
