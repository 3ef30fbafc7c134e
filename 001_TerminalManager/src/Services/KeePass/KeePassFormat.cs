namespace TerminalManager.Services.KeePass;

/// <summary>The kinds of KeePass file the importer reads, told apart by their first bytes.</summary>
internal enum KeePassFormat
{
    /// <summary>KDBX 3.x or 4.x database.</summary>
    Kdbx,
    /// <summary>KeePass 1.x (.kdb) database.</summary>
    Kdb1,
    /// <summary>Unencrypted KeePass 2 XML export.</summary>
    Xml,
    /// <summary>KeePass 1.x CSV export.</summary>
    Csv1,
    /// <summary>KeePassXC CSV export.</summary>
    CsvXc,
}

/// <summary>What an entry whose URL names no protocol becomes.</summary>
internal enum KeePassBareHostRule
{
    /// <summary>An SSH connection to the host.</summary>
    Ssh,
    /// <summary>A remote desktop connection to the host.</summary>
    Rdp,
    /// <summary>Only a credential; no connection is made for it.</summary>
    CredentialOnly,
}
