using System;
using System.Threading;
using System.Threading.Tasks;

namespace TerminalManager.Services.LocalServers;

/// <summary>One running server of <see cref="LocalServerManager"/>: started once, stopped once, then disposed. </summary>
public interface ILocalServerHost : IAsyncDisposable
    {
    /// <summary>Binds the port and starts taking clients; throws when the port cannot be had. </summary>
    Task StartAsync(CancellationToken ct);

    /// <summary>Stops listening and ends the sessions that are open. </summary>
    Task StopAsync();
    }
