/*
 * Streams chat completions from DeepSeek's OpenAI-compatible endpoint and turns them into
 * Microsoft.Extensions.AI updates. BuildRequestPayload maps the messages and options into plain
 * dictionaries, BuildRequest puts the constructor's model into them, and SendWithRetryAsync posts
 * them, retrying a fixed set of status codes. The SSE body is then read event by event. Usage,
 * reasoning and text deltas are yielded as they arrive, while tool-call fragments are gathered by
 * index and yielded only after the stream ends and AiStream.CheckComplete has run.
 * GetResponseAsync collects the same stream, and a static helper reads the account balance with
 * its own HttpClient.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace TerminalManager.Services.Ai;

/// <summary>
/// DeepSeek's Chat Completions API (https://api.deepseek.com, OpenAI-compatible)
/// with function calling and streaming. Thinking-mode turns carry their
/// reasoning_content on replay, and cache hit/miss tokens are reported.
/// </summary>
internal sealed class DeepSeekChatClient : IChatClient
{
    /// <summary>
    /// Every streaming request is posted here; the balance query in GetBalanceAsync uses its own
    /// address.
    /// </summary>
    internal const string Endpoint = "https://api.deepseek.com/chat/completions";

    /// <summary>
    /// Web defaults apply to the request body, tool-call arguments and tool results; dictionary
    /// keys are written exactly as given.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Created and owned by this instance and released in Dispose; every request carries the bearer
    /// key and the text/event-stream Accept header.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// Normalized once here; BuildRequest writes it over whatever model BuildRequestPayload derived
    /// from the options.
    /// </summary>
    private readonly string _model;

    /// <summary>
    /// After NormalizeReasoningEffort this holds only "off", "max" or "high".
    /// </summary>
    private readonly string _reasoningEffort;

    /// <summary>
    /// Either null or 64 lowercase hex characters; user_id is added to the payload only when this
    /// is set.
    /// </summary>
    private readonly string? _userId;

    public DeepSeekChatClient(
        string apiKey,
        string model,
        string? reasoningEffort = null,
        string? userIdSeed = null,
        HttpMessageHandler? handler = null)
    {
        _model = AiProviders.NormalizeModel("deepseek", model);
        _reasoningEffort = NormalizeReasoningEffort(reasoningEffort);
        // Opaque account correlation for DeepSeek's abuse attribution. Sending the
        // machine name verbatim would disclose it to a third party; a one-way hash
        // yields a stable per-install id that reveals nothing about the machine.
        _userId = string.IsNullOrWhiteSpace(userIdSeed)
            ? null
            : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(userIdSeed))).ToLowerInvariant();
        // When a handler is supplied, the client takes ownership of it, so disposing this instance
        // disposes the handler too.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: true);
        _http.Timeout = TimeSpan.FromMinutes(3);
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
    }

    /// <summary>
    /// Returns this instance only for unkeyed lookups of a type it implements; every other lookup
    /// gets null.
    /// </summary>
    public object? GetService(Type serviceType, object? serviceKey = null)
        => serviceKey is null && serviceType.IsInstanceOfType(this) ? this : null;

    /// <summary>
    /// Reuses the streaming path and lets ToChatResponseAsync merge the updates, so retries,
    /// in-stream errors and completeness checks behave the same in both modes.
    /// </summary>
    public async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
        => await GetStreamingResponseAsync(messages, options, cancellationToken)
                   .ToChatResponseAsync(cancellationToken)
                   .ConfigureAwait(false);

    /// <summary>
    /// As an async iterator this sends nothing until enumeration starts; the response stays open
    /// until enumeration ends or is abandoned.
    /// </summary>
    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The payload is built once, and SendWithRetryAsync serializes it again on each attempt.
        var payload = BuildRequest(messages, options);
        using var response = await SendWithRetryAsync(payload, cancellationToken).ConfigureAwait(false);
        var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var reader = new SseEventReader(stream);
            // Sorted by stream index, so the final tool calls come out in index order however
            // their fragments interleaved.
            var builders = new SortedDictionary<int, ToolCallBuilder>();
            // Every update in this response shares one id, so consumers merge them into a single
            // assistant message.
            var id = Guid.NewGuid().ToString("N");
            var doneSeen = false;
            string? finishReason = null;
            while (true)
            {
                var data = await reader.ReadEventAsync(cancellationToken).ConfigureAwait(false);
                // A null event means the body has ended without a [DONE] sentinel; CheckComplete
                // decides whether that is acceptable.
                if (data is null)
                    break;

                var line = data.Trim();
                if (line.Length == 0)
                    continue;
                if (line == "[DONE]")
                {
                    // Recording the sentinel lets CheckComplete tell a normal end from a cut-off
                    // stream.
                    doneSeen = true;
                    break;
                }

                using (var document = AiStream.ParseEvent(line))
                {
                    var root = document.RootElement;
                    if (root.ValueKind != JsonValueKind.Object)
                        throw AiStream.Unreadable();

                    // An error object or string inside an HTTP 200 stream still fails the call,
                    // using its message field when present and its raw JSON otherwise.
                    if (root.TryGetProperty("error", out var error) &&
                        error.ValueKind is JsonValueKind.Object or JsonValueKind.String)
                    {
                        throw new HttpRequestException("DeepSeek: " +
                            (TryString(error, "message", out var failureDescription) ? failureDescription : error.ToString()));
                    }

                    // Example: prompt_tokens 1000, prompt_cache_hit_tokens 800 and
                    // prompt_cache_miss_tokens 200 give InputTokenCount 1000,
                    // CachedInputTokenCount 800 and an additional cache_miss_tokens count of 200.
                    if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
                    {
                        // ReasoningTokenCount prefers a top-level reasoning_tokens and otherwise
                        // reads completion_tokens_details; any missing or non-integer field stays
                        // null.
                        var details = new UsageDetails
                        {
                            InputTokenCount = Long(usage, "prompt_tokens"),
                            OutputTokenCount = Long(usage, "completion_tokens"),
                            TotalTokenCount = Long(usage, "total_tokens"),
                            CachedInputTokenCount = Long(usage, "prompt_cache_hit_tokens"),
                            ReasoningTokenCount = Long(usage, "reasoning_tokens") ??
                                                  (usage.TryGetProperty("completion_tokens_details", out var completion)
                                                      ? Long(completion, "reasoning_tokens")
                                                      : null)
                        };
                        // A zero or missing miss count leaves AdditionalCounts unset.
                        if (Long(usage, "prompt_cache_miss_tokens") is { } missed && missed > 0)
                        {
                            details.AdditionalCounts = new AdditionalPropertiesDictionary<long>
                            {
                                ["cache_miss_tokens"] = missed
                            };
                        }
                        var update = Update(id, new UsageContent(details));
                        yield return update;
                    }

                    if (!root.TryGetProperty("choices", out var choices))
                    {
                        // Some frames (e.g. usage-only frames) carry no choices.
                        continue;
                    }

                    if (choices.ValueKind != JsonValueKind.Array)
                        throw AiStream.Unreadable();
                    // An empty choices array carries nothing to read, so the frame is skipped
                    // without error.
                    if (choices.GetArrayLength() == 0)
                        continue;

                    // Only the first choice is read; any other choices in the frame are ignored.
                    var choice = choices[0];
                    if (choice.ValueKind != JsonValueKind.Object)
                        throw AiStream.Unreadable();
                    // finish_reason keeps the last non-empty string seen; frames where it is null
                    // or absent leave the stored value unchanged.
                    if (TryString(choice, "finish_reason", out var reason))
                        finishReason = reason;

                    if (!choice.TryGetProperty("delta", out var delta))
                        continue;
                    if (delta.ValueKind != JsonValueKind.Object)
                        throw AiStream.Unreadable();

                    // Within one frame reasoning is yielded before content, and empty strings
                    // yield nothing because TryString rejects them.
                    if (TryString(delta, "reasoning_content", out var reasoning))
                    {
                        var reasoningUpdate = Update(id, new TextReasoningContent(reasoning));
                        yield return reasoningUpdate;
                    }
                    if (TryString(delta, "content", out var content))
                    {
                        var contentUpdate = Update(id, new TextContent(content));
                        yield return contentUpdate;
                    }

                    if (!delta.TryGetProperty("tool_calls", out var toolCalls) ||
                        toolCalls.ValueKind != JsonValueKind.Array)
                    {
                        continue;
                    }

                    foreach (var toolCall in toolCalls.EnumerateArray())
                    {
                        if (toolCall.ValueKind != JsonValueKind.Object)
                            throw AiStream.Unreadable();

                        // A fragment without an index takes the next free slot and starts a new
                        // call: with slots 0 and 1 filled, it goes to 2.
                        var index = builders.Count;
                        if (toolCall.TryGetProperty("index", out var rawIndex))
                        {
                            if (rawIndex.ValueKind != JsonValueKind.Number ||
                                !rawIndex.TryGetInt32(out index))
                            {
                                throw AiStream.Unreadable();
                            }
                        }

                        if (!builders.TryGetValue(index, out var builder))
                            builders[index] = builder = new ToolCallBuilder();
                        // The first non-empty id for an index wins; later ids for that index are
                        // ignored.
                        if (TryString(toolCall, "id", out var identifier) && string.IsNullOrEmpty(builder.Id))
                            builder.Id = identifier;
                        if (toolCall.TryGetProperty("function", out var function))
                        {
                            if (TryString(function, "name", out var nameFragment))
                            {
                                // The name is capped at 256 characters and the arguments at
                                // 1,048,576; going over either aborts the whole stream instead of
                                // truncating.
                                if (builder.Name.Length + nameFragment.Length > 256)
                                    throw AiStream.TooLarge();
                                builder.Name += nameFragment;
                            }
                            if (TryString(function, "arguments", out var argumentsFragment))
                            {
                                if (builder.Arguments.Length + argumentsFragment.Length > 1024 * 1024)
                                    throw AiStream.TooLarge();
                                builder.Arguments.Append(argumentsFragment);
                            }
                        }
                    }
                }
            }

            // This runs before any tool call is yielded, so if it throws, no partial call reaches
            // the caller.
            AiStream.CheckComplete(doneSeen, finishReason, reader.BodyHadNoEvents, builders.Count > 0);
            // A length finish is reported as its own update with no contents, before any tool
            // calls.
            if (finishReason == "length")
            {
                yield return new ChatResponseUpdate
                {
                    Role = ChatRole.Assistant,
                    MessageId = id,
                    FinishReason = ChatFinishReason.Length
                };
            }

            // Calls are emitted in index order; a call that still lacks an id or a name after the
            // stream ends is skipped.
            foreach (var builder in builders.Values)
            {
                if (string.IsNullOrWhiteSpace(builder.Id) || string.IsNullOrWhiteSpace(builder.Name))
                    continue;
                var call = Update(id, new FunctionCallContent(
                    builder.Id,
                    builder.Name,
                    ParseArguments(builder.Arguments.ToString())));
                yield return call;
            }
        }
        finally
        {
            // Disposing in finally releases the stream on errors and on early abandonment; the
            // using at the top disposes the response.
            if (stream is not null)
                await stream.DisposeAsync();
        }
    }

    /// <summary>
    /// Every streamed piece becomes an assistant update with the shared message id and no model id.
    /// </summary>
    private static ChatResponseUpdate Update(string messageId, AIContent content) => new()
    {
        Role = ChatRole.Assistant,
        MessageId = messageId,
        ModelId = null,
        Contents = [content]
    };

    /// <summary>
    /// Internal and static, so the payload can be built without an instance; its model comes from
    /// the options or the default, and BuildRequest replaces it.
    /// </summary>
    internal static object BuildRequestPayload(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options,
        string? reasoningEffort = null,
        string? userId = null)
    {
        var conversation = new List<object>();
        foreach (var message in messages)
        {
            // A message that has any function results becomes one tool entry per result, and its
            // other contents are not sent.
            var results = message.Contents.OfType<FunctionResultContent>().ToList();
            if (results.Count > 0)
            {
                conversation.AddRange(results.Select(result => new Dictionary<string, object?>
                {
                    ["role"] = "tool",
                    ["tool_call_id"] = result.CallId,
                    ["content"] = ResultText(result.Result)
                }));
                continue;
            }

            // Every role other than System and Assistant, Tool included, is sent as user.
            var role = message.Role == ChatRole.System ? "system"
                : message.Role == ChatRole.Assistant ? "assistant"
                : "user";
            var entry = new Dictionary<string, object?> { ["role"] = role };
            // Text parts are joined with no separator.
            var text = string.Concat(message.Contents.OfType<TextContent>().Select(x => x.Text));
            var dataContents = message.Contents.OfType<DataContent>().ToList();
            // Binary attachments are never sent; for non-assistant messages a note counting them
            // is added to the text. Two images and one PDF add an image note saying 2 and a
            // document note saying 1.
            var imageCount = dataContents.Where(x => x.HasTopLevelMediaType("image")).Count();
            var unsupportedCount = dataContents.Where(x => !x.HasTopLevelMediaType("image")).Count();
            if (role != "assistant" && imageCount > 0)
            {
                text += $"\n\n[DeepSeek does not support image input. {imageCount} image attachment(s) were not sent. Use a vision-capable provider to inspect them.]";
            }
            if (role != "assistant" && unsupportedCount > 0)
            {
                text += $"\n\n[DeepSeek cannot read {unsupportedCount} binary document attachment(s). They were not sent. Attach extracted text or choose a provider that supports this document type.]";
            }
            var reasoning = string.Concat(message.Contents.OfType<TextReasoningContent>().Select(x => x.Text));
            var calls = message.Contents.OfType<FunctionCallContent>().ToList();
            // content is always present, as an empty string when there is no text, for example on
            // assistant turns that only call tools.
            entry["content"] = text;
            // Reasoning is replayed only on assistant turns, which carries thinking-mode context
            // back to the API.
            if (role == "assistant" && !string.IsNullOrEmpty(reasoning))
                entry["reasoning_content"] = reasoning;
            if (calls.Count > 0)
            {
                // Arguments are serialized to a JSON string, because that is the form the
                // OpenAI-compatible tool_calls field takes.
                entry["tool_calls"] = calls.Select(call => new Dictionary<string, object?>
                {
                    ["id"] = call.CallId,
                    ["type"] = "function",
                    ["function"] = new Dictionary<string, object?>
                    {
                        ["name"] = call.Name,
                        ["arguments"] = JsonSerializer.Serialize(call.Arguments, JsonOptions)
                    }
                }).ToArray();
            }
            conversation.Add(entry);
        }

        // include_usage asks for the usage frame read in the stream loop; thinking is disabled
        // only when the effort normalizes to off, so null or unknown values enable it as high.
        var payload = new Dictionary<string, object?>
        {
            ["model"] = options?.ModelId is { Length: > 0 } selectedModel
                ? AiProviders.NormalizeModel("deepseek", selectedModel)
                : null,
            ["messages"] = conversation,
            ["stream"] = true,
            ["stream_options"] = new { include_usage = true },
            ["thinking"] = new { type = NormalizeReasoningEffort(reasoningEffort) == "off" ? "disabled" : "enabled" }
        };
        // reasoning_effort is left out when thinking is off; otherwise it is "high" or "max".
        var effort = NormalizeReasoningEffort(reasoningEffort);
        if (effort != "off")
            payload["reasoning_effort"] = effort;
        if (!string.IsNullOrWhiteSpace(userId))
            payload["user_id"] = userId;
        // Fall back to the default model when no id was selected.
        payload["model"] ??= AiProviders.DefaultModel("deepseek");
        // max_tokens and temperature are sent only when the options set them.
        if (options?.MaxOutputTokens is { } budget)
            payload["max_tokens"] = budget;
        if (options?.Temperature is { } temperature)
            payload["temperature"] = temperature;
        // Only AIFunctionDeclaration tools are forwarded; when there are none the tools key is
        // left out, not sent empty.
        if (options?.Tools is { } tools && tools.OfType<AIFunctionDeclaration>().ToList() is { Count: > 0 } declarations)
        {
            payload["tools"] = declarations.Select(function => new Dictionary<string, object?>
            {
                ["type"] = "function",
                ["function"] = new Dictionary<string, object?>
                {
                    ["name"] = function.Name,
                    ["description"] = function.Description,
                    ["parameters"] = function.JsonSchema
                }
            }).ToArray();
        }
        return payload;
    }

    /// <summary>
    /// The cast depends on BuildRequestPayload returning a Dictionary; overwriting model means
    /// options.ModelId never reaches the request sent by this instance.
    /// </summary>
    private object BuildRequest(IEnumerable<ChatMessage> messages, ChatOptions? options)
    {
        var payload = (Dictionary<string, object?>)BuildRequestPayload(messages, options, _reasoningEffort, _userId);
        payload["model"] = _model;
        return payload;
    }

    /// <summary>
    /// Attempts 0 and 1 may retry on a transient status and attempt 2 always throws on failure, so
    /// there are at most three sends. A successful response is returned undisposed and the caller
    /// owns it.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithRetryAsync(object payload, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(payload, JsonOptions),
                    Encoding.UTF8,
                    "application/json")
            };
            // ResponseHeadersRead returns once headers arrive, so the SSE body can be read as it
            // streams.
            var response = await _http.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
                return response;

            // The error body is read before the retry decision, so the text is available for the
            // final exception.
            var body = await AiStream.ReadErrorBodyAsync(response.Content, ct).ConfigureAwait(false);
            if (attempt < 2 && IsTransient(response.StatusCode))
            {
                // The wait comes from AiStream.RetryDelay for this response and attempt;
                // cancellation during the wait throws rather than retrying.
                var delay = AiStream.RetryDelay(response, attempt);
                response.Dispose();
                await Task.Delay(delay, ct).ConfigureAwait(false);
                continue;
            }

            // The status is captured before the response is disposed and is carried on the
            // exception.
            var statusCode = (int)response.StatusCode;
            response.Dispose();
            throw new HttpRequestException(
                $"DeepSeek HTTP {statusCode}: {body}",
                null,
                (System.Net.HttpStatusCode)statusCode);
        }
    }

    /// <summary>
    /// Only 429, 500, 502, 503 and 504 are retried; other failures, such as 400 or 401, throw on
    /// the first attempt.
    /// </summary>
    private static bool IsTransient(System.Net.HttpStatusCode status)
        => status is System.Net.HttpStatusCode.TooManyRequests
            or System.Net.HttpStatusCode.InternalServerError
            or System.Net.HttpStatusCode.BadGateway
            or System.Net.HttpStatusCode.ServiceUnavailable
            or System.Net.HttpStatusCode.GatewayTimeout;

    /// <summary>
    /// DeepSeek thinking-mode controls. High is the default; max is passed through;
    /// off sends thinking disabled and no reasoning_effort.
    /// </summary>
    internal static string NormalizeReasoningEffort(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            "off" => "off",
            "max" => "max",
            _ => "high"
        };

    /// <summary>
    /// True only for a non-empty string property on an object; otherwise text is "", so empty
    /// deltas are treated as absent.
    /// </summary>
    private static bool TryString(JsonElement value, string name, out string text)
    {
        text = "";
        return value.ValueKind == JsonValueKind.Object &&
               value.TryGetProperty(name, out var child) &&
               child.ValueKind == JsonValueKind.String &&
               !string.IsNullOrEmpty(text = child.GetString() ?? "");
    }

    /// <summary>
    /// Gives null for a missing field, a non-number, or a value that is fractional or outside the
    /// long range.
    /// </summary>
    private static long? Long(JsonElement value, string name)
        => value.ValueKind == JsonValueKind.Object &&
           value.TryGetProperty(name, out var child) &&
           child.ValueKind == JsonValueKind.Number &&
           child.TryGetInt64(out var number)
            ? number
            : null;

    /// <summary>
    /// Gathers one streamed tool call across fragments; Id and Name start empty so the length
    /// checks and the final filter work on them directly.
    /// </summary>
    private sealed class ToolCallBuilder
    {
        public string Id { get; set; } = "";

        public string Name { get; set; } = "";

        public StringBuilder Arguments { get; } = new();
    }

    /// <summary>
    /// Blank input or valid non-object JSON gives an empty dictionary. Values are cloned so they
    /// outlive the disposed document. Malformed JSON is kept whole under _raw.
    /// </summary>
    private static IDictionary<string, object?> ParseArguments(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new Dictionary<string, object?>();
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return new Dictionary<string, object?>();
            return document.RootElement.EnumerateObject()
                .ToDictionary(x => x.Name, x => (object?)x.Value.Clone());
        }
        catch (JsonException)
        {
            // Malformed arguments: surface raw text so the approver shows something.
            return new Dictionary<string, object?> { ["_raw"] = json };
        }
    }

    /// <summary>
    /// null becomes "", strings pass through as they are, and anything else is JSON-serialized, so
    /// 42 becomes "42".
    /// </summary>
    private static string ResultText(object? result) => result switch
    {
        null => "",
        string text => text,
        _ => JsonSerializer.Serialize(result, JsonOptions)
    };

    /// <summary>
    /// Also disposes any handler given to the constructor, because the client took ownership of it.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Account balance from DeepSeek's GET /user/balance.
    /// </summary>
    internal static async Task<DeepSeekBalance> GetBalanceAsync(string apiKey, CancellationToken ct, HttpMessageHandler? handler = null)
    {
        // Uses a short-lived client, disposed after the call, with a 20 second timeout and a 1 MiB
        // response cap.
        using var http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: true);
        http.Timeout = TimeSpan.FromSeconds(20);
        http.MaxResponseContentBufferSize = 1024 * 1024;
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        using var response = await http.GetAsync("https://api.deepseek.com/user/balance", ct).ConfigureAwait(false);
        // The body is read before the status check so error text goes into the exception.
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"DeepSeek HTTP {(int)response.StatusCode}: {body}", null, response.StatusCode);
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        // is_available counts only as a JSON true; a missing or non-boolean value reads as false.
        var available = root.TryGetProperty("is_available", out var a) && a.ValueKind == JsonValueKind.True;
        var items = new List<DeepSeekBalanceItem>();
        if (root.TryGetProperty("balance_infos", out var infos) && infos.ValueKind == JsonValueKind.Array)
        {
            foreach (var i in infos.EnumerateArray())
            {
                // Missing fields become empty strings, and amounts stay as the strings the service
                // returned.
                items.Add(new DeepSeekBalanceItem(
                    i.TryGetProperty("currency", out var cur) ? cur.GetString() ?? "" : "",
                    i.TryGetProperty("total_balance", out var tot) ? tot.GetString() ?? "" : "",
                    i.TryGetProperty("topped_up_balance", out var top) ? top.GetString() ?? "" : "",
                    i.TryGetProperty("granted_balance", out var gr) ? gr.GetString() ?? "" : ""));
            }
        }
        return new DeepSeekBalance(available, items);
    }
}
