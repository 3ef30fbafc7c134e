/*
 * Turns failed BraromexCloud responses into a typed exception and defines the JSON records that
 * successful write, delete, login and user-info responses deserialize into. From reads the error
 * body case-insensitively into ApiError, copies its message, error code, conflict details and
 * retry delay, and uses a status-code message when the body gives no message. The records map
 * snake_case JSON names onto their properties through JsonPropertyName attributes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TerminalManager.Services;

/// <summary>A failed BraromexCloud request carrying the API's decoded { message, error, entity, id,
/// updated_at, deleted, retry_after } body. </summary>
public sealed class BraromexCloudApiException : InvalidOperationException
{
    public int StatusCode { get; }
    public string? ErrorCode { get; }
    public string? ConflictEntity { get; }
    public int? ConflictId { get; }
    public string? ConflictUpdatedAt { get; }
    public bool ConflictDeleted { get; }
    public bool HasRetryAfter { get; }
    public int? RetryAfterSeconds { get; }

    private BraromexCloudApiException(string message, int status, string? errorCode, string? entity, int? id, string? updatedAt, bool deleted, int? retryAfterBody, int? retryAfterHeader)
        : base(message)
    {
        StatusCode = status;
        ErrorCode = errorCode;
        ConflictEntity = entity;
        ConflictId = id;
        ConflictUpdatedAt = updatedAt;
        ConflictDeleted = deleted;
        // HasRetryAfter is true only for a usable body value, and the body value wins over the
        // header: body "30" with header 60 gives 30 and true, while no body value with header 60
        // gives 60 and false.
        HasRetryAfter = retryAfterBody is not null;
        RetryAfterSeconds = retryAfterBody ?? retryAfterHeader;
    }

    /// <summary>Thrown locally when the caller has no saved BURSUcloud session.</summary>
    internal static BraromexCloudApiException SignInRequired()
        => new("Sign in to BURSUcloud first.", 401, "sign_in_required", null, null, null, false, null, null);

    /// <summary>Maps a non-2xx response to the richest message the API provided: the JSON 'message'
    /// field when present, otherwise a standard one-line summary of the status.</summary>
    internal static BraromexCloudApiException From(string body, System.Net.HttpStatusCode status, int? retryAfterHeader = null)
    {
        string? message = null, errorCode = null, entity = null, updatedAt = null;
        int? id = null;
        bool deleted = false;
        int? retryAfterBody = null;
        try
        {
            // A JSON body of null deserializes to a null ApiError, so every field below stays null
            // through the null-conditional reads.
            var e = JsonSerializer.Deserialize<BraromexCloudAccountClient.ApiError>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            message = e?.Message;
            errorCode = e?.Error;
            entity = e?.Entity;
            id = e?.Id;
            updatedAt = e?.UpdatedAt;
            deleted = e?.Deleted ?? false;
            retryAfterBody = WholeNumber(e?.RetryAfter);
        }
        catch { /* non-JSON error body */ }
        // A missing or whitespace message falls back to a summary, for example "BURSUcloud request
        // failed (429)." for status 429.
        return new BraromexCloudApiException(string.IsNullOrWhiteSpace(message) ? $"BURSUcloud request failed ({(int)status}).": message, (int)status, errorCode, entity, id, updatedAt, deleted, retryAfterBody, retryAfterHeader);
    }

    /// <summary>
    /// Reads retry_after as a JSON number or a numeric string; any other kind, or text that does
    /// not parse, yields null.
    /// </summary>
    private static int? WholeNumber(JsonElement? value)
    {
        if (value is not { } v) return null;
        long parsed;
        switch (v.ValueKind)
        {
            case JsonValueKind.String:
                // Only a leading sign is allowed, so "-5" parses but " 30" and "1.5" return null.
                if (!long.TryParse(v.GetString(), System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out parsed)) return null;
                break;
            case JsonValueKind.Number:
                // TryGetInt64 rejects fractional numbers such as 2.5 and numbers outside the long
                // range.
                if (!v.TryGetInt64(out parsed)) return null;
                break;
            default:
                return null;
        }
        // Clamping keeps the cast from wrapping, so 5000000000 becomes int.MaxValue; negative
        // values pass through unchanged.
        return (int)Math.Clamp(parsed, int.MinValue, int.MaxValue);
    }
}

/// <summary>
/// When the response omits the creator fields, the constructor defaults apply, so CreatedByExists
/// is true and the other three are null.
/// </summary>
public sealed record CloudWriteResult(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("id")] int? Id,
    [property: JsonPropertyName("updated_at")] string? UpdatedAt,
    [property: JsonPropertyName("created_by")] int? CreatedBy = null,
    [property: JsonPropertyName("created_by_name")] string? CreatedByName = null,
    [property: JsonPropertyName("created_by_exists")] bool CreatedByExists = true,
    [property: JsonPropertyName("created_stamp")] string? CreatedStamp = null);
/// <summary>
/// All four fields are non-nullable, so a null JSON value for id fails deserialization.
/// </summary>
public sealed record BraromexCloudDeletedItem(
    [property: JsonPropertyName("entity")] string Entity,
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("deleted_at")] string DeletedAt);
public sealed record LoginResult(
    [property: JsonPropertyName("user")] ApiUser? User,
    [property: JsonPropertyName("session")] ApiSession? Session);
public sealed record ApiUser(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("email")] string Email);
/// <summary>
/// User is nullable, so a response without a user object deserializes with User set to null.
/// </summary>
public sealed record MeResult(
    [property: JsonPropertyName("user")] MeUser? User);
public sealed record MeUser(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("auth_provider")] string AuthProvider,
    [property: JsonPropertyName("session_auth_provider")] string? SessionAuthProvider = null);
