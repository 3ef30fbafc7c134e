/*
 * Declares a relay frame that carries no payload and reports its type as Close.
 */
namespace Braromex.Pam.Contracts.Web;

public sealed record CloseFrame() : WebRelayFrame
{
    public override WebRelayFrameType Type => WebRelayFrameType.Close;
}
