using System.Security.Cryptography.X509Certificates;
using FluentFTP;
using TerminalManager.Services;

namespace TerminalManager.Tests.Sessions;

public class FtpMovedRemovalTests
{
    /// <summary>
    /// The FTP server runs on this machine, so the test reads and writes the user's home directly
    /// on disk.
    /// </summary>
    private static string Home => "/home/" + TestServers.Env("TM_TEST_FTP_USER");

    private static async Task<AsyncFtpClient> ConnectAsync(bool tls)
    {
        var client = new AsyncFtpClient("127.0.0.1", TestServers.Env("TM_TEST_FTP_USER"),
            TestServers.Env("TM_TEST_FTP_PASSWORD"), TestServers.Port("TM_TEST_FTP_PORT"));
        if (tls)
        {
            var expected = X509Certificate2.CreateFromPem(File.ReadAllText(TestServers.Env("TM_TEST_FTP_CERT")));
            client.Config.EncryptionMode = FtpEncryptionMode.Explicit;
            // Accepts only the certificate whose hash equals that of the PEM named in the
            // environment.
            client.ValidateCertificate += (_, e) => e.Accept = e.Certificate.GetCertHashString() == expected.GetCertHashString();
        }
        await client.Connect();
        return client;
    }

    // Children before parents, as the file panel plans a tree removal.
    private static List<(string Path, bool IsDirectory)> Plan(string root)
    {
        var order = new List<(string, bool)>();
        void Walk(string local, string remote)
        {
            // Files first, then subfolders, then the folder itself.
            foreach (var f in Directory.GetFiles(local)) order.Add((remote + "/" + Path.GetFileName(f), false));
            foreach (var d in Directory.GetDirectories(local)) Walk(d, remote + "/" + Path.GetFileName(d));
            order.Add((remote, true));
        }
        Walk(Path.Combine(Home, root), Home + "/" + root);
        return order;
    }

    private static FtpMovedRemoval Removal(AsyncFtpClient client, string root)
        => new(root, new FtpSessionRemovalServer(client, async (parent, name) =>
            (await client.GetListing(parent, FtpListOption.AllFiles)).FirstOrDefault(i => i.Name == name)));

    private static Task Remove(AsyncFtpClient client, string path, bool directory)
        => directory ? client.DeleteDirectory(path) : client.DeleteFile(path);

    private static void MakeTree(string root)
    {
        var dir = Path.Combine(Home, root, "a", "b");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "f.txt"), "x");
        File.WriteAllText(Path.Combine(Home, root, "top.txt"), "x");
        // Files made by the test process get the FTP user as owner, so that user can delete them.
        // The trailing colon also sets the user's login group.
        TestServers.Run("chown", "-R", TestServers.Env("TM_TEST_FTP_USER") + ":", Path.Combine(Home, root));
    }

    [Fact]
    public async Task RemovesAPlannedTreeOverFtps()
    {
        MakeTree("tree-tls");
        await using var client = await ConnectAsync(tls: true);
        Assert.True(client.IsEncrypted);
        var order = Plan("tree-tls");
        await Removal(client, Home + "/tree-tls").RemoveTreeAsync(order, (p, d) => Remove(client, p, d),
            CancellationToken.None, work => work());
        Assert.False(Directory.Exists(Path.Combine(Home, "tree-tls")));
    }

    [Fact]
    public async Task RefusesToRemoveThroughAFolderSwappedForALink()
    {
        MakeTree("tree-link");
        var outside = Path.Combine(Home, "outside-b");
        Directory.CreateDirectory(outside);
        File.WriteAllText(Path.Combine(outside, "f.txt"), "keep");
        await using var client = await ConnectAsync(tls: false);
        var order = Plan("tree-link");
        // After the plan was made, a/b becomes a link to a folder outside the tree.
        var b = Path.Combine(Home, "tree-link", "a", "b");
        Directory.Delete(b, true);
        File.CreateSymbolicLink(b, outside);
        // Removal must throw rather than follow the link out of the tree.
        await Assert.ThrowsAsync<IOException>(() => Removal(client, Home + "/tree-link").RemoveTreeAsync(order,
            (p, d) => Remove(client, p, d), CancellationToken.None, work => work()));
        // The file outside the tree must survive.
        Assert.True(File.Exists(Path.Combine(outside, "f.txt")));
        // The removal refused, so the test cleans up the tree itself.
        Directory.Delete(Path.Combine(Home, "tree-link"), true);
        Directory.Delete(outside, true);
    }
}
