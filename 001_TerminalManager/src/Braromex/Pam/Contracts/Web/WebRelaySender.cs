namespace Braromex.Pam.Contracts.Web;

/// <summary>
/// Which side of the relay connection wrote a frame; each side may send only its own kinds.
/// </summary>
public enum WebRelaySender
{
    Relay,
    Gateway,
}
