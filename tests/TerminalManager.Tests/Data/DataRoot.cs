using System.Runtime.CompilerServices;
using TerminalManager.Services;

namespace TerminalManager.Tests.Data;

/// <summary>
/// Keeps every test of this run out of the real profile: the data root the program reads once
/// (FENNENEX_DATA_ROOT) points at a folder of its own before any program class is touched.
/// </summary>
internal static class DataRoot
{
    [ModuleInitializer]
    internal static void PointTheProgramAtATempRoot()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FENNENEX_DATA_ROOT")))
            Environment.SetEnvironmentVariable("FENNENEX_DATA_ROOT",
                Directory.CreateTempSubdirectory("tm-data-root-").FullName);
    }

    /// <summary>Settings of a fresh local store: a new database file under the data root.</summary>
    internal static AppSettings LocalStore() => new()
    {
        DatabaseMode = AppSettings.LocalDatabaseMode,
        DatabasePath = Path.Combine(ProfileFiles.Root, "stores", Guid.NewGuid().ToString("N"), "data.db"),
    };
}
