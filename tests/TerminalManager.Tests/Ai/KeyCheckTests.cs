using AiChatStub;
using Microsoft.Extensions.AI;
using TerminalManager.Services.Ai;
using TerminalManager.Views;

namespace TerminalManager.Tests.Ai;

/// <summary>The "Load models" and "Check" buttons of the key dialog against a custom provider.</summary>
public class KeyCheckTests
{
    private static async Task<AiConnectionTestResult> CheckAsync(string key, string model, string baseUrl)
    {
        // What AiKeyDialog.Check_Click does.
        try
        {
            using var client = AiProviders.Create("custom", key, model, baseUrl);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var response = await client.GetResponseAsync([new ChatMessage(ChatRole.User, "Reply with the single word OK.")],
                new ChatOptions { MaxOutputTokens = 16 }, cts.Token);
            return AiConnectionTestResult.Passed("Custom", AiProviders.NormalizeModel("custom", model), response.Text.Trim(), null);
        }
        catch (Exception ex)
        {
            return AiConnectionTestResult.Failed("Custom", model, ex);
        }
    }

    [Fact]
    public async Task TheKeyIsCheckedAgainstTheProvider()
    {
        using var stub = new ChatCompletionsStub("sk-test-1234567890abcdefghij", "stub-model", "other-model");
        Assert.Equal(["other-model", "stub-model"],
            await AiProviders.ListModelsAsync("custom", "sk-test-1234567890abcdefghij", CancellationToken.None, stub.BaseUrl));

        var passed = await CheckAsync("sk-test-1234567890abcdefghij", "stub-model", stub.BaseUrl + "/");
        Assert.True(passed.Success, passed.CopyText());
        Assert.Equal("OK", passed.Response);

        var wrongKey = await CheckAsync("sk-wrong-1234567890abcdefghij", "stub-model", stub.BaseUrl);
        Assert.False(wrongKey.Success);
        Assert.StartsWith("401", wrongKey.HttpStatus);
        Assert.Equal("invalid_request_error", wrongKey.ErrorType);
        Assert.StartsWith("The provider rejected the API key.", wrongKey.Summary);
        Assert.DoesNotContain("sk-wrong-1234567890abcdefghij", wrongKey.CopyText());

        var wrongModel = await CheckAsync("sk-test-1234567890abcdefghij", "no-such-model", stub.BaseUrl);
        Assert.StartsWith("404", wrongModel.HttpStatus);
        Assert.Equal("model", wrongModel.Parameter);
    }

    [Fact]
    public async Task AProviderThatCannotBeReachedOrUsedFailsWithAReason()
    {
        // Plain http is refused for anything but this machine; the key must not travel in clear.
        var remote = await CheckAsync("", "stub-model", "http://192.0.2.1/v1");
        Assert.False(remote.Success);
        Assert.Contains("HTTPS", remote.Summary);
        var noModel = await CheckAsync("", "", "http://127.0.0.1:9/v1");
        Assert.Contains("Choose a model", noModel.Summary);
        using var stub = new ChatCompletionsStub();
        var closed = stub.BaseUrl;
        stub.Dispose();
        var unreachable = await CheckAsync("", "stub-model", closed);
        Assert.Null(unreachable.HttpStatus);
        Assert.False(unreachable.Success);
    }
}
