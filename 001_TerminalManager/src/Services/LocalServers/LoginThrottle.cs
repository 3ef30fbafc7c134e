using System;
using System.Collections.Generic;

namespace TerminalManager.Services.LocalServers;

/// <summary>
/// Slows down password guessing on a login server: after <see cref="MaxFailures"/> failed logins
/// from one address within <see cref="Window"/>, that address is locked out for
/// <see cref="LockOut"/>. A good login clears its address.
/// </summary>
public sealed class LoginThrottle(TimeProvider clock)
{
    public const int MaxFailures = 5;
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan LockOut = TimeSpan.FromMinutes(2);

    private readonly object _gate = new();
    private readonly Dictionary<string, (int Count, DateTimeOffset First, DateTimeOffset? Until)> _byAddress = new(StringComparer.Ordinal);

    /// <summary>Whether the address may not try a login now.</summary>
    public bool IsLockedOut(string address)
    {
        lock (_gate)
            return _byAddress.TryGetValue(address, out var entry) && entry.Until is { } until && until > clock.GetUtcNow();
    }

    /// <summary>Counts a failed login; true when it locked the address out.</summary>
    public bool Failed(string address)
    {
        var now = clock.GetUtcNow();
        lock (_gate)
        {
            if (!_byAddress.TryGetValue(address, out var entry) || now - entry.First > Window || entry.Until <= now)
                entry = (0, now, null);
            entry.Count++;
            if (entry.Count >= MaxFailures) entry.Until = now + LockOut;
            _byAddress[address] = entry;
            // Old entries go, so the table stays small.
            if (_byAddress.Count > 1024)
                foreach (var key in new List<string>(_byAddress.Keys))
                    if (now - _byAddress[key].First > Window && !(_byAddress[key].Until > now)) _byAddress.Remove(key);
            return entry.Until is not null;
        }
    }

    public void Succeeded(string address)
    {
        lock (_gate) _byAddress.Remove(address);
    }
}
