using System.Net;
using System.Text;
using AiChatStub;
using Microsoft.Extensions.AI;
using TerminalManager.Services.Ai;

namespace TerminalManager.Tests.Ai;

/// <summary>
/// DeepSeek's own streaming client (SseEventReader, AiStream) against the stand-in; its fixed
/// address is turned to the stand-in by the handler the client takes for tests.
/// </summary>
public class ProviderStreamTests
{
    /// <summary>
    /// Keeps the request path but sends it to the stub. With keepEvents set, it keeps only that
    /// many server-sent events.
    /// </summary>
    private sealed class ToStub(string baseUrl, int? keepEvents = null) : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.RequestUri = new Uri(baseUrl + request.RequestUri!.AbsolutePath);
            var response = await base.SendAsync(request, ct);
            if (keepEvents is { } keep && response.IsSuccessStatusCode)
            {
                // A connection that drops mid-stream: only the first events arrive.
                var events = (await response.Content.ReadAsStringAsync(ct)).Split("\n\n");
                // Events are split on blank lines, and the blank line is put back after the last
                // kept one, so each event arrives whole but the stream stops early.
                response.Content = new StringContent(string.Join("\n\n", events.Take(keep)) + "\n\n", Encoding.UTF8, "text/event-stream");
            }
            return response;
        }
    }

    /// <summary>
    /// Offers a run_command tool so the call the stub returns can be matched by name.
    /// </summary>
    private static readonly ChatOptions Tools = new() { Tools = [AIFunctionFactory.Create((string command) => "", "run_command")] };

    [Fact]
    public async Task ToolCallsAndUsageArriveWhole()
    {
        using var stub = new ChatCompletionsStub(null, "deepseek-v4-flash");
        using var client = new DeepSeekChatClient("sk-test", "deepseek-v4-flash", null, null, new ToStub(stub.BaseUrl));
        var updates = new List<ChatResponseUpdate>();
        await foreach (var u in client.GetStreamingResponseAsync([new ChatMessage(ChatRole.User, "tool: run_command {\"command\":\"uptime\"}")], Tools))
            updates.Add(u);
        // Merging the updates must give exactly one call with its arguments rebuilt, plus usage.
        var response = updates.ToChatResponse();
        var call = Assert.Single(response.Messages.SelectMany(m => m.Contents).OfType<FunctionCallContent>());
        Assert.Equal("run_command", call.Name);
        Assert.Equal("uptime", call.Arguments!["command"]?.ToString());
        Assert.True(response.Usage?.TotalTokenCount > 0);

        var text = await client.GetResponseAsync([new ChatMessage(ChatRole.User, "Reply with the single word pong.")]);
        Assert.Equal("pong", text.Text);
    }

    [Fact]
    public async Task ACutStreamOrARefusedRequestFails()
    {
        using var stub = new ChatCompletionsStub(null, "deepseek-v4-flash");
        // Only two events get through, so the reply is cut short.
        using (var cut = new DeepSeekChatClient("sk-test", "deepseek-v4-flash", null, null, new ToStub(stub.BaseUrl, keepEvents: 2)))
        {
            var ex = await Assert.ThrowsAsync<AiProviderResponseException>(() =>
                cut.GetResponseAsync([new ChatMessage(ChatRole.User, "a long enough sentence to stream in several parts")]));
            Assert.Contains("ended before it was complete", ex.Message);
        }
        // The stub serves only "deepseek-v4-flash", so this model is refused with 404 and the
        // message names it.
        using var wrongModel = new DeepSeekChatClient("sk-test", "deepseek-v4-pro", null, null, new ToStub(stub.BaseUrl));
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() =>
            wrongModel.GetResponseAsync([new ChatMessage(ChatRole.User, "hi")]));
        Assert.Equal(HttpStatusCode.NotFound, refused.StatusCode);
        Assert.Contains("deepseek-v4-pro", refused.Message);
    }
}
