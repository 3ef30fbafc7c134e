namespace TerminalManager.Services;

/// <summary>What the user chose when a server presented a host key or certificate that is not pinned yet.</summary>
public enum HostKeyDecision
{
    /// <summary>Do not connect.</summary>
    Reject,
    /// <summary>Connect this time without storing the key.</summary>
    TrustOnce,
    /// <summary>Connect and pin the key for later connections.</summary>
    TrustAndRemember,
}
