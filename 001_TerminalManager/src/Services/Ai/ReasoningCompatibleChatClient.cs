/*
 * Adapts an OpenAI-style streaming chat-completions endpoint to the Microsoft.Extensions.AI
 * IChatClient interface, accepting only the "openrouter" and "together" providers.
 * GetStreamingResponseAsync turns the message history into a JSON body with BuildRequestPayload
 * and posts it through SendWithRetryAsync. It then reads server-sent events one at a time and
 * yields updates for usage, reasoning text and prose as they arrive, and yields the assembled tool
 * calls only after the stream ends. GetResponseAsync drains that same stream into one response.
 * Opaque reasoning_details items collected during a stream are attached to the emitted function
 * calls under ReasoningDetailsProperty, and BuildRequestPayload reads them back from those calls
 * so a later OpenRouter turn can resend them unchanged.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace TerminalManager.Services.Ai
{
    /// <summary>
    /// Each instance owns one HttpClient, and Dispose releases it.
    /// </summary>
    internal sealed class ReasoningCompatibleChatClient : IChatClient
    {
        // Keeping this channel internal lets us replay the values verbatim.
        internal const string ReasoningDetailsProperty = "fennenex.reasoning_details";
        /// <summary>
        /// Web defaults camel-case declared property names, but the payload is built from
        /// dictionaries, whose keys this policy leaves alone, plus include_usage, which is already
        /// lower case, so the keys go out as written.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions =
            new(JsonSerializerDefaults.Web);

        private readonly HttpClient _http;
        private readonly string _endpoint;
        private readonly string _model;
        private readonly string _providerId;
        private readonly string _providerName;
        private readonly ChatClientMetadata _metadata;

        public ReasoningCompatibleChatClient(
            string providerId, string apiKey, string model,
            HttpMessageHandler? handler = null)
        {
            _providerId = AiProviders.Normalize(providerId);
            // The provider id is normalized first, and anything other than the two supported ids
            // throws before an HttpClient is created.
            if (_providerId is not ("openrouter" or "together")) throw new ArgumentOutOfRangeException(nameof(providerId));
            _providerName = AiProviders.DisplayName(_providerId);
            // A null or whitespace model becomes "" and is rejected on the next line.
            _model = model?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(_model))
                throw new InvalidOperationException("Choose a model for this provider (use “Load models”).");
            _endpoint = AiProviders.EffectiveBaseUrl(_providerId, null) + "/chat/completions";
            _metadata = new ChatClientMetadata(_providerId, new Uri(_endpoint), _model);
            // When a handler is passed in, disposeHandler is true, so disposing this client also
            // disposes that handler.
            _http = handler == null ? new HttpClient() : new HttpClient(handler, true);
            _http.Timeout = TimeSpan.FromMinutes(3);
            // The key is set as a default header so every retry attempt carries it without
            // rebuilding headers.
            _http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
            // This matches the "stream": true flag that BuildRequestPayload always sets.
            _http.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/event-stream"));
        }

        public object? GetService(Type serviceType, object? serviceKey = null)
        {
            // Only the metadata or this client's own type is served, and any keyed request returns
            // null.
            if (serviceKey == null && serviceType == typeof(ChatClientMetadata)) return _metadata;
            return serviceKey == null && serviceType.IsInstanceOfType(this) ? this : null;
        }

        /// <summary>
        /// Every streamed update carries the same MessageId, so aggregation merges them into a
        /// single assistant message.
        /// </summary>
        public async Task<ChatResponse> GetResponseAsync(
            IEnumerable<ChatMessage> messages, ChatOptions? options = null,
            CancellationToken cancellationToken = default)
            => await GetStreamingResponseAsync(messages, options, cancellationToken).ToChatResponseAsync(cancellationToken).ConfigureAwait(false);

        public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
            IEnumerable<ChatMessage> messages, ChatOptions? options = null,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The payload is built once, so every retry attempt serializes the same body.
            var payload = BuildRequestPayload(messages, options);
            using var response = await SendWithRetryAsync(payload, cancellationToken)
                .ConfigureAwait(false);
            await using var body = await response.Content.ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);
            var events = new SseEventReader(body);
            // A SortedDictionary keyed by the provider's index makes the finished calls come out
            // in index order, whatever order the fragments arrived in.
            var calls = new SortedDictionary<int, ToolCallBuilder>();
            var details = new List<JsonElement>();
            // One random id is shared by every update of this response.
            var id = Guid.NewGuid().ToString("N");
            bool done = false;
            string? finish = null;
            while (true)
            {
                var ev = await events.ReadEventAsync(cancellationToken).ConfigureAwait(false);
                // A null event means the body ended without the [DONE] sentinel, so done stays
                // false and CheckComplete decides whether that is acceptable.
                if (ev == null) break;
                var data = ev.Trim();
                if (data.Length == 0) continue;
                if (data == "[DONE]") { done = true; break; }
                JsonDocument chunk = AiStream.ParseEvent(data);
                using (chunk)
                {
                    var root = chunk.RootElement;
                    if (root.ValueKind != JsonValueKind.Object) throw AiStream.Unreadable();
                    // An error object or string inside a successful stream becomes an
                    // HttpRequestException, using its message field when it has one and the raw
                    // JSON otherwise.
                    if (root.TryGetProperty("error", out var error) &&
                        error.ValueKind is JsonValueKind.Object or JsonValueKind.String)
                        throw new HttpRequestException("AI provider: " + (TryString(error, "message", out var message) ? message : error.ToString()));
                    // Usage arrives because stream_options.include_usage is requested, and
                    // counters that are missing or not integers stay null through Long.
                    if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
                    {
                        var terminalUsage = new UsageDetails
                        {
                            InputTokenCount = Long(usage, "prompt_tokens"),
                            OutputTokenCount = Long(usage, "completion_tokens"),
                            TotalTokenCount = Long(usage, "total_tokens")
                        };
                        if (usage.TryGetProperty("prompt_tokens_details", out var prompt))
                            terminalUsage.CachedInputTokenCount = Long(prompt, "cached_tokens");
                        if (usage.TryGetProperty("completion_tokens_details", out var completion))
                            terminalUsage.ReasoningTokenCount = Long(completion, "reasoning_tokens");
                        yield return Update(id, new UsageContent(terminalUsage));
                    }
                    // Chunks without choices, such as usage-only chunks, are skipped, and only the
                    // first choice is ever read.
                    if (!root.TryGetProperty("choices", out var choices)) continue;
                    if (choices.ValueKind != JsonValueKind.Array) throw AiStream.Unreadable();
                    if (choices.GetArrayLength() == 0) continue;
                    var choice = choices[0];
                    if (choice.ValueKind != JsonValueKind.Object) throw AiStream.Unreadable();
                    // Each non-empty finish_reason replaces the previous one, so the last one
                    // reported wins.
                    if (TryString(choice, "finish_reason", out var reason)) finish = reason;
                    if (!choice.TryGetProperty("delta", out var delta)) continue;
                    if (delta.ValueKind != JsonValueKind.Object) throw AiStream.Unreadable();

                    // A system or future provider may emit both the shorthand
                    // and structured channel. Do not duplicate reasoning text.
                    bool hadReasoningText = false;
                    // reasoning_content takes priority over reasoning, so at most one of the two
                    // is emitted per delta.
                    if (TryString(delta, "reasoning_content", out var reasoning) ||
                        TryString(delta, "reasoning", out reasoning))
                    {
                        hadReasoningText = true;
                        yield return Update(id, new TextReasoningContent(reasoning));
                    }
                    if (delta.TryGetProperty("reasoning_details", out var incomingDetails) &&
                        incomingDetails.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var detail in incomingDetails.EnumerateArray())
                        {
                            // Clone is required because the chunk's JsonDocument is disposed at
                            // the end of the using block. Details are kept even when their text is
                            // not displayed.
                            details.Add(detail.Clone());
                            if (hadReasoningText) continue;
                            var displayed = DisplayReasoning(detail);
                            if (!string.IsNullOrEmpty(displayed))
                                yield return Update(id, new TextReasoningContent(displayed));
                        }
                    }
                    if (TryString(delta, "content", out var text))
                        yield return Update(id, new TextContent(text));
                    if (delta.TryGetProperty("tool_calls", out var deltaCalls) &&
                        deltaCalls.ValueKind == JsonValueKind.Array)
                    {
                        // This OpenAI-style delta is independent of the prose
                        // and reasoning channels above; assembled calls are
                        // emitted once after the stream finalizes.
                        foreach (var callDelta in deltaCalls.EnumerateArray())
                        {
                            if (callDelta.ValueKind != JsonValueKind.Object) throw AiStream.Unreadable();
                            // Without an index, the fragment opens a new builder at the current
                            // count. For example, two index-less fragments create entries 0 and 1
                            // instead of extending one call. An index that is present but not an
                            // Int32 number throws.
                            int index = calls.Count;
                            if (callDelta.TryGetProperty("index", out var indexElement)
                                && (indexElement.ValueKind != JsonValueKind.Number || !indexElement.TryGetInt32(out index)))
                                throw AiStream.Unreadable();
                            if (!calls.TryGetValue(index, out var b)) calls[index] = b = new ToolCallBuilder();
                            // Only the first non-empty id is kept, and repeated ids in later
                            // fragments are ignored.
                            if (TryString(callDelta, "id", out var value) && string.IsNullOrEmpty(b.Id)) b.Id = value;
                            if (callDelta.TryGetProperty("function", out var fn))
                            {
                                if (TryString(fn, "name", out value))
                                {
                                    // Name fragments are capped at 256 characters in total. For
                                    // example, 200 characters followed by 60 characters gives 260,
                                    // which throws TooLarge.
                                    if (b.Name.Length + value.Length > 256) throw AiStream.TooLarge();
                                    b.Name += value;
                                }
                                if (TryString(fn, "arguments", out value))
                                {
                                    // Argument text is capped at 1,048,576 characters across all
                                    // fragments of one call.
                                    if (b.Arguments.Length + value.Length > 1048576) throw AiStream.TooLarge();
                                    b.Arguments.Append(value);
                                }
                            }
                        }
                    }
                }
            }
            // Whether any tool call was collected is passed along so that CheckComplete can weigh
            // it together with the [DONE] flag, the finish reason and an empty body.
            AiStream.CheckComplete(done, finish, events.BodyHadNoEvents, calls.Count > 0);
            // A length cutoff is reported as its own update carrying FinishReason.Length, with no
            // content.
            if (finish == "length")
            {
                yield return new ChatResponseUpdate
                {
                    Role = ChatRole.Assistant,
                    MessageId = id,
                    FinishReason = ChatFinishReason.Length
                };
            }
            // Preserve completed opaque reasoning for a later tool-result turn.
            var detailSnapshot = details.Count == 0 ? (JsonElement?)null : JsonSerializer.SerializeToElement(details, JsonOptions);
            foreach (var call in calls.Values)
            {
                // Calls that never received an id or a name are dropped without an error.
                if (string.IsNullOrWhiteSpace(call.Id) || string.IsNullOrWhiteSpace(call.Name)) continue;
                var item = new FunctionCallContent(call.Id, call.Name, ParseArguments(call.Arguments.ToString()));
                // Only OpenRouter calls carry the details, which matches BuildRequestPayload
                // reading them back only for OpenRouter.
                if (_providerId == "openrouter" && detailSnapshot is JsonElement exactDetails)
                    item.AdditionalProperties = new AdditionalPropertiesDictionary { [ReasoningDetailsProperty] = exactDetails };
                yield return Update(id, item);
            }
        }

        /// <summary>
        /// Builds plain dictionaries and arrays that serialize directly into the chat-completions
        /// request body.
        /// </summary>
        internal object BuildRequestPayload(
            IEnumerable<ChatMessage> messages, ChatOptions? options)
        {
            var wire = new List<object>();
            foreach (var message in messages)
            {
                // A message holding any function results is sent as one "tool" message per result,
                // and its other contents are not sent.
                var results = message.Contents.OfType<FunctionResultContent>().ToList();
                if (results.Count > 0)
                {
                    wire.AddRange(results.Select(result => (object)(new Dictionary<string, object?>
                    {
                        ["role"] = "tool",
                        ["tool_call_id"] = result.CallId,
                        ["content"] = ResultText(result.Result)
                    })));
                    continue;
                }
                // Any role other than system or assistant is sent as "user".
                var role = message.Role == ChatRole.System ? "system"
                    : message.Role == ChatRole.Assistant ? "assistant" : "user";
                var item = new Dictionary<string, object?> { ["role"] = role };
                // Text parts are joined with no separator.
                var text = string.Concat(message.Contents.OfType<TextContent>().Select(x => x.Text));
                var images = message.Contents.OfType<DataContent>()
                    .Where(x => x.HasTopLevelMediaType("image")).ToList();
                // Non-image attachments are not sent, and only a note with their count is appended
                // to the text.
                var unsupportedDocuments = message.Contents.OfType<DataContent>()
                    .Where(x => !x.HasTopLevelMediaType("image")).ToList();
                if (unsupportedDocuments.Count > 0)
                    text += $"\n\n[{unsupportedDocuments.Count} binary document attachment(s) could not be sent through this chat-completions provider. Attach extracted text instead.]";
                // Assistant content is always a plain string, so images on an assistant message
                // are dropped. Other roles switch to a parts array only when images exist.
                item["content"] = role == "assistant" || images.Count == 0
                    ? text : BuildMultimodalContent(text, images);
                if (role == "assistant")
                {
                    var reasoning = string.Concat(
                        message.Contents.OfType<TextReasoningContent>().Select(x => x.Text));
                    var calls = message.Contents.OfType<FunctionCallContent>().ToList();
                    // For OpenRouter, replayed reasoning_details take precedence, and
                    // reasoning_content is sent only when no call carries them.
                    if (_providerId == "openrouter" && TryGetReasoningDetails(calls, out var details))
                        item["reasoning_details"] = details;
                    else if (!string.IsNullOrEmpty(reasoning)) item["reasoning_content"] = reasoning;
                    if (calls.Count > 0) item["tool_calls"] = calls.Select(call => (object)(new Dictionary<string, object?>
                    {
                        ["id"] = call.CallId,
                        ["type"] = "function",
                        ["function"] = new Dictionary<string, object?>
                        {
                            ["name"] = call.Name,
                            ["arguments"] = JsonSerializer.Serialize(call.Arguments, JsonOptions)
                        }
                    })).ToArray();
                }
                wire.Add(item);
            }

            var payload = new Dictionary<string, object?>
            {
                ["model"] = string.IsNullOrWhiteSpace(options?.ModelId) ? _model : options!.ModelId,
                ["messages"] = wire,
                ["stream"] = true,
                ["stream_options"] = new { include_usage = true }
            };
            if (_providerId == "together")
                payload["chat_template_kwargs"] = new Dictionary<string, object?> { ["clear_thinking"] = false };
            if (options?.MaxOutputTokens is int max) payload["max_tokens"] = max;
            if (options?.Temperature is float temperature) payload["temperature"] = temperature;
            if (options?.StopSequences is { Count: > 0 } stop) payload["stop"] = stop;
            // Only AIFunctionDeclaration tools are sent, and other tool kinds are silently left
            // out.
            var functions = options?.Tools?.OfType<AIFunctionDeclaration>().ToList();
            if (functions is { Count: > 0 }) payload["tools"] = functions.Select(function => (object)(new Dictionary<string, object?>
            {
                ["type"] = "function",
                ["function"] = new Dictionary<string, object?>
                {
                    ["name"] = function.Name,
                    ["description"] = function.Description,
                    ["parameters"] = function.JsonSchema
                }
            })).ToArray();
            return payload;
        }

        /// <summary>
        /// A text part is added first, and only when it is non-empty, followed by one image_url
        /// part per image, using each DataContent's Uri.
        /// </summary>
        private static object[] BuildMultimodalContent(string text, IReadOnlyList<DataContent> images)
        {
            var content = new List<object>();
            if (!string.IsNullOrEmpty(text))
                content.Add(new Dictionary<string, object?> { ["type"] = "text", ["text"] = text });
            content.AddRange(images.Select(image => (object)(new Dictionary<string, object?>
            {
                ["type"] = "image_url",
                ["image_url"] = new Dictionary<string, object?> { ["url"] = image.Uri }
            })));
            return content.ToArray();
        }

        /// <summary>
        /// Returns the first call whose stored value is a JSON array. Streamed calls share one
        /// snapshot, so any one of them yields the same array.
        /// </summary>
        private static bool TryGetReasoningDetails(IEnumerable<FunctionCallContent> calls, out JsonElement details)
        {
            foreach (var call in calls)
            {
                if (call.AdditionalProperties?.TryGetValue(ReasoningDetailsProperty, out var value) == true &&
                    value is JsonElement element && element.ValueKind == JsonValueKind.Array)
                { details = element; return true; }
            }
            details = default; return false;
        }

        private async Task<HttpResponseMessage> SendWithRetryAsync(object payload, CancellationToken ct)
        {
            // Attempts 0, 1 and 2 allow up to three sends, and only the first two can retry. For
            // example, three 503 responses in a row throw after the third.
            for (int attempt = 0; ; attempt++)
            {
                // A fresh request is built per attempt because an HttpRequestMessage cannot be
                // sent twice.
                using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
                {
                    Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json")
                };
                // ResponseHeadersRead lets the body be streamed. On success the response is
                // returned undisposed, and the caller's using disposes it.
                var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (response.IsSuccessStatusCode) return response;
                // The error body is read before the retry decision so that it is available for the
                // final exception.
                var body = await AiStream.ReadErrorBodyAsync(response.Content, ct).ConfigureAwait(false);
                if (attempt < 2 && IsTransient(response.StatusCode))
                {
                    // The wait comes from AiStream.RetryDelay, which is given the failed response
                    // and the attempt number. The response is disposed before waiting.
                    var delay = AiStream.RetryDelay(response, attempt);
                    response.Dispose();
                    await Task.Delay(delay, ct).ConfigureAwait(false);
                    continue;
                }
                var status = (int)response.StatusCode;
                response.Dispose();
                // The message carries the provider's display name, the numeric status and the
                // error body, and the status is also set on the exception.
                throw new HttpRequestException($"{_providerName} HTTP {status}: {body}",
                    null, (HttpStatusCode)status);
            }
        }

        /// <summary>
        /// Wraps a single content item as an assistant update under the shared message id.
        /// </summary>
        private static ChatResponseUpdate Update(string messageId, AIContent content) =>
            new() { Role = ChatRole.Assistant, MessageId = messageId, Contents = new List<AIContent> { content } };

        /// <summary>
        /// Retries happen only on 429, 500, 502, 503 and 504, and every other failure throws at
        /// once.
        /// </summary>
        private static bool IsTransient(HttpStatusCode status) =>
            status is HttpStatusCode.TooManyRequests or HttpStatusCode.InternalServerError
                or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable
                or HttpStatusCode.GatewayTimeout;

        /// <summary>
        /// Accumulates one tool call's id, name and argument fragments across chunks until the
        /// stream ends.
        /// </summary>
        private sealed class ToolCallBuilder
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public StringBuilder Arguments { get; } = new();
        }

        /// <summary>
        /// A text field wins over a summary field, and details with neither are still stored but
        /// show nothing.
        /// </summary>
        private static string? DisplayReasoning(JsonElement detail)
        {
            if (TryString(detail, "text", out var text)) return text;
            if (TryString(detail, "summary", out var summary)) return summary;
            return null;
        }

        /// <summary>
        /// Empty strings count as absent, so empty fragments are ignored everywhere this helper is
        /// used. A non-object value always returns false.
        /// </summary>
        private static bool TryString(JsonElement value, string name, out string text)
        {
            text = "";
            if (value.ValueKind == JsonValueKind.Object &&
                value.TryGetProperty(name, out var element) &&
                element.ValueKind == JsonValueKind.String)
            { text = element.GetString() ?? ""; return !string.IsNullOrEmpty(text); }
            return false;
        }

        /// <summary>
        /// Returns null when the property is missing, not a number, or outside the Int64 range.
        /// </summary>
        private static long? Long(JsonElement value, string name)
            => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var element) &&
               element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var number) ? number : null;

        /// <summary>
        /// Empty input and non-object JSON both give an empty dictionary. Values are cloned so they
        /// outlive the disposed document.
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
                // Unparseable argument text is kept whole under a single "_raw" key rather than
                // thrown away.
                return new Dictionary<string, object?> { ["_raw"] = json };
            }
        }

        /// <summary>
        /// A null result becomes "", a string result is sent as it is, and anything else is sent as
        /// JSON.
        /// </summary>
        private static string ResultText(object? result) => result == null ? "" : result is string text ? text : JsonSerializer.Serialize(result, JsonOptions);
        /// <summary>
        /// Disposing the HttpClient also disposes a handler passed to the constructor.
        /// </summary>
        public void Dispose() => _http.Dispose();
    }
}
