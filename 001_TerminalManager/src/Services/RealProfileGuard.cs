using System.IO;

namespace TerminalManager.Services;

/// <summary>Thrown when a run with a data root of its own would touch the real profile.</summary>
public sealed class RealProfileAccessException : IOException
{
    public RealProfileAccessException(string path)
        : base($"This run keeps its data under FENNENEX_DATA_ROOT and may not touch the real profile: {path}")
    {
    }
}

/// <summary>
/// Keeps a run that set FENNENEX_DATA_ROOT (a test or a second, separate installation) out of the
/// real profile under the roaming AppData folder.
/// </summary>
public static class RealProfileGuard
{
    private static readonly string RealRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenneNex");

    /// <summary>Returns the path unchanged, or throws when a guarded run reaches into the real profile.</summary>
    public static string Check(string path)
    {
        var configured = Environment.GetEnvironmentVariable("FENNENEX_DATA_ROOT");
        if (string.IsNullOrWhiteSpace(configured) || string.IsNullOrEmpty(path))
        {
            return path;
        }
        var full = Path.GetFullPath(path);
        var real = Path.GetFullPath(RealRoot);
        if (full.Equals(real, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(real.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new RealProfileAccessException(full);
        }
        return path;
    }
}
