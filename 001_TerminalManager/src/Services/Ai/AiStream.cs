using System.Net;
using System.Text;
using System.Text.Json;

namespace TerminalManager.Services.Ai;

/// <summary>
/// Shared rules for the providers' server-sent-event streams: parsing one event, telling a
/// complete stream from a cut one, reading an error body within bounds and the wait before a retry.
/// </summary>
internal static class AiStream
{
    private const int MaxEventChars = 4 * 1024 * 1024;
    private const int MaxErrorBodyBytes = 16 * 1024;
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(30);

    internal static JsonDocument ParseEvent(string data)
    {
        if (data.Length > MaxEventChars) throw TooLarge();
        try { return JsonDocument.Parse(data, new JsonDocumentOptions { MaxDepth = 64 }); }
        catch (JsonException) { throw Unreadable(); }
    }

    internal static Exception Unreadable() =>
        new AiProviderResponseException("The AI provider sent a response that could not be read.");

    internal static Exception TooLarge() =>
        new AiProviderResponseException("The AI provider sent a response part that is too large.");

    /// <summary>
    /// Throws when the stream carried no event at all, ended before "[DONE]" or a finish reason, or
    /// was cut off by the length limit while it held tool calls, so no partial action is run.
    /// </summary>
    internal static void CheckComplete(bool doneSeen, string? finishReason, bool bodyHadNoEvents, bool hasToolCalls)
    {
        if (bodyHadNoEvents) throw Unreadable();
        if (!doneSeen && string.IsNullOrEmpty(finishReason))
            throw new AiProviderResponseException("The AI response stream ended before it was complete.");
        if (finishReason == "length" && hasToolCalls)
            throw new AiProviderResponseException("The AI response was cut off by the provider's length limit. A cut-off action is never run.");
        if (finishReason == "content_filter")
            throw new AiProviderResponseException("The AI provider blocked this response with its safety filter.");
    }

    /// <summary>Reads at most 16 KB of an error body as text, with secrets hidden.</summary>
    internal static async Task<string> ReadErrorBodyAsync(HttpContent content, CancellationToken ct)
    {
        try
        {
            await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            var buffer = new byte[MaxErrorBodyBytes];
            var read = 0;
            while (read < buffer.Length)
            {
                var n = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
                if (n == 0) break;
                read += n;
            }
            var text = Encoding.UTF8.GetString(buffer, 0, read).Trim();
            if (read == buffer.Length) text += "…";
            return AiSecretRedactor.Redact(text).Text;
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException)
        {
            return "";
        }
    }

    /// <summary>
    /// The server's Retry-After when it gives one, otherwise 1, 2, 4… seconds by attempt; never
    /// more than 30 seconds.
    /// </summary>
    internal static TimeSpan RetryDelay(HttpResponseMessage response, int attempt)
    {
        var retryAfter = response.Headers.RetryAfter;
        TimeSpan? asked = retryAfter?.Delta
            ?? (retryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : null);
        if (asked is { } delay)
            return delay < TimeSpan.Zero ? TimeSpan.Zero : delay > MaxRetryDelay ? MaxRetryDelay : delay;
        var backoff = TimeSpan.FromSeconds(Math.Pow(2, Math.Clamp(attempt, 0, 4)));
        return backoff > MaxRetryDelay ? MaxRetryDelay : backoff;
    }
}
