namespace TerminalManager.Services;

/// <summary>A folder path to match stored paths against, held in its normalized form.</summary>
internal struct FolderPathMatch
{
    /// <summary>The path as DatabaseService.NormalizeFolderPath returns it.</summary>
    public string Normalized;
}
