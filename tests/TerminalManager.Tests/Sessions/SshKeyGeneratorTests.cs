using TerminalManager.Services;

namespace TerminalManager.Tests.Sessions;

public class SshKeyGeneratorTests
{
    [Fact]
    public void GeneratedKeysAreReadByOpenSsh()
    {
        KeyIsReadByOpenSsh(SshKeyKind.Ed25519, "ED25519");
        KeyIsReadByOpenSsh(SshKeyKind.Rsa4096, "4096");
    }

    private static void KeyIsReadByOpenSsh(SshKeyKind kind, string expected)
    {
        // The quotes in the comment check that they are stripped from the public line.
        var key = SshKeyGenerator.Generate(kind, "tm test \"key\"");
        var dir = Directory.CreateTempSubdirectory("tm-keygen").FullName;
        try
        {
            var file = Path.Combine(dir, "id");
            File.WriteAllText(file, key.PrivateKeyOpenSsh);
            // ssh-keygen refuses a private key file that others can read.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            // ssh-keygen derives the public key from the private file: it must be the line we made.
            var derived = TestServers.Run("ssh-keygen", "-y", "-f", file).Trim();
            // Only the type and the base64 blob are compared; the comment field of ssh-keygen's
            // output is not.
            Assert.StartsWith(derived.Split(' ')[0] + " " + derived.Split(' ')[1], key.PublicKeyLine);
            // The comment lost its quotes, so it can stand in a shell line.
            Assert.EndsWith(" tm test key", key.PublicKeyLine);
            File.WriteAllText(file + ".pub", key.PublicKeyLine + "\n");
            // The fingerprint line names the key type or size, so "ED25519" or "4096" must appear.
            Assert.Contains(expected, TestServers.Run("ssh-keygen", "-l", "-f", file + ".pub"));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void PublicKeyLineMustNameTheTypeItsBlobHolds()
    {
        var line = SshKeyGenerator.Generate(SshKeyKind.Ed25519, "").PublicKeyLine;
        var blob = line.Split(' ')[1];
        // Extra spaces around the comment are trimmed, while the space inside it is kept.
        Assert.Equal(("ssh-ed25519", blob, "a b"), SshKeyGenerator.ParsePublicKeyLine(line + "  a b "));
        // An Ed25519 blob under an RSA label is refused.
        Assert.Null(SshKeyGenerator.ParsePublicKeyLine("ssh-rsa " + blob));
        Assert.Null(SshKeyGenerator.ParsePublicKeyLine("ssh-ed25519 not*base64"));
        Assert.Null(SshKeyGenerator.ParsePublicKeyLine("ssh-ed25519"));
    }
}
