using System.Text;

namespace Braromex.Pam.Contracts.Web;

/// <summary>
/// The first frame of a control connection: the web ticket, the client's version and the
/// language for gateway sentences. Answered <c>Opened</c>/<c>Refused</c>.
/// </summary>
public sealed record OpenFrame(string Ticket, string ClientVersion, string UiLanguage) : WebRelayFrame
{
    public override WebRelayFrameType Type => WebRelayFrameType.Open;

    /// <summary>
    /// The ticket is a secret and is always masked.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Ticket = ***, ClientVersion = ").Append(ClientVersion)
               .Append(", UiLanguage = ").Append(UiLanguage);
        return true;
    }
}
