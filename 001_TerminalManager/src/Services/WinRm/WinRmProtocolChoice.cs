using System;

namespace TerminalManager.Services.WinRm;

/// <summary>Which WinRM session a shell setting asks for.</summary>
public static class WinRmProtocolChoice
{
  /// <summary>True for every shell but "cmd", which runs as a classic WinRS shell.</summary>
  public static bool UsesPowerShellRemoting(string? shell)
    => !string.Equals((shell ?? "").Trim(), "cmd", StringComparison.OrdinalIgnoreCase);
}
