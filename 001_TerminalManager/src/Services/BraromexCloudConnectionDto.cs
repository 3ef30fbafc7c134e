using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TerminalManager.Services;

/// <summary>
/// JSON shape of one connection record on the cloud connections API.
/// </summary>
public sealed record BraromexCloudConnectionDto(
    [property: JsonPropertyName("id")]                       int Id,
    [property: JsonPropertyName("name")]                     string? Name,
    [property: JsonPropertyName("type")]                     string? Type,
    [property: JsonPropertyName("host")]                     string? Host,
    [property: JsonPropertyName("port")]                     int? Port,
    [property: JsonPropertyName("username")]                 string? Username,
    [property: JsonPropertyName("group")]                    string? Group,
    [property: JsonPropertyName("notes")]                    string? Notes,
    [property: JsonPropertyName("credential_id")]            int? CredentialId,
    [property: JsonPropertyName("credential_name")]          string? CredentialName,
    [property: JsonPropertyName("password_state")]           string? PasswordState,
    [property: JsonPropertyName("password")]                 string? Password,
    [property: JsonPropertyName("item_uid")]                 string? ItemUid,
    [property: JsonPropertyName("secret_slot")]              string? SecretSlot,
    [property: JsonPropertyName("secret_uid")]               string? SecretUid,
    [property: JsonPropertyName("ssh_key")]                  string? SshKey,
    [property: JsonPropertyName("is_favorite")]              bool IsFavorite,
    [property: JsonPropertyName("tags")]                     string? Tags,
    [property: JsonPropertyName("last_connected_at")]        string? LastConnectedAt,
    [property: JsonPropertyName("ssh_auth_method")]          string? SshAuthMethod,
    [property: JsonPropertyName("ssh_private_key_path")]     string? SshPrivateKeyPath,
    [property: JsonPropertyName("ssh_key_passphrase")]       string? SshKeyPassphrase,
    [property: JsonPropertyName("ssh_keepalive_seconds")]    int? SshKeepAliveSeconds,
    [property: JsonPropertyName("ssh_connect_timeout_seconds")] int? SshConnectTimeoutSeconds,
    [property: JsonPropertyName("ssh_jump_host_id")]         int? SshJumpHostId,
    [property: JsonPropertyName("ssh_is_jump_host")]         bool SshIsJumpHost,
    [property: JsonPropertyName("terminal_right_click_mode")] string? TerminalRightClickMode,
    [property: JsonPropertyName("rdp_options")]              string? RdpOptions,
    [property: JsonPropertyName("protocol_options")]         string? ProtocolOptions,
    [property: JsonPropertyName("updated_at")]               string? UpdatedAt = null,
    [property: JsonPropertyName("created_by")]               int? CreatedBy = null,
    [property: JsonPropertyName("created_by_name")]          string? CreatedByName = null,
    [property: JsonPropertyName("created_by_exists")]        bool CreatedByExists = true,
    [property: JsonPropertyName("revealed")]                 bool? Revealed = null,
    [property: JsonPropertyName("last_connected_by")]        string? LastConnectedBy = null,
    [property: JsonPropertyName("link_agent_id")]            string? LinkAgentId = null,
    [property: JsonPropertyName("created_stamp")]            string? CreatedStamp = null,
    [property: JsonPropertyName("os")]                       string? Os = null,
    [property: JsonPropertyName("os_manual")]                bool? OsManual = null,
    [property: JsonPropertyName("icon")]                     string? Icon = null,
    [property: JsonPropertyName("icon_color")]               string? IconColor = null,
    [property: JsonPropertyName("can_edit")]                 bool? CanEdit = null);
