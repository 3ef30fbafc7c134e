namespace TerminalManager.Services.LocalServers;

/// <summary>The servers that can share a folder of this PC.</summary>
public enum LocalServerKind
{
    Tftp,
    Ftp,
    Sftp,
    Http,
}

/// <summary>What a local server is doing.</summary>
public enum LocalServerState
{
    Stopped = 0,
    Running,
    Failed,
    /// <summary>Another program holds the port.</summary>
    PortBusy,
    /// <summary>The port needs rights this process does not have.</summary>
    NeedsPrivilege,
}

/// <summary>What a <see cref="LocalServerEvent"/> reports.</summary>
public enum LocalServerEventCode
{
    Started,
    Stopped,
    LoginOk,
    LoginFailed,
    LockedOut,
    Denied,
    Listed,
    Read,
    Wrote,
    NotFound,
    TooManyClients,
    Error,
}
