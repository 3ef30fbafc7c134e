namespace TerminalManager.Services;

/// <summary>The TLS choice of a PostgreSQL connection: full certificate verification, an encrypted connection that accepts a self-signed certificate, or none.</summary>
public enum PostgreSqlEncryption
{
    VerifyFull,
    TrustSelfSigned,
    Off,
}
