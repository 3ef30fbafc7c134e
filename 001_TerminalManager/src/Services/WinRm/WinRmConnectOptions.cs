using System.Net.Security;

namespace TerminalManager.Services.WinRm;

/// <summary>Where and how a WinRM terminal session connects.</summary>
public sealed class WinRmConnectOptions
{
  public string Host { get; init; } = "";
  public int Port { get; init; } = 5985;
  public string Username { get; init; } = "";
  public string Password { get; init; } = "";
  public bool UseTls { get; init; }

  /// <summary>"cmd" for a classic WinRS shell, anything else for PowerShell remoting.</summary>
  public string Shell { get; init; } = "powershell";
  public bool NoProfile { get; init; }
  public int Codepage { get; init; } = 65001;
  public int OperationTimeoutSeconds { get; init; } = 60;
  public int MaxEnvelopeSizeKb { get; init; } = 512;
  public string? WorkingDirectory { get; init; }

  /// <summary>Checks the server's certificate over HTTPS; null takes the system's check.</summary>
  public RemoteCertificateValidationCallback? CertificateValidation { get; init; }
}
