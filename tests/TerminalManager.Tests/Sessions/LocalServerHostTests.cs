using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using FluentFTP;
using FluentFTP.Exceptions;
using TerminalManager.Services.LocalServers;

namespace TerminalManager.Tests.Sessions;

public class LocalServerHostTests
{
    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port; the socket closes on return so the
    /// server can bind that number. TFTP needs a free UDP port, the others TCP.
    /// </summary>
    private static int FreePort(bool udp)
    {
        using var socket = udp ? new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
                               : new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Builds root/share/sub/hello.txt, with root/secret.txt beside the share and so outside it,
    /// and returns both paths.
    /// </summary>
    private static (string Folder, string Outside) MakeShare()
    {
        var root = Directory.CreateTempSubdirectory("tm-share").FullName;
        var folder = Path.Combine(root, "share");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "sub", "hello.txt"), "hello over the wire");
        var outside = Path.Combine(root, "secret.txt");
        File.WriteAllText(outside, "not shared");
        // A link inside the share that points out of it.
        File.CreateSymbolicLink(Path.Combine(folder, "escape.txt"), outside);
        return (folder, outside);
    }

    [Fact]
    public async Task HttpServesFilesAndListingsButNothingOutsideTheFolder()
    {
        var (folder, _) = MakeShare();
        var events = new ConcurrentQueue<LocalServerEvent>();
        int port = FreePort(udp: false);
        var options = LocalServerOptions.Default(LocalServerKind.Http) with { Folder = folder, Port = port, BindAddress = "127.0.0.1" };
        await using var host = new HttpServerHost(options, new RootJail(folder), events.Enqueue);
        await host.StartAsync(CancellationToken.None);

        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        Assert.Equal("hello over the wire", await http.GetStringAsync("/sub/hello.txt"));
        Assert.Contains("hello.txt", await http.GetStringAsync("/sub/"));
        // The link resolves outside the folder, so the answer is 403, not the file and not 404.
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("/escape.txt")).StatusCode);
        // HttpClient folds "..", so this request goes out raw.
        using (var raw = new TcpClient("127.0.0.1", port))
        {
            var stream = raw.GetStream();
            await stream.WriteAsync("GET /sub/../../secret.txt HTTP/1.1\r\nHost: x\r\n\r\n"u8.ToArray());
            // The traversal must be refused with 403, not merely reported missing.
            Assert.StartsWith("HTTP/1.1 403", await new StreamReader(stream).ReadLineAsync());
        }
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/missing.txt")).StatusCode);
        // 19 is the byte length of "hello over the wire", so this is the download of that file.
        Assert.Contains(events, e => e.Code == LocalServerEventCode.Read && e.Bytes == 19);
        Assert.Contains(events, e => e.Code == LocalServerEventCode.Denied);
        await host.StopAsync();
        // The log's "started on {3}" and bare "stopped" lines come from the host's own events.
        Assert.Contains(events, e => e.Code == LocalServerEventCode.Started && e.Detail == $"127.0.0.1:{port}");
        Assert.Contains(events, e => e.Code == LocalServerEventCode.Stopped);
    }

    [Fact]
    public async Task TftpReadsAndWritesWithTheTftpClient()
    {
        var (folder, _) = MakeShare();
        var events = new ConcurrentQueue<LocalServerEvent>();
        int port = FreePort(udp: true);
        var options = LocalServerOptions.Default(LocalServerKind.Tftp) with { Folder = folder, Port = port, BindAddress = "127.0.0.1" };
        await using var host = new TftpServerHost(options, new RootJail(folder), events.Enqueue);
        await host.StartAsync(CancellationToken.None);

        var work = Directory.CreateTempSubdirectory("tm-tftp").FullName;
        var got = Path.Combine(work, "got.txt");
        // Binary mode keeps the bytes as they are; netascii would translate line ends.
        TestServers.Run("tftp", "-m", "binary", "127.0.0.1", port.ToString(), "-c", "get", "sub/hello.txt", got);
        Assert.Equal("hello over the wire", File.ReadAllText(got));

        // 1300 bytes: two full blocks and a short one.
        var upload = Path.Combine(work, "up.bin");
        // 512 + 512 + 276 bytes; (byte)i wraps, so the content runs 0 to 255 over and over.
        File.WriteAllBytes(upload, Enumerable.Range(0, 1300).Select(i => (byte)i).ToArray());
        TestServers.Run("tftp", "-m", "binary", "127.0.0.1", port.ToString(), "-c", "put", upload, "sub/up.bin");
        // The server can finish writing after the client has returned, so poll before comparing.
        TestServers.WaitFor(() => File.Exists(Path.Combine(folder, "sub", "up.bin")), "the upload to land");
        Assert.Equal(File.ReadAllBytes(upload), File.ReadAllBytes(Path.Combine(folder, "sub", "up.bin")));
        // No upload part is left behind, and a link out of the folder is not followed.
        Assert.DoesNotContain(Directory.GetFiles(Path.Combine(folder, "sub")), f => UploadPart.IsPart(Path.GetFileName(f)));
        var escaped = Path.Combine(work, "escaped.txt");
        TestServers.Run("tftp", "-m", "binary", "127.0.0.1", port.ToString(), "-c", "get", "escape.txt", escaped);
        // Passes whether the client wrote nothing or other text; it fails only if the outside
        // file's text arrived.
        Assert.False(File.Exists(escaped) && File.ReadAllText(escaped) == "not shared");
        Assert.Contains(events, e => e.Code == LocalServerEventCode.Denied);
        await host.StopAsync();
    }

    [Fact]
    public async Task FtpLogsInListsUploadsAndDownloadsWithFluentFtp()
    {
        var (folder, _) = MakeShare();
        var events = new ConcurrentQueue<LocalServerEvent>();
        int port = FreePort(udp: false);
        // AllowWrite is needed for the upload and the rename below.
        var options = LocalServerOptions.Default(LocalServerKind.Ftp) with { Folder = folder, Port = port, BindAddress = "127.0.0.1", AllowWrite = true };
        await using var host = new FtpServerHost(options, "pw-1234-abcd", new RootJail(folder), new LoginThrottle(TimeProvider.System),
            events.Enqueue, new JailedFtpFileSystem.CutUploads());
        await host.StartAsync(CancellationToken.None);

        await using var ftp = new AsyncFtpClient("127.0.0.1", options.User, "pw-1234-abcd", port);
        await ftp.Connect();
        Assert.Contains(await ftp.GetListing("/"), i => i.Name == "sub" && i.Type == FtpObjectType.Directory);
        Assert.Equal(FtpStatus.Success, await ftp.UploadBytes("uploaded"u8.ToArray(), "/sub/new.txt"));
        Assert.Equal("uploaded", File.ReadAllText(Path.Combine(folder, "sub", "new.txt")));
        Assert.Equal("hello over the wire", System.Text.Encoding.UTF8.GetString(await ftp.DownloadBytes("/sub/hello.txt", CancellationToken.None)));
        await ftp.Rename("/sub/new.txt", "/sub/renamed.txt");
        Assert.True(File.Exists(Path.Combine(folder, "sub", "renamed.txt")));
        // The link out of the folder is refused, and ".." cannot climb above the root.
        await Assert.ThrowsAnyAsync<FtpException>(() => ftp.DownloadBytes("/escape.txt", CancellationToken.None));
        // If the server accepts the CWD, the working directory must still be the root; a refusal
        // passes as well.
        Assert.Equal("/", (await ftp.Execute("CWD ../..")).Success ? await ftp.GetWorkingDirectory() : "/");
        // 8 is the byte length of "uploaded".
        Assert.Contains(events, e => e.Code == LocalServerEventCode.Wrote && e.Bytes == 8);
        await ftp.Disconnect();
        // Stopping the server ends the sessions that are still open.
        using var raw = new TcpClient("127.0.0.1", port);
        var reader = new StreamReader(raw.GetStream());
        Assert.StartsWith("220", await reader.ReadLineAsync());
        await host.StopAsync();
        // Null means the server closed the connection; WaitAsync turns a session left open into a
        // failure after 5 s instead of a hang.
        Assert.Null(await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task FtpLocksAnAddressOutAfterRepeatedWrongPasswords()
    {
        var (folder, _) = MakeShare();
        var events = new ConcurrentQueue<LocalServerEvent>();
        int port = FreePort(udp: false);
        var options = LocalServerOptions.Default(LocalServerKind.Ftp) with { Folder = folder, Port = port, BindAddress = "127.0.0.1" };
        await using var host = new FtpServerHost(options, "right-password", new RootJail(folder), new LoginThrottle(TimeProvider.System),
            events.Enqueue, new JailedFtpFileSystem.CutUploads());
        await host.StartAsync(CancellationToken.None);

        for (int i = 0; i < LoginThrottle.MaxFailures; i++)
        {
            await using var wrong = new AsyncFtpClient("127.0.0.1", options.User, "wrong-" + i, port);
            await Assert.ThrowsAnyAsync<FtpAuthenticationException>(() => wrong.Connect());
        }
        // Locked out now: even the right password is refused, and the connection closed.
        using var raw = new TcpClient("127.0.0.1", port);
        var stream = raw.GetStream();
        var reader = new StreamReader(stream);
        Assert.StartsWith("220", await reader.ReadLineAsync());
        await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes($"USER {options.User}\r\nPASS right-password\r\n"));
        // USER is still answered with 331; the lockout shows at PASS, as 421 followed by the
        // close.
        Assert.StartsWith("331", await reader.ReadLineAsync());
        Assert.StartsWith("421", await reader.ReadLineAsync());
        Assert.Null(await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Contains(events, e => e.Code == LocalServerEventCode.LockedOut);
        Assert.DoesNotContain(events, e => e.Code == LocalServerEventCode.LoginOk);
        await host.StopAsync();
    }
    [Fact]
    public async Task SftpServesTheFolderToSshNet()
    {
        var (folder, _) = MakeShare();
        var events = new ConcurrentQueue<LocalServerEvent>();
        int port = FreePort(udp: false);
        var options = LocalServerOptions.Default(LocalServerKind.Sftp) with { Folder = folder, Port = port, BindAddress = "127.0.0.1", AllowWrite = true };
        // A fresh P-384 key, so the client must be offered ecdsa-sha2-nistp384.
        using var key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP384);
        var pem = key.ExportECPrivateKeyPem();
        await using var host = new SftpServerHost(options, "sftp-pw-1234", pem, new RootJail(folder),
            new LoginThrottle(TimeProvider.System), events.Enqueue);
        await host.StartAsync(CancellationToken.None);

        using var sftp = new Renci.SshNet.SftpClient("127.0.0.1", port, options.User, "sftp-pw-1234");
        string? keyType = null;
        // Any key is accepted here; the test checks only its type.
        sftp.HostKeyReceived += (_, e) => { keyType = e.HostKeyName; e.CanTrust = true; };
        sftp.Connect();
        Assert.Equal("ecdsa-sha2-nistp384", keyType);
        Assert.Contains(sftp.ListDirectory("/sub"), f => f.Name == "hello.txt");
        Assert.Equal("hello over the wire", sftp.ReadAllText("/sub/hello.txt"));
        sftp.WriteAllText("/sub/put.txt", "sent by sftp");
        Assert.Equal("sent by sftp", File.ReadAllText(Path.Combine(folder, "sub", "put.txt")));
        Assert.ThrowsAny<Renci.SshNet.Common.SshException>(() => sftp.ReadAllText("/escape.txt"));
        Assert.Contains(events, e => e.Code == LocalServerEventCode.Wrote);
        sftp.Disconnect();
        await host.StopAsync();
    }
}
