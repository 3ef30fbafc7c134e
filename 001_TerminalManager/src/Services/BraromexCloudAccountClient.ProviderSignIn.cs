using System.Diagnostics;
using System.Net.Http;
using System.Text.Json.Serialization;

namespace TerminalManager.Services;

/// <summary>
/// Sign-in through an identity provider in the browser.
/// </summary>
public sealed partial class BraromexCloudAccountClient
{
    private static readonly TimeSpan ProviderPollEvery = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Signs in through an identity provider: the portal's page opens in the browser, and the
    /// sign-in it finishes is fetched until <paramref name="timeout"/> runs out. The account it
    /// names is shown for confirmation before it is kept.
    /// </summary>
    public async Task<LoginResult> LoginWithProviderAsync(string provider, TimeSpan timeout)
    {
        var start = await SendAsync<ProviderStart>(HttpMethod.Post, "api/auth/provider/start", new { provider },
            needsToken: false).ConfigureAwait(true);
        if (!Uri.TryCreate(start.Url, UriKind.Absolute, out var page) || page.Scheme is not ("https" or "http"))
            throw new InvalidOperationException("BURSUcloud returned no sign-in page.");
        Process.Start(new ProcessStartInfo(page.AbsoluteUri) { UseShellExecute = true });
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            await Task.Delay(ProviderPollEvery).ConfigureAwait(true);
            var answer = await SendAsync<ProviderPoll>(HttpMethod.Post, "api/auth/provider/poll",
                new { poll = start.Poll }, needsToken: false).ConfigureAwait(true);
            if (answer.Login is { Session: not null, User: not null } login)
            {
                if (!Views.CloudSignInConfirmDialog.Ask(provider, login.User.Email))
                {
                    await TryRevokeTokenAsync(_portal.AbsoluteUri, login.Session.AccessToken).ConfigureAwait(true);
                    throw new OperationCanceledException("The sign-in was not confirmed.");
                }
                return Keep(login);
            }
            if (DateTime.UtcNow >= deadline) throw new TimeoutException("The sign-in in the browser did not finish in time.");
        }
    }

    private sealed record ProviderStart(
        [property: JsonPropertyName("url")] string? Url,
        [property: JsonPropertyName("poll")] string? Poll);

    private sealed record ProviderPoll(
        [property: JsonPropertyName("login")] LoginResult? Login);
}
