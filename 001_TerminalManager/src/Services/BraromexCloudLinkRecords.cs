/*
 * Immutable records that System.Text.Json maps to and from snake_case JSON fields for cloud folder
 * colors, link agents and their relay URLs, link passes and the last connection use. The agent
 * record derives an online flag and a UTC timestamp from its raw status and last-seen strings
 * instead of storing them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TerminalManager.Services
{
    public sealed record BraromexCloudFolderColor(
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("color")] string Color);

    public sealed record BraromexLinkAgentsBrief(
        [property: JsonPropertyName("agents")] List<BraromexLinkAgentBrief> Agents,
        [property: JsonPropertyName("relay_urls")] List<string> RelayUrls);

    public sealed record BraromexLinkAgentBrief(
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("mode")] string? Mode,
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("home_relay")] string? HomeRelay = null,
        [property: JsonPropertyName("last_seen_at")] string? LastSeenAt = null)
    {
        /// <summary>
        /// The match ignores case, so "Online" or "ONLINE" also count, while a null or any other
        /// status reads as offline.
        /// </summary>
        public bool IsOnline => string.Equals(Status, "online", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// This is recomputed on every read. A timestamp without an offset is taken as UTC, and a
        /// null or unparseable string yields null instead of throwing.
        /// </summary>
        public DateTime? LastSeenUtc
            => DateTimeOffset.TryParse(LastSeenAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var value)
                ? value.UtcDateTime
                : null;
    }

    public sealed record BraromexLinkPass(
        [property: JsonPropertyName("pass")] string? Pass,
        [property: JsonPropertyName("expires_at")] string? ExpiresAt,
        [property: JsonPropertyName("agent_id")] string? AgentId,
        [property: JsonPropertyName("relay_urls")] List<string>? RelayUrls)
    {
        /// <summary>
        /// The printed form shows only AgentId and ExpiresAt, so the pass string and relay URLs
        /// stay out of any text built from ToString.
        /// </summary>
        public override string ToString()
            => $"BraromexLinkPass {{ AgentId = {AgentId}, ExpiresAt = {ExpiresAt} }}";
    }

    public sealed record BraromexCloudConnectionUse(
        [property: JsonPropertyName("last_connected_at")] string? LastConnectedAt,
        [property: JsonPropertyName("last_connected_by")] string? LastConnectedBy);
}
