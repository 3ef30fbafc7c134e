using System;

namespace Braromex.Pam.Contracts.Web;

/// <summary>
/// One frame of the web relay protocol: a 4-byte big-endian length and a JSON object whose
/// <c>t</c> field names the <see cref="Type"/>. Frames that carry keys zero them on dispose.
/// </summary>
public abstract record WebRelayFrame : IDisposable
{
    public abstract WebRelayFrameType Type { get; }

    /// <summary>
    /// Frames without key material have nothing to wipe.
    /// </summary>
    public virtual void Dispose()
    {
    }
}
