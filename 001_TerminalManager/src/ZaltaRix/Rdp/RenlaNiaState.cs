namespace ZaltaRix.Rdp;

/// <summary>Session state as brdp_state reports it.</summary>
public enum RenlaNiaState
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
}
