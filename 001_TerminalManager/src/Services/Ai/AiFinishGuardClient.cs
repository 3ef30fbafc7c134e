using System.Runtime.CompilerServices;
using Google.GenAI.Types;
using Microsoft.Extensions.AI;

namespace TerminalManager.Services.Ai;

internal sealed class AiFinishGuardClient : DelegatingChatClient
{
    public AiFinishGuardClient(IChatClient inner) : base(inner) { }

    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Updates carrying tool calls are held back until the stream ends, so a call from a
        // cut-off response is never passed on; text updates stream through at once.
        var buffered = new List<ChatResponseUpdate>();
        ChatFinishReason? finishReason = null;
        string? providerRefusal = null;
        await foreach (var update in base.GetStreamingResponseAsync(messages, options, cancellationToken).ConfigureAwait(false))
        {
            if (update.FinishReason is { } finish)
                finishReason = finish;
            // A later non-null refusal replaces an earlier one, and a null never clears it.
            providerRefusal = RawRefusal(update.RawRepresentation) ?? providerRefusal;
            if (update.Contents.OfType<ErrorContent>().FirstOrDefault() is { } providerError)
                throw new AiProviderResponseException(string.IsNullOrWhiteSpace(providerError.Message) ? "The AI provider could not finish this response." : providerError.Message);

            var calls = update.Contents.OfType<FunctionCallContent>().ToList();
            if (calls.Count > 0)
            {
                foreach (var call in calls) CheckToolCallSize(call);
                buffered.Add(update);
            }
            else
            {
                yield return update;
            }
        }

        // A length cut-off is detected either from the finish reason or from the raw provider
        // update, which reports it only through this exact message text.
        var truncated = finishReason == ChatFinishReason.Length ||
                        providerRefusal == "The AI response was cut off by the provider's length limit. A cut-off action is never run.";
        // Truncation throws only when tool calls were buffered; a cut-off text-only reply ends
        // normally with a Length finish marker instead.
        if (truncated && buffered.Count > 0)
            throw new AiProviderResponseException("The AI response was cut off by the provider's length limit. A cut-off action is never run.");
        // The length message is excluded here because truncation is handled above; any other raw
        // refusal becomes a failure.
        if (providerRefusal is { } refusal && providerRefusal != "The AI response was cut off by the provider's length limit. A cut-off action is never run.")
            throw new AiProviderResponseException(refusal);
        if (finishReason == ChatFinishReason.ContentFilter)
            throw new AiProviderResponseException("The AI provider blocked this response with its safety filter.");

        // Buffered updates are empty on this path, so this marker is the last update yielded.
        if (truncated)
            yield return new ChatResponseUpdate { Role = ChatRole.Assistant, FinishReason = ChatFinishReason.Length };

        foreach (var update in buffered) yield return update;
    }

    private static void CheckToolCallSize(FunctionCallContent call)
    {
        if ((call.Name?.Length ?? 0) > 256) throw AiStream.TooLarge();
        long argumentBytes = 0;
        // Size is counted in characters of each argument's string form, not encoded bytes; for
        // example, two values of 600,000 characters each total 1,200,000 and exceed the limit.
        foreach (var value in call.Arguments?.Values ?? [])
            argumentBytes += value?.ToString()?.Length ?? 0;
        if (argumentBytes > 1_048_576) throw AiStream.TooLarge();
    }

    private static string? RawRefusal(object? raw) => raw switch
    {
        GenerateContentResponse response => GeminiRefusal(response),
        _ when raw?.GetType().Name == "StreamingResponseIncompleteUpdate" =>
            Property(Property(Property(raw, "Response"), "IncompleteStatusDetails"), "Reason")?.ToString()?.Contains("filter", StringComparison.OrdinalIgnoreCase) == true
                ? "The AI provider blocked this response with its safety filter."
                : "The AI response was cut off by the provider's length limit. A cut-off action is never run.",
        _ when raw?.GetType().Name == "StreamingResponseFailedUpdate" =>
            Property(Property(Property(raw, "Response"), "Error"), "Message") is string { Length: > 0 } message ? message : "The AI provider could not finish this response.",
        _ => null
    };

    private static object? Property(object? value, string name) => value?.GetType().GetProperty(name)?.GetValue(value);

    private static string? GeminiRefusal(GenerateContentResponse response)
    {
        if (response.PromptFeedback?.BlockReason is not null)
            return "The AI provider blocked this response with its safety filter.";
        // Underscores are removed and casing is normalised so "MAX_TOKENS" and "MaxTokens" both
        // match "MAXTOKENS".
        var reason = response.Candidates?.FirstOrDefault()?.FinishReason?.ToString()
            ?.Replace("_", "", StringComparison.Ordinal).ToUpperInvariant();
        return reason switch
        {
            null or "STOP" or "FINISHREASONUNSPECIFIED" => null,
            "MAXTOKENS" => "The AI response was cut off by the provider's length limit. A cut-off action is never run.",
            "MALFORMEDFUNCTIONCALL" or "UNEXPECTEDTOOLCALL" => "The AI provider could not finish this response.",
            _ => "The AI provider blocked this response with its safety filter."
        };
    }
}
