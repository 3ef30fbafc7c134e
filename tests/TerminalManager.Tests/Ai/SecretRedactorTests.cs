using TerminalManager.Services.Ai;

namespace TerminalManager.Tests.Ai;

public class SecretRedactorTests
{
    [Fact]
    public void SecretsAreHiddenAndCounted()
    {
        var text = "db: postgres://app:hunter2secret@db.local/app\n" +
                   "-----BEGIN OPENSSH PRIVATE KEY-----\nb3BlbnNzaC1rZXktdjEAAAAA\n-----END OPENSSH PRIVATE KEY-----\n" +
                   "export API_TOKEN=abcd1234efgh\nuptime 12 days";
        var result = AiSecretRedactor.Redact(text);
        Assert.DoesNotContain("hunter2secret", result.Text);
        Assert.DoesNotContain("b3BlbnNzaC1rZXktdjEAAAAA", result.Text);
        Assert.DoesNotContain("abcd1234efgh", result.Text);
        Assert.Contains("uptime 12 days", result.Text);
        Assert.Equal(3, result.Count);
        Assert.Equal(["private-key", "url-credentials", "password"], result.Categories);
        // Hiding twice hides nothing more.
        Assert.Equal(0, AiSecretRedactor.Redact(result.Text).Count);
    }

    [Fact]
    public void OutputOfASecretSourceLosesEveryValue()
    {
        var env = "HOME=/home/app\nDB_URL=mysql://localhost/app\n";
        Assert.Equal(0, AiSecretRedactor.Redact(env, "uptime").Count);
        var hidden = AiSecretRedactor.Redact(env, "printenv");
        Assert.Equal(2, hidden.Count);
        Assert.DoesNotContain("/home/app", hidden.Text);
        Assert.True(AiSecretRedactor.IsSensitiveSource("cat /srv/app/.env"));
        Assert.False(AiSecretRedactor.IsSensitiveSource("ls -la /srv/app"));
    }

    [Fact]
    public void AnUnendedKeyBlockRunsToTheEnd()
    {
        var text = "before\n-----BEGIN RSA PRIVATE KEY-----\nMIIEow";
        Assert.Equal([(7, text.Length)], AiSecretRedactor.PrivateKeyBlocks(text));
    }
}
