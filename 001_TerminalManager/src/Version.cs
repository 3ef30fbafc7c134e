using TerminalManager.Services;

namespace TerminalManager;

/// <summary>The version of the running program, as shown in reports and error windows.</summary>
public static class Version
{
    /// <summary>The running program's version, without the build suffix.</summary>
    public static string Current => SupportReport.AppVersion();
}
