namespace TerminalManager.Services.VaultImport;

/// <summary>Shape of a Bitwarden export, from the file itself.</summary>
internal enum BitwardenFormat
{
    /// <summary><c>bw export --format json</c> — plaintext envelope with an <c>items</c> array.</summary>
    Json,

    /// <summary><c>bw export --format encrypted_json</c> — the SDK's format; not implemented here.</summary>
    JsonEncrypted,

    /// <summary><c>bw export --format csv</c> — flat, and <b>may omit URIs</b>.</summary>
    Csv,
}

/// <summary>Shape of a 1Password export, from the file itself.</summary>
internal enum OnePasswordFormat
{
    /// <summary>Modern single-file export.</summary>
    Pux,

    /// <summary>One or two flat CSVs — loses section structure and 2FA.</summary>
    Csv,
}
