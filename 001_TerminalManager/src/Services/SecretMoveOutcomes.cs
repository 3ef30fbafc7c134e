namespace TerminalManager.Services;

/// <summary>What a run of the cloud seal came to.</summary>
public enum CloudSealOutcome
{
    NotStarted,
    NothingToSeal,
    Sealed,
    /// <summary>The database has no master password.</summary>
    NoVault,
    /// <summary>The vault is locked here.</summary>
    Locked,
    /// <summary>Not now: offline, or queued changes come first.</summary>
    Deferred,
    /// <summary>The server refused the seal request.</summary>
    SealRefused,
    /// <summary>The vault changed on the server while the seal ran.</summary>
    VaultChanged,
    Failed,
}

/// <summary>How a move's result is shown to the person.</summary>
public enum SecretMoveShow
{
    Nothing,
    Notice,
    Result,
    Failed,
}

/// <summary>What clearing an unreadable saved secret came to.</summary>
public enum SecretClearOutcome
{
    Cleared,
    /// <summary>The person may not change this row.</summary>
    NotAllowed,
    /// <summary>The value opens now (the vault was unlocked meanwhile); it was kept.</summary>
    NoLongerUnreadable,
    /// <summary>The row changed since the window listed it; nothing was cleared.</summary>
    WindowOutOfDate,
}

/// <summary>Whether the database has a master password, as far as could be read.</summary>
public enum MasterPasswordVault
{
    On,
    Off,
    Unknown,
}

/// <summary>The kind of store a master-password prompt is about.</summary>
public enum MasterPasswordPromptMode
{
    /// <summary>A local SQLite file.</summary>
    Local,
    /// <summary>A PostgreSQL database reached directly.</summary>
    PostgreSql,
    Cloud,
    /// <summary>The privileged-access gateway, which keeps its own secrets.</summary>
    Pam,
}
