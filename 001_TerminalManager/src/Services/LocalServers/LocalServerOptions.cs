namespace TerminalManager.Services.LocalServers;

/// <summary>How one local server is set up: the folder it shares, where it listens and who may log in.</summary>
public sealed record LocalServerOptions(LocalServerKind Kind, string Folder, int Port, string BindAddress, bool AllowWrite, string User, bool AllowAnonymous)
    {
    /// <summary>The options a server starts with before the operator changes anything: its own
    /// folder and standard port, listening on every address, writing only where the protocol
    /// allows it by default, the fixed user and no anonymous login. </summary>
    public static LocalServerOptions Default(LocalServerKind kind) => new(
        kind,
        LocalServerDefaults.Folder(kind),
        LocalServerDefaults.Port(kind),
        "0.0.0.0",
        LocalServerDefaults.AllowWrite(kind),
        LocalServerDefaults.User,
        false);
    }
