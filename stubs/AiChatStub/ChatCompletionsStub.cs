// Stands in for an OpenAI-compatible AI provider (the "custom" provider's Base URL): GET /models and POST /chat/completions on 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AiChatStub;

/// <summary>
/// A small chat-completions server on 127.0.0.1 that plays a model from what each request asks:
/// <list type="bullet">
/// <item>Each line <c>tool: NAME {json}</c> in the latest user message that holds such lines is a
/// tool call the "model" makes, one per round, when the request offers a tool of that name; the
/// round is the number of tool results that follow that message.</item>
/// <item>Once its calls are used up it answers in text, quoting the last tool result, or, without
/// any, the user's text ("Reply with the single word X." gets X). It counts the images it was sent.</item>
/// </list>
/// Replies stream as server-sent events (text deltas, tool-call fragments, finish reason, a usage
/// chunk and [DONE]) or come whole; max_completion_tokens cuts a reply with finish reason
/// "length". A wrong key gets 401, an unknown model 404, both as OpenAI-style error bodies.
/// </summary>
public sealed class ChatCompletionsStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string? _requiredKey;
    private readonly string[] _models;
    private readonly List<JsonObject> _requests = [];
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    public ChatCompletionsStub(string? requiredKey = null, params string[] models)
    {
        _requiredKey = requiredKey;
        _models = models.Length > 0 ? models : ["stub-model"];
        int port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        BaseUrl = $"http://127.0.0.1:{port}/v1";
        _loop = Task.Run(AcceptLoopAsync);
    }

    /// <summary>The address to give the custom provider, ending in /v1.</summary>
    public string BaseUrl { get; }

    /// <summary>The chat-completions request bodies received so far, oldest first.</summary>
    public IReadOnlyList<JsonObject> Requests
    {
        get { lock (_requests) return _requests.ToArray(); }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (_stop.IsCancellationRequested || !_listener.IsListening) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        response.KeepAlive = false;
        try
        {
            var path = context.Request.Url!.AbsolutePath.TrimEnd('/');
            if (_requiredKey != null && context.Request.Headers["Authorization"] != "Bearer " + _requiredKey)
            {
                await ErrorAsync(response, 401, "Incorrect API key provided.", "invalid_request_error", null, "invalid_api_key");
                return;
            }
            if (context.Request.HttpMethod == "GET" && path == "/v1/models")
            {
                var data = new JsonArray(_models.Select(m => (JsonNode)new JsonObject
                {
                    ["id"] = m, ["object"] = "model", ["created"] = 0, ["owned_by"] = "stub"
                }).ToArray());
                await JsonAsync(response, 200, new JsonObject { ["object"] = "list", ["data"] = data });
                return;
            }
            if (context.Request.HttpMethod == "POST" && path == "/v1/chat/completions")
            {
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var body = JsonNode.Parse(await reader.ReadToEndAsync())!.AsObject();
                lock (_requests) _requests.Add(body);
                await CompleteAsync(body, response);
                return;
            }
            await ErrorAsync(response, 404, $"No route {context.Request.HttpMethod} {path}.", "invalid_request_error", null, null);
        }
        catch (Exception ex)
        {
            try { await ErrorAsync(response, 500, ex.Message, "server_error", null, null); } catch { }
        }
        finally
        {
            try { response.Close(); } catch { }
        }
    }

    private async Task CompleteAsync(JsonObject body, HttpListenerResponse response)
    {
        string model = body["model"]?.GetValue<string>() ?? "";
        if (!_models.Contains(model))
        {
            await ErrorAsync(response, 404, $"The model '{model}' does not exist.", "invalid_request_error", "model", "model_not_found");
            return;
        }
        var messages = body["messages"]?.AsArray() ?? [];
        var tools = (body["tools"]?.AsArray() ?? []).Select(t => t?["function"]?["name"]?.GetValue<string>()).ToHashSet();
        var (callName, callArgs, reply) = Decide(messages, tools);
        int? maxTokens = (body["max_completion_tokens"] ?? body["max_tokens"])?.GetValue<int>();
        string finish = callName != null ? "tool_calls" : "stop";
        if (callName == null && maxTokens is { } max && Tokens(reply) > max)
        {
            // This stub cuts by space-separated words, not tokens, as OpenAI does, and keeps at
            // least one word even when the limit is 0.
            reply = string.Join(' ', reply.Split(' ').Take(Math.Max(1, max)));
            finish = "length";
        }
        int promptTokens = Tokens(messages.ToJsonString());
        int completionTokens = Tokens(callArgs ?? reply);
        var usage = new JsonObject
        {
            ["prompt_tokens"] = promptTokens, ["completion_tokens"] = completionTokens,
            ["total_tokens"] = promptTokens + completionTokens
        };
        string id = "chatcmpl-" + Guid.NewGuid().ToString("N");
        string callId = "call_" + Guid.NewGuid().ToString("N")[..12];

        if (body["stream"]?.GetValue<bool>() != true)
        {
            var message = new JsonObject { ["role"] = "assistant", ["content"] = callName == null ? reply : null };
            if (callName != null)
                message["tool_calls"] = new JsonArray(new JsonObject
                {
                    ["id"] = callId, ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = callName, ["arguments"] = callArgs }
                });
            await JsonAsync(response, 200, new JsonObject
            {
                ["id"] = id, ["object"] = "chat.completion", ["created"] = 0, ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish }),
                ["usage"] = usage
            });
            return;
        }

        response.StatusCode = 200;
        response.ContentType = "text/event-stream";
        response.SendChunked = true;
        var output = response.OutputStream;
        async Task SendAsync(JsonObject delta, string? finishReason)
        {
            var chunk = new JsonObject
            {
                ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = 0, ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finishReason })
            };
            await WriteEventAsync(output, chunk.ToJsonString());
        }
        await SendAsync(new JsonObject { ["role"] = "assistant", ["content"] = "" }, null);
        if (callName != null)
        {
            // The arguments come in two fragments, as real providers split them.
            int half = callArgs!.Length / 2;
            await SendAsync(ToolDelta(new JsonObject
            {
                ["index"] = 0, ["id"] = callId, ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = callName, ["arguments"] = callArgs[..half] }
            }), null);
            await SendAsync(ToolDelta(new JsonObject
            {
                ["index"] = 0, ["function"] = new JsonObject { ["arguments"] = callArgs[half..] }
            }), null);
        }
        else
        {
            foreach (var piece in Regex.Split(reply, @"(?<= )"))
                if (piece.Length > 0) await SendAsync(new JsonObject { ["content"] = piece }, null);
        }
        await SendAsync(new JsonObject(), finish);
        if (body["stream_options"]?["include_usage"]?.GetValue<bool>() == true)
            await WriteEventAsync(output, new JsonObject
            {
                ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = 0, ["model"] = model,
                ["choices"] = new JsonArray(), ["usage"] = usage
            }.ToJsonString());
        await WriteEventAsync(output, "[DONE]");
    }

    private static JsonObject ToolDelta(JsonObject call) => new() { ["tool_calls"] = new JsonArray(call) };

    /// <summary>The "model": the next tool call asked for in the latest directing user message, or a text reply.</summary>
    private static (string? Name, string? Args, string Reply) Decide(JsonArray messages, HashSet<string?> tools)
    {
        int directing = -1;
        List<(string Name, string Args)> calls = [];
        for (int i = messages.Count - 1; i >= 0 && directing < 0; i--)
        {
            if (messages[i]?["role"]?.GetValue<string>() != "user") continue;
            var found = Regex.Matches(Text(messages[i]!), @"^tool: *(\S+) *(\{.*\})? *$", RegexOptions.Multiline)
                .Select(m => (m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : "{}")).ToList();
            if (found.Count == 0) continue;
            directing = i;
            calls = found;
        }
        int answered = 0;
        string? lastResult = null;
        for (int i = Math.Max(0, directing + 1); i < messages.Count; i++)
            if (messages[i]?["role"]?.GetValue<string>() == "tool")
            {
                answered++;
                lastResult = Text(messages[i]!);
            }
        if (directing >= 0 && answered < calls.Count && tools.Contains(calls[answered].Name))
            return (calls[answered].Name, calls[answered].Args, "");

        var lastUser = messages.LastOrDefault(m => m?["role"]?.GetValue<string>() == "user");
        int images = lastUser?["content"] is JsonArray parts
            ? parts.Count(p => p?["type"]?.GetValue<string>() == "image_url") : 0;
        string imageNote = images > 0 ? $" (images seen: {images})" : "";
        if (lastResult != null)
            return (null, null, "Tool result received: " + OneLine(lastResult, 400) + imageNote);
        string said = lastUser == null ? "" : Text(lastUser);
        var single = Regex.Match(said, @"Reply with the single word (\w+)");
        if (single.Success) return (null, null, single.Groups[1].Value);
        return (null, null, "You said: " + OneLine(said, 400) + imageNote);
    }

    private static string Text(JsonNode message) => message["content"] switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonArray parts => string.Concat(parts.Where(p => p?["type"]?.GetValue<string>() == "text")
            .Select(p => p?["text"]?.GetValue<string>())),
        _ => ""
    };

    private static string OneLine(string text, int max)
    {
        var one = Regex.Replace(text, @"\s+", " ").Trim();
        return one.Length <= max ? one : one[..max];
    }

    /// <summary>
    /// This stub estimates tokens as a quarter of the UTF-8 byte count, rounded up and at least 1,
    /// rather than using a tokenizer as OpenAI does; 10 bytes give 3.
    /// </summary>
    private static int Tokens(string text) => Math.Max(1, (Encoding.UTF8.GetByteCount(text) + 3) / 4);

    private static async Task WriteEventAsync(Stream output, string data)
    {
        var bytes = Encoding.UTF8.GetBytes("data: " + data + "\n\n");
        await output.WriteAsync(bytes);
        await output.FlushAsync();
    }

    private static async Task JsonAsync(HttpListenerResponse response, int status, JsonObject body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    private static Task ErrorAsync(HttpListenerResponse response, int status, string message, string type, string? param, string? code) =>
        JsonAsync(response, status, new JsonObject
        {
            ["error"] = new JsonObject { ["message"] = message, ["type"] = type, ["param"] = param, ["code"] = code }
        });

    public void Dispose()
    {
        _stop.Cancel();
        try { _listener.Stop(); _listener.Close(); } catch { }
        try { _loop.Wait(TimeSpan.FromSeconds(2)); } catch { }
    }
}
