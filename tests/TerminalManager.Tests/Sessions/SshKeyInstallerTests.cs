using TerminalManager.Services;

namespace TerminalManager.Tests.Sessions;

public class SshKeyInstallerTests
{
    [Fact]
    public async Task InstallsTheKeySoItSignsInAndLeavesItAloneTheSecondTime()
    {
        var login = new SshConnectOptions
        {
            Host = "127.0.0.1",
            Port = TestServers.Port("TM_TEST_SSH_PORT"),
            Username = TestServers.Env("TM_TEST_SSH_USER"),
            Password = TestServers.Env("TM_TEST_SSH_PASSWORD"),
            HostKeyPolicy = "off",
        };
        string file = Path.Combine(Directory.CreateTempSubdirectory("tm-key-").FullName, "id");
        // No passphrase, so the key is read with a null passphrase below.
        TestServers.Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-C", "tm-install-test", "-f", file);
        string privateKey = File.ReadAllText(file);
        string publicLine = File.ReadAllText(file + ".pub").Trim();

        // A new key signs nothing in before it is installed, so the later success comes from the
        // install.
        Assert.False(await SshKeyInstaller.SignsInWithKeyAsync(login, privateKey, null, default));
        var (result, detail) = await SshKeyInstaller.InstallAsync(login, publicLine, default);
        Assert.True(result == SshKeyInstallResult.Installed, detail);
        Assert.True(await SshKeyInstaller.SignsInWithKeyAsync(login, privateKey, null, default));
        // The same key body is found again and not written twice.
        (result, detail) = await SshKeyInstaller.InstallAsync(login, publicLine, default);
        Assert.True(result == SshKeyInstallResult.AlreadyThere, detail);
    }
}
