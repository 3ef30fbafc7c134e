namespace TerminalManager.Services;

/// <summary>How installing a public key on one server ended.</summary>
public enum SshKeyInstallResult
{
    Installed,
    AlreadyThere,
    /// <summary>The account's shell is not a POSIX shell, so the install command could not run.</summary>
    NotPosixShell,
    Failed,
}

/// <summary>The row state of one server in the key install window.</summary>
public enum KeyInstallState
{
    Waiting,
    /// <summary>Connecting and installing.</summary>
    Working,
    Installed,
    AlreadyThere,
    NotPosixShell,
    Failed,
    Skipped,
    Stopped,
}
