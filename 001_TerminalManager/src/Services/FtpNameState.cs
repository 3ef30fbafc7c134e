namespace TerminalManager.Services;

/// <summary>Whether a name is already used in a remote FTP folder.</summary>
public enum FtpNameState
{
    Taken,
    Free,
    /// <summary>The server's answer did not tell.</summary>
    Unknown,
}

/// <summary>What a server's listing says about an entry that may be a folder.</summary>
public enum FtpFolderSign
{
    /// <summary>The listing does not tell.</summary>
    NoSign,
    /// <summary>A symbolic link.</summary>
    Link,
    /// <summary>A real folder.</summary>
    Directory,
}
