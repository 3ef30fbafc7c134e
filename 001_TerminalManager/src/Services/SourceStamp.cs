namespace TerminalManager.Services;

/// <summary>
/// The source file of an upload as it stood when the attempt began.
/// </summary>
/// <param name="Size">The source file's length when the attempt began.</param>
/// <param name="Modified">The source file's last-write time when the attempt began.</param>
public readonly record struct SourceStamp(long Size, DateTime Modified);
