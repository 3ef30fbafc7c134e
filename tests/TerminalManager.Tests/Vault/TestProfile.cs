using TerminalManager.Services;

namespace TerminalManager.Tests.Vault;

/// <summary>
/// One throw-away data root for the run (FENNENEX_DATA_ROOT), so settings, profile folders and
/// offline caches never reach the real profile.
/// </summary>
internal static class TestProfile
{
    private static readonly object Gate = new();

    public static string Root()
    {
        lock (Gate)
        {
            var root = Environment.GetEnvironmentVariable("FENNENEX_DATA_ROOT");
            if (string.IsNullOrEmpty(root))
            {
                root = Directory.CreateTempSubdirectory("tm-data-").FullName;
                Environment.SetEnvironmentVariable("FENNENEX_DATA_ROOT", root);
            }
            if (ProfilePaths.Root != root) ProfilePaths.Configure(root);
            return root;
        }
    }

    /// <summary>A fresh SQLite file path under the root.</summary>
    public static string NewDbPath(string name) =>
        Path.Combine(Root(), name + "-" + Guid.NewGuid().ToString("N")[..8] + ".db");
}

/// <summary>
/// The vault key and the sync engines are process-wide, and the sync tests stop PostgreSQL: these
/// tests run in the data tests' PostgreSQL collection, which runs alone.
/// </summary>
internal static class VaultCollection
{
    public const string Name = "PostgreSQL server";
}
