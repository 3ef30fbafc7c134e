/*
 * Declares a relay frame typed End that carries a reason and a sentence.
 */
namespace Braromex.Pam.Contracts.Web;

public sealed record EndFrame(string Reason, string Sentence) : WebRelayFrame
{
    public override WebRelayFrameType Type => WebRelayFrameType.End;
}
