/*
 * Declares the JSON shapes of AI-key secret records: each item maps the names "id", "uid" and
 * "key_ciphertext" onto its properties, and a result record holds a list of those items under
 * "ai_keys".
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace TerminalManager.Services
{
    // ── Vault secret record shapes ─────────────
    public sealed record BraromexCloudAiSecret(
        [property: JsonPropertyName("id")] int Id,
        [property: JsonPropertyName("uid")] string Uid,
        [property: JsonPropertyName("key_ciphertext")] string KeyCiphertext);

    /// <summary>
    /// When System.Text.Json reads JSON that has no "ai_keys" property, it passes the default value
    /// to this constructor, so AiKeys is null rather than an empty list.
    /// </summary>
    internal sealed record VaultAiSecretsResult(
        [property: JsonPropertyName("ai_keys")] List<BraromexCloudAiSecret> AiKeys);
}
