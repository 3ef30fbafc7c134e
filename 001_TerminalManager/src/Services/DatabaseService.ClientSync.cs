using System.Data.Common;
using System.Text.Json;

namespace TerminalManager.Services;

/* Cloud save: serializing connections into payloads, with owner, marks and secrets. */
public partial class DatabaseService
{
    /* The owner header is built from the cached catalog's current owner of the item, and only added when the owner
       actually changes. */
    private void AddOwnerChange(Dictionary<string, object?> payload, int id, bool isCredential,
        int? owner, string ownerName)
    {
        // A null catalog, from both the cache and the load, leaves the current owner unknown, so
        // any requested owner counts as a change.
        var catalog = _catalogCache ?? LoadCachedCatalog();
        // An id missing from the catalog yields the default tuple (null, null) rather than
        // throwing.
        var (currentOwner, currentOwnerName) = isCredential
            ? (catalog?.Credentials ?? new List<BraromexCloudCredentialDto>()).FirstOrDefault(x => x.Id == id) is { } cred
                ? (cred.CreatedBy, cred.CreatedByName) : default
            : (catalog?.Connections ?? new List<BraromexCloudConnectionDto>()).FirstOrDefault(x => x.Id == id) is { } conn
                ? (conn.CreatedBy, conn.CreatedByName) : default;
        var change = OwnerChange.Compute(currentOwner, currentOwnerName, owner, ownerName);
        // An unchanged owner leaves created_by out entirely, so the payload never resends the
        // owner it already has.
        if (!change.Changed) return;
        payload["created_by"] = change.Chosen;
    }

    /* Drops link_agent_id unless the queued payload JSON carried a LinkAgentId property. */
    internal static void KeepAgentUnlessQueued(Dictionary<string, object?> payload, string payloadJson)
    {
        // Unparseable JSON is treated like JSON without the property, so the agent link is dropped
        // in that case too.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(payloadJson);
            // Only a top-level object is searched; an array or scalar root falls through to the
            // removal.
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                && doc.RootElement.TryGetProperty("LinkAgentId", out _))
                return;
        }
        catch (System.Text.Json.JsonException) { }
        payload.Remove("link_agent_id");
    }

    /// <summary>
    /// Each mark goes out when its edit flag is set, even as null; without the flag it goes out
    /// only on create and only when set, so an untouched mark is never overwritten.
    /// </summary>
    internal static void AddMarks(Dictionary<string, object?> payload, TerminalManager.Models.Client c, bool isCreate)
    {
        var marks = c.Marks;
        var edited = c.MarkFieldsEdited;
        if (edited.HasFlag(TerminalManager.Models.MarkFields.Os)) payload["os"] = marks.Os;
        else if (isCreate && marks.Os != null) payload["os"] = marks.Os;

        // os_manual is a bool, so on create it is sent only when true; false is left to the column
        // default of 0.
        if (edited.HasFlag(TerminalManager.Models.MarkFields.OsManual)) payload["os_manual"] = marks.OsManual;
        else if (isCreate && marks.OsManual) payload["os_manual"] = true;

        if (edited.HasFlag(TerminalManager.Models.MarkFields.Icon)) payload["icon"] = marks.Icon;
        else if (isCreate && marks.Icon != null) payload["icon"] = marks.Icon;

        if (edited.HasFlag(TerminalManager.Models.MarkFields.IconColor)) payload["icon_color"] = marks.IconColor;
        else if (isCreate && marks.IconColor != null) payload["icon_color"] = marks.IconColor;
    }

    /// <summary>Full payload for one connection.</summary>
    private Dictionary<string, object?> CloudClientPayload(Models.Client c, bool? isCreate = null)
    {
        var payload = new Dictionary<string, object?>
        {
            ["name"] = c.Name,
            ["type"] = c.Type,
            ["host"] = c.Host,
            ["port"] = c.Port,
            ["username"] = c.Username,
            ["group_name"] = c.Group ?? "",
            ["notes"] = c.Notes,
            ["is_favorite"] = c.IsFavorite,
            ["tags"] = c.Tags,
            ["last_connected_at"] = c.LastConnectedAt?.ToString("O"),
            ["ssh_auth_method"] = string.IsNullOrWhiteSpace(c.SshAuthMethod) ? null : c.SshAuthMethod,
            ["ssh_private_key_path"] = string.IsNullOrWhiteSpace(c.SshPrivateKeyPath) ? null : c.SshPrivateKeyPath,
            ["ssh_keepalive_seconds"] = c.SshKeepAliveSeconds,
            ["ssh_connect_timeout_seconds"] = c.SshConnectTimeoutSeconds,
            ["ssh_jump_host_id"] = c.SshJumpHostId,
            ["ssh_is_jump_host"] = c.SshIsJumpHost ? 1 : 0,
            ["terminal_right_click_mode"] = string.IsNullOrWhiteSpace(c.TerminalRightClickMode) ? "copy" : c.TerminalRightClickMode,
            ["link_agent_id"] = string.IsNullOrWhiteSpace(c.LinkAgentId) ? null : c.LinkAgentId,
            ["rdp_options"] = System.Text.Json.JsonSerializer.Serialize(c.Rdp ?? new Models.RdpOptions()),
            ["protocol_options"] = System.Text.Json.JsonSerializer.Serialize(c.Protocol ?? new Models.ProtocolOptions()),
        };

        // item_uid is the stable identity across both sides; it is set after the initializer so
        // every payload carries it.
        payload["item_uid"] = c.Uid;
        /* credential_id only goes out for a new item or when the assignment was edited; otherwise a plain save
           would clear it. */
        if (c.Id <= 0 || c.CredentialLinkEdited)
            payload["credential_id"] = c.CredentialId;
        /* The visual marks (os, icon, icon_color) only go out when edited, or on create when set, so a save does not
           erase what the other side holds. */
        AddMarks(payload, c, isCreate ?? c.Id <= 0);
        /* The connection password only travels without an assigned credential; the key secrets carry the clear-with
           marker unless the guard already dropped them. */
        if (c.CredentialId is null or 0)
            AddCloudSecret(payload, "password", c.Password, c.ProtectedPassword, c.PasswordUnavailable, new("clients", c.Uid));
        // An empty string means no clear-with marker, used when the guard already dropped the key
        // secrets.
        var clear = c.SecretsDroppedByGuard ? "" : ClearWithWhenPerItemReveal();
        AddCloudSecret(payload, "ssh_key_passphrase", c.SshKeyPassphrase, c.ProtectedKeyPassphrase, c.KeyPassphraseUnavailable, new("clients#keypass", c.Uid), clear);
        AddCloudSecret(payload, "ssh_key", c.SshKey, c.ProtectedSshKey, c.SshKeyUnavailable, new("clients#sshkey", c.Uid), clear);
        return payload;
    }

    /// <summary>
    /// Empty, whitespace, a JSON null and malformed JSON all give a fresh default instance instead
    /// of an exception.
    /// </summary>
    private static T DeserializeOrNew<T>(string? json) where T : new()
    {
        if (string.IsNullOrWhiteSpace(json)) return new T();
        try { return JsonSerializer.Deserialize<T?>(json) ?? new T(); }
        catch { return new T(); }
    }

    /// <summary>
    /// RoundtripKind keeps the Kind carried by the "O" format used on write, so a UTC stamp stays
    /// UTC; an unparseable value gives null.
    /// </summary>
    private static DateTime? ParseDate(string s) =>
        DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : null;
}
