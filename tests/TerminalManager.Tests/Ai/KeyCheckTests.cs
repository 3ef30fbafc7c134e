using AiChatStub;
using Microsoft.Extensions.AI;
using TerminalManager.Services.Ai;
using TerminalManager.Views;

namespace TerminalManager.Tests.Ai;

/// <summary>
/// What the key dialog's "Load models" and "Check" buttons call, against a custom provider: the
/// provider's client, and the result that turns a failure into a reason.
/// </summary>
public class KeyCheckTests
{
    private const string Key = "sk-test-1234567890abcdefghij";
    private static readonly ChatMessage[] TestMessage = [new(ChatRole.User, "Reply with the single word OK.")];

    /// <summary>What making the provider's client or sending it the test message throws.</summary>
    private static Task<Exception> Failure(string key, string model, string baseUrl)
        => Assert.ThrowsAnyAsync<Exception>(async () =>
        {
            using var client = AiProviders.Create("custom", key, model, baseUrl);
            await client.GetResponseAsync(TestMessage, new ChatOptions { MaxOutputTokens = 16 });
        });

    [Fact]
    public async Task TheKeyIsCheckedAgainstTheProvider()
    {
        using var stub = new ChatCompletionsStub(Key, "stub-model", "other-model");
        Assert.Equal(["other-model", "stub-model"],
            await AiProviders.ListModelsAsync("custom", Key, CancellationToken.None, stub.BaseUrl));

        using (var client = AiProviders.Create("custom", Key, "stub-model", stub.BaseUrl + "/"))
            Assert.Equal("OK", (await client.GetResponseAsync(TestMessage, new ChatOptions { MaxOutputTokens = 16 })).Text.Trim());

        var wrongKey = AiConnectionTestResult.Failed("Custom", "stub-model",
            await Failure("sk-wrong-1234567890abcdefghij", "stub-model", stub.BaseUrl));
        Assert.StartsWith("401", wrongKey.HttpStatus);
        Assert.Equal("invalid_request_error", wrongKey.ErrorType);
        Assert.StartsWith("The provider rejected the API key.", wrongKey.Summary);
        Assert.DoesNotContain("sk-wrong-1234567890abcdefghij", wrongKey.CopyText());

        var wrongModel = AiConnectionTestResult.Failed("Custom", "no-such-model", await Failure(Key, "no-such-model", stub.BaseUrl));
        Assert.StartsWith("404", wrongModel.HttpStatus);
        Assert.Equal("model", wrongModel.Parameter);
    }

    [Fact]
    public async Task AProviderThatCannotBeReachedOrUsedFailsWithAReason()
    {
        // Plain http is refused for anything but this machine; the key must not travel in clear.
        var remote = AiConnectionTestResult.Failed("Custom", "stub-model", await Failure("", "stub-model", "http://192.0.2.1/v1"));
        Assert.Contains("HTTPS", remote.Summary);
        var noModel = AiConnectionTestResult.Failed("Custom", "", await Failure("", "", "http://127.0.0.1:9/v1"));
        Assert.Contains("Choose a model", noModel.Summary);
        using var stub = new ChatCompletionsStub();
        var closed = stub.BaseUrl;
        stub.Dispose();
        var unreachable = AiConnectionTestResult.Failed("Custom", "stub-model", await Failure("", "stub-model", closed));
        Assert.Null(unreachable.HttpStatus);
        Assert.Equal("The provider could not be reached. Check the network and the Base URL.", unreachable.Summary);
        // Without a Base URL, loading models sends the key nowhere rather than to a default service.
        var noBase = await Assert.ThrowsAsync<InvalidOperationException>(
            () => AiProviders.ListModelsAsync("custom", Key, CancellationToken.None));
        Assert.Contains("Base URL", noBase.Message);
    }
}
