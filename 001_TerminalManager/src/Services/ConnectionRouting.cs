using System.Text.Json.Serialization;

namespace TerminalManager.Services;

/// <summary>How a connection is reached: the target host and port, the
/// credential, an optional jump host and gateway.</summary>
public sealed class ConnectionRouting
{
    public string Host { get; set; } = "";
    public int Port { get; set; }
    /// <summary>
    /// Null when no credential is set; the other nullable fields likewise stay null when unused.
    /// </summary>
    public int? CredentialId { get; set; }
    public int? JumpHostId { get; set; }

    public string? GatewayHost { get; set; }

    public string? Type { get; set; }

    public string? Security { get; set; }
    public int? SecurityRules { get; set; }
    /// <summary>
    /// Not serialized with the rest of the routing, so it is not kept in the JSON form.
    /// </summary>
    [JsonIgnore] public string? SecurityVocabulary1 { get; set; }
    /// <summary>
    /// Excluded from JSON like the field above; only GatewayHost itself is written.
    /// </summary>
    [JsonIgnore] public string? GatewayHostVocabulary1 { get; set; }

    public string? LinkAgentId { get; set; }
}
