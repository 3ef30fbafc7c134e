using TerminalManager.Services;

namespace TerminalManager.Tests.Vault;

public class VaultRecoveryKeyTests
{
    [Fact]
    public void RecoveryKeyLineSurvivesHandwritingAndCatchesATypo()
    {
        var key = VaultRecoveryKey.NewKey();
        var line = VaultRecoveryKey.Format(key);
        Assert.StartsWith(VaultRecoveryKey.Prefix + "-", line);

        // Lower case, spaces instead of dashes, and O/I/L typed for 0/1 still read back.
        var typed = line.ToLowerInvariant().Replace('-', ' ').Replace('0', 'o').Replace('1', 'l');
        Assert.True(VaultRecoveryKey.TryParse(typed, out var back));
        Assert.Equal(key, back);

        // One changed character fails the check instead of giving another key.
        var body = line.ToCharArray();
        int at = line.Length - 12;
        body[at] = body[at] == 'A' ? 'B' : 'A';
        Assert.False(VaultRecoveryKey.TryParse(new string(body), out _));
        Assert.NotEqual(VaultRecoveryKey.WrappingKey(key), VaultRecoveryKey.WrappingKey(VaultRecoveryKey.NewKey()));
    }
}
