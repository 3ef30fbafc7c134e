/*
 * Immutable records carrying gateway database connection settings, client tab text and certificate
 * file paths.
 */
namespace TerminalManager.Services.PamGateway;

/// <summary>
/// Unless set, the CA file is a fixed PEM name, both flags are false and TdsEncryption is null.
/// </summary>
public sealed record PamDbConnectInfo(
    string Protocol,
    string Host,
    int Port,
    string User,
    string Database,
    string CaFile = "braromex-pam-gateway.pem",
    bool UseSystemRoots = false,
    bool OnWindows = false,
    string? TdsEncryption = null);

public sealed record PamDbClientTab(string Id, string Kind, string Text);

public sealed record PamGatewayCertificateFiles(string PemPath, string CerPath);
