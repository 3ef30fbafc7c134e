using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Tests.Views;

/// <summary>The secrets the editors hand on: TOTP codes from a stored secret, and what a copy keeps.</summary>
public class SecretEditingTests
{
    // RFC 6238 appendix B: the ASCII key "12345678901234567890" (SHA-1) and its 32-byte form (SHA-256).
    private const string Sha1Key = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ";
    private const string Sha256Key = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZA";

    [Fact]
    public void TotpCodesMatchTheRfcVectorsFromAPlainSecretOrAnOtpauthAddress()
    {
        // At time 59 the six-digit code is the last six of the eight-digit 94287082 checked below.
        Assert.Equal("287082", TotpService.Compute(Sha1Key, DateTimeOffset.FromUnixTimeSeconds(59)));
        // The secret is accepted in lower case and with spaces. 1111111109 is a second test time.
        Assert.Equal("081804", TotpService.Compute(Sha1Key.ToLowerInvariant().Insert(4, " "), DateTimeOffset.FromUnixTimeSeconds(1111111109)));
        // In the otpauth form the digit count comes from the query.
        Assert.Equal("94287082", TotpService.Compute("otpauth://totp/Example:a?secret=" + Sha1Key + "&digits=8", DateTimeOffset.FromUnixTimeSeconds(59)));
        // algorithm and period are read from the query too. SHA256 needs the longer key.
        Assert.Equal("46119246", TotpService.Compute("otpauth://totp/a?secret=" + Sha256Key + "&algorithm=SHA256&digits=8&period=30", DateTimeOffset.FromUnixTimeSeconds(59)));
    }

    [Fact]
    public void TotpGivesNoCodeForAMissingOrUnusableSecret()
    {
        var at = DateTimeOffset.FromUnixTimeSeconds(59);
        Assert.Null(TotpService.Compute(null, at));
        Assert.Null(TotpService.Compute("   ", at));
        Assert.Null(TotpService.Compute("not-base32!", at));
        // Only the totp type is accepted. hotp gives no code, and so does an algorithm the service
        // does not support.
        Assert.Null(TotpService.Compute("otpauth://hotp/a?secret=" + Sha1Key, at));
        Assert.Null(TotpService.Compute("otpauth://totp/a?secret=" + Sha1Key + "&algorithm=MD5", at));
    }

    [Fact]
    public void ACopyDropsOnlyTheSecretsThatCouldNotBeRead()
    {
        var copy = new Credential
        {
            ProtectedPassword = "mp:sealed-for-the-source", PasswordUnavailable = true,
            PrivateKey = "key", ProtectedPrivateKey = "mp:key", PrivateKeyUnavailable = false,
        };
        Assert.True(SecretCopyRules.HasUnreadableSecret(copy));

        // Only the password is marked unavailable, so only its sealed form is dropped and its flag
        // cleared. The readable key and its sealed form stay.
        SecretCopyRules.DropUnreadableSecrets(copy);

        Assert.Null(copy.ProtectedPassword);
        Assert.False(copy.PasswordUnavailable);
        Assert.Equal("key", copy.PrivateKey);
        Assert.Equal("mp:key", copy.ProtectedPrivateKey);
        Assert.False(SecretCopyRules.HasUnreadableSecret(copy));
    }
}
