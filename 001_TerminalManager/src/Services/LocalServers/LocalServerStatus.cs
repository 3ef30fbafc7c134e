using System.Text;

namespace TerminalManager.Services.LocalServers;

/// <summary>
/// What a server is doing now — <see cref="ToString"/> never reveals the password. </summary>
public sealed record LocalServerStatus(LocalServerKind Kind, LocalServerState State, LocalServerOptions Options, string? Password, string? Fingerprint, string? Error, int? TriedPort = null)
    {
    /// <summary>
    /// Masks the password so that a status written into a log line or shown in a debugger does
    /// not carry it; the other members print as usual. <see cref="Password"/> itself stays
    /// reachable as a property for code that genuinely needs it. </summary>
    private bool PrintMembers(StringBuilder builder) =>
        builder.Append("Kind = ").Append(Kind)
            .Append(", State = ").Append(State)
            .Append(", Options = ").Append(Options)
            .Append(", Password = ").Append(Password is null ? "null" : "***")
            .Append(", Fingerprint = ").Append(Fingerprint)
            .Append(", Error = ").Append(Error)
            .Append(", TriedPort = ").Append(TriedPort)
            is var sb && true;
    }
