namespace Braromex.Pam.Contracts.Web;

/// <summary>
/// The kinds of relay frame, in the order of the wire names in <see cref="WebRelayFrames"/>.
/// </summary>
public enum WebRelayFrameType
{
    Open,
    Opened,
    Refused,
    Attach,
    Ok,
    Ping,
    Pong,
    Notice,
    End,
    Close,
    Credential,
    Secret,
}
