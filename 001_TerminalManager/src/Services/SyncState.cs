namespace TerminalManager.Services;

/// <summary>Where a database's synchronisation stands, as the toolbar shows it.</summary>
public enum SyncState
{
    /// <summary>Nothing to synchronise (a local file).</summary>
    Disabled,
    /// <summary>Attached, nothing tried yet.</summary>
    Idle,
    /// <summary>The server answers.</summary>
    Online,
    /// <summary>The server cannot be reached; changes are queued.</summary>
    Offline,
    /// <summary>Queued changes are being sent.</summary>
    Syncing,
}

/// <summary>What removing a row that lives under a temporary id found.</summary>
public enum TempRowDeleted
{
    /// <summary>Its create already reached the server, which gave it a real id.</summary>
    Mapped,
    /// <summary>Its create was still queued and was dropped with it.</summary>
    Dropped,
    /// <summary>Nothing was queued or mapped for it.</summary>
    Unknown,
}
