using System;
using System.Collections.Generic;

namespace TerminalManager.Services;

/// <summary>
/// One refusal, one notice — PER AGENT: the same kind of refusal for the same agent
/// stays quiet once told. A different refusal is told on its own.
/// </summary>
public sealed class HighPerformanceNoticeGate
{
    private readonly HashSet<string> _told = new(StringComparer.Ordinal);

    /// <returns>true exactly when the caller tells; false when this refusal was already voiced</returns>
    public bool ShouldTell(string agentId, Exception refused)
    {
        string kind;
        if (refused is BraromexLink.BraromexLinkException ble)
            kind = ble.Failure == BraromexLink.BraromexLinkFailure.HighPerformanceRefused
                ? "hp:" + (ble.Detail ?? "").Split(':')[0]
                : ble.Failure.ToString();
        else kind = refused.GetType().Name;
        // The agent id is lower-cased and a null id keys as empty; the lock makes check-and-add
        // one step across threads.
        lock (_told) return _told.Add((agentId ?? "").ToLowerInvariant() + "|" + kind);
    }
}
