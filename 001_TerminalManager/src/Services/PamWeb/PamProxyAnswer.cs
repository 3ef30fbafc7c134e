using System;
using System.Threading;

namespace TerminalManager.Services.PamWeb;

/// <summary>Answers only the hosted app's own proxy challenge.</summary>
public sealed class PamProxyAnswer
{
    /// <summary>
    /// Answers the proxy authentication challenge once per instance; any later challenge for the
    /// relay is cancelled and counted.
    /// </summary>
    private readonly int _relayPort;
    private int _answered;
    private int _cancelled;

    public PamProxyAnswer(int relayPort)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(relayPort, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(relayPort, 65535);
        _relayPort = relayPort;
    }

    public int Answered => Volatile.Read(ref _answered);
    public int Cancelled => Volatile.Read(ref _cancelled);

    public Verdict Decide(string? challengeUri)
    {
        if (!IsRelay(challengeUri)) return Verdict.LeaveToBrowser;
        // Atomic so two challenges racing on different threads cannot both be answered.
        if (Interlocked.CompareExchange(ref _answered, 1, 0) == 0)
            return Verdict.Answer;
        Interlocked.Increment(ref _cancelled);
        return Verdict.Cancel;
    }

    /// <summary>
    /// Only plain http to the IPv4 loopback literal on this relay's port, with no user info,
    /// counts; a hostname such as localhost is left to the browser.
    /// </summary>
    private bool IsRelay(string? uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttp
        && u.HostNameType == UriHostNameType.IPv4
        && u.Host == "127.0.0.1"
        && u.Port == _relayPort
        && string.IsNullOrEmpty(u.UserInfo);

    public enum Verdict { Answer, Cancel, LeaveToBrowser }
}
