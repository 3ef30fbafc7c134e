using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TerminalManager.Services.LocalServers;

/// <summary>
/// Shares the folder over FTP (RFC 959, passive mode only, UTF-8 names): the fixed user logs in
/// with the server's password, or anyone as "anonymous" (read-only) where allowed. Failed logins
/// are throttled per address; writing follows the options and goes through
/// <see cref="JailedFtpFileSystem"/>.
/// </summary>
public sealed class FtpServerHost(LocalServerOptions options, string? password, RootJail jail, LoginThrottle throttle,
    Action<LocalServerEvent> onEvent, JailedFtpFileSystem.CutUploads cuts) : TcpServerHost(options, LocalServerKind.Ftp, onEvent)
{
    /// <summary>
    /// The nested Session cannot use the primary-constructor parameters directly. It reaches them
    /// through these members on host.
    /// </summary>
    private LocalServerOptions Options => options;
    private string? Password => password;
    private RootJail Jail => jail;
    private LoginThrottle Throttle => throttle;
    private JailedFtpFileSystem.CutUploads Cuts => cuts;

    /// <summary>
    /// Each control connection gets its own Session, so login, folder and passive state are never
    /// shared between clients.
    /// </summary>
    protected override Task ServeAsync(TcpClient client) => new Session(this, client).RunAsync();

    /// <summary>
    /// This runs instead of a session when the host refuses a connection. It is a single 421 line
    /// and is cancelled if the server stops.
    /// </summary>
    protected override Task RefuseAsync(TcpClient client) =>
        client.GetStream().WriteAsync("421 Too many users, try again later.\r\n"u8.ToArray(), Stopping).AsTask();

    /// <summary>One control connection.</summary>
    private sealed class Session(FtpServerHost host, TcpClient control)
    {
        /// <summary>
        /// The peer is captured once. It keys the login throttle and is what data connections must
        /// match.
        /// </summary>
        private readonly string _peer = Peer(control);
        private readonly NetworkStream _stream = control.GetStream();
        private string? _user;
        private bool _loggedIn;
        private bool _anonymous;
        private string _cwd = "/";
        private string? _renameFrom;
        private TcpListener? _passive;
        /// <summary>
        /// This is set only by LoginAsync, together with _loggedIn. CommandAsync runs only when
        /// _loggedIn is true, so it never sees the null.
        /// </summary>
        private JailedFtpFileSystem _files = null!;

        private CancellationToken Stop => host.Stopping;

        public async Task RunAsync()
        {
            // leaveOpen keeps _stream usable for replies after the reader is disposed. UTF-8
            // without a BOM matches the "UTF8" feature offered.
            using var reader = new StreamReader(_stream, new UTF8Encoding(false), false, 1024, leaveOpen: true);
            await ReplyAsync("220 Ready.").ConfigureAwait(false);
            try
            {
                while (!Stop.IsCancellationRequested)
                {
                    // A fresh timer for each command means the idle limit counts from the last
                    // command, not from the start of the session. Linking it to Stop also ends the
                    // read when the server stops.
                    using var idle = CancellationTokenSource.CreateLinkedTokenSource(Stop);
                    idle.CancelAfter(LocalServerDefaults.IdleTimeout);
                    string? line;
                    // Only the idle timeout gets the 421 reply. When the server is stopping, the
                    // cancellation propagates without a reply.
                    try { line = await reader.ReadLineAsync(idle.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (!Stop.IsCancellationRequested)
                    {
                        await ReplyAsync("421 Idle too long, closing.").ConfigureAwait(false);
                        return;
                    }
                    // Null means the client closed the control connection.
                    if (line is null) return;
                    int space = line.IndexOf(' ');
                    // The verb is case-insensitive. The argument keeps everything after the first
                    // space verbatim, e.g. "retr a b.txt" gives RETR and "a b.txt".
                    string verb = (space < 0 ? line : line[..space]).ToUpperInvariant();
                    string argument = space < 0 ? "" : line[(space + 1)..];
                    if (!await HandleAsync(verb, argument).ConfigureAwait(false)) return;
                }
            }
            finally
            {
                // This closes a passive listener that was opened but never used by a transfer.
                _passive?.Stop();
            }
        }

        /// <summary>Answers one command; false ends the session.</summary>
        private async Task<bool> HandleAsync(string verb, string argument)
        {
            // These commands are answered before login. Everything after the switch requires it.
            switch (verb)
            {
                case "QUIT": await ReplyAsync("221 Bye.").ConfigureAwait(false); return false;
                case "NOOP": await ReplyAsync("200 OK.").ConfigureAwait(false); return true;
                case "SYST": await ReplyAsync("215 UNIX Type: L8").ConfigureAwait(false); return true;
                // A multi-line reply: "211-" opens it, each feature is indented by one space, and
                // "211 End" closes it.
                case "FEAT": await ReplyAsync("211-Features:\r\n EPSV\r\n PASV\r\n SIZE\r\n MDTM\r\n UTF8\r\n211 End").ConfigureAwait(false); return true;
                case "OPTS": await ReplyAsync(argument.Trim().Equals("UTF8 ON", StringComparison.OrdinalIgnoreCase) ? "200 UTF8 on." : "501 Unknown option.").ConfigureAwait(false); return true;
                case "AUTH": await ReplyAsync("502 This server has no TLS.").ConfigureAwait(false); return true;
                case "USER":
                    _user = argument.Trim();
                    // A new USER drops the login, so PASS is needed again before any file command.
                    _loggedIn = false;
                    await ReplyAsync("331 Password, please.").ConfigureAwait(false);
                    return true;
                case "PASS":
                    return await LoginAsync(argument).ConfigureAwait(false);
            }
            if (!_loggedIn)
            {
                await ReplyAsync("530 Log in first.").ConfigureAwait(false);
                return true;
            }
            // A file error ends only this command with a 550. Other exceptions end the session.
            try
            {
                await CommandAsync(verb, argument).ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException)
            {
                host.Raise(LocalServerEventCode.Denied, _peer, argument);
                await ReplyAsync("550 Permission denied.").ConfigureAwait(false);
            }
            catch (FileNotFoundException)
            {
                host.Raise(LocalServerEventCode.NotFound, _peer, argument);
                await ReplyAsync("550 No such file or folder.").ConfigureAwait(false);
            }
            catch (DirectoryNotFoundException)
            {
                host.Raise(LocalServerEventCode.NotFound, _peer, argument);
                await ReplyAsync("550 No such file or folder.").ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                host.Raise(LocalServerEventCode.Error, _peer, argument, detail: ex.GetType().Name);
                // CR and LF are removed so the message cannot split into extra reply lines on the
                // line-based control connection.
                await ReplyAsync("550 " + ex.Message.Replace("\r", " ").Replace("\n", " ")).ConfigureAwait(false);
            }
            return true;
        }

        /// <summary>Checks the login; false when the address is locked out and the connection closes.</summary>
        private async Task<bool> LoginAsync(string given)
        {
            // The lockout is checked before the password, so a locked-out address cannot keep
            // guessing. Its connection closes.
            if (host.Throttle.IsLockedOut(_peer))
            {
                host.Raise(LocalServerEventCode.LockedOut, _peer);
                await ReplyAsync("421 Too many failed logins; try again later.").ConfigureAwait(false);
                return false;
            }
            // Anonymous accepts any password, and only when the options allow it.
            bool anonymous = host.Options.AllowAnonymous && _user is "anonymous" or "ftp";
            // A null server password means the fixed user can never log in.
            bool known = _user == host.Options.User && host.Password != null
                && CryptographicEquals(given, host.Password);
            if (!anonymous && !known)
            {
                // Failed reports whether this attempt caused the lockout. The session stays open,
                // and the next PASS is refused at the check above.
                bool locked = host.Throttle.Failed(_peer);
                host.Raise(locked ? LocalServerEventCode.LockedOut : LocalServerEventCode.LoginFailed, _peer);
                await ReplyAsync("530 Login incorrect.").ConfigureAwait(false);
                return true;
            }
            host.Throttle.Succeeded(_peer);
            _loggedIn = true;
            // A correct fixed-user password wins over the anonymous name, so that login keeps
            // write access where allowed.
            _anonymous = anonymous && !known;
            // Each login gets a new file system. Writing needs both the option and a non-anonymous
            // login.
            _files = new JailedFtpFileSystem(host.Jail, host.Options.AllowWrite && !_anonymous, host.Cuts);
            // Every login starts at the root, even after a USER change within the same session.
            _cwd = "/";
            host.Raise(LocalServerEventCode.LoginOk, _peer, detail: _anonymous ? "anonymous" : null);
            await ReplyAsync("230 Logged in.").ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// FixedTimeEquals takes the same time wherever the bytes differ, so the reply time does
        /// not reveal how much of the password matched.
        /// </summary>
        private static bool CryptographicEquals(string a, string b)
            => System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

        private async Task CommandAsync(string verb, string argument)
        {
            switch (verb)
            {
                case "PWD":
                case "XPWD":
                    // Quotes inside the path are doubled, so the folder a"b is sent as "a""b".
                    await ReplyAsync($"257 \"{_cwd.Replace("\"", "\"\"")}\" is the current folder.").ConfigureAwait(false);
                    break;
                case "CWD":
                case "XCWD":
                    {
                        var local = _files.Local(argument, _cwd);
                        if (!_files.IsFolder(local)) throw new DirectoryNotFoundException();
                        // The folder is kept in the client's form and resolved against the jail
                        // again on each use.
                        _cwd = _files.Client(local);
                        await ReplyAsync("250 OK.").ConfigureAwait(false);
                        break;
                    }
                case "CDUP":
                case "XCUP":
                    _cwd = _files.Client(_files.Local("..", _cwd == "/" ? "/." : _cwd));
                    await ReplyAsync("250 OK.").ConfigureAwait(false);
                    break;
                case "TYPE":
                case "MODE":
                case "STRU":
                    // These are accepted and ignored. Files always travel as their bytes
                    // unchanged, whatever type is asked for.
                    await ReplyAsync("200 OK.").ConfigureAwait(false);
                    break;
                case "PASV":
                case "EPSV":
                    await OpenPassiveAsync(verb == "EPSV").ConfigureAwait(false);
                    break;
                case "PORT":
                case "EPRT":
                    // Active mode is refused, so this server never opens connections to the
                    // client.
                    await ReplyAsync("502 Use passive mode.").ConfigureAwait(false);
                    break;
                case "LIST":
                case "NLST":
                    await ListAsync(verb == "NLST", argument).ConfigureAwait(false);
                    break;
                case "SIZE":
                    {
                        var local = _files.Local(argument, _cwd);
                        if (!_files.IsFile(local)) throw new FileNotFoundException();
                        await ReplyAsync("213 " + new FileInfo(local).Length.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
                        break;
                    }
                case "MDTM":
                    {
                        var local = _files.Local(argument, _cwd);
                        if (!_files.IsFile(local)) throw new FileNotFoundException();
                        // The time is UTC, in the 14-digit form YYYYMMDDHHMMSS.
                        await ReplyAsync("213 " + File.GetLastWriteTimeUtc(local).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)).ConfigureAwait(false);
                        break;
                    }
                case "RETR":
                    await RetrieveAsync(argument).ConfigureAwait(false);
                    break;
                case "STOR":
                    await StoreAsync(argument).ConfigureAwait(false);
                    break;
                case "DELE":
                    _files.Delete(_files.Local(argument, _cwd));
                    await ReplyAsync("250 Deleted.").ConfigureAwait(false);
                    break;
                case "MKD":
                case "XMKD":
                    {
                        var local = _files.Local(argument, _cwd);
                        _files.MakeFolder(local);
                        await ReplyAsync($"257 \"{_files.Client(local).Replace("\"", "\"\"")}\" created.").ConfigureAwait(false);
                        break;
                    }
                case "RMD":
                case "XRMD":
                    _files.RemoveFolder(_files.Local(argument, _cwd));
                    await ReplyAsync("250 Removed.").ConfigureAwait(false);
                    break;
                case "RNFR":
                    {
                        var local = _files.Local(argument, _cwd);
                        if (!_files.IsFile(local) && !_files.IsFolder(local)) throw new FileNotFoundException();
                        _renameFrom = local;
                        await ReplyAsync("350 Ready for the new name.").ConfigureAwait(false);
                        break;
                    }
                case "RNTO":
                    if (_renameFrom is null) { await ReplyAsync("503 RNFR first.").ConfigureAwait(false); break; }
                    // The source name is cleared even when the rename throws, so every RNTO needs
                    // its own RNFR.
                    try { _files.Rename(_renameFrom, _files.Local(argument, _cwd)); }
                    finally { _renameFrom = null; }
                    await ReplyAsync("250 Renamed.").ConfigureAwait(false);
                    break;
                default:
                    await ReplyAsync("502 Not implemented.").ConfigureAwait(false);
                    break;
            }
        }

        private async Task OpenPassiveAsync(bool extended)
        {
            // A second PASV or EPSV replaces the earlier listener, so only the newest port is
            // served.
            _passive?.Stop();
            // The listener uses the address the client already reached. Port 0 lets the system
            // pick a free port.
            var local = ((IPEndPoint)control.Client.LocalEndPoint!).Address;
            _passive = new TcpListener(local, 0);
            _passive.Start(1);
            int port = ((IPEndPoint)_passive.LocalEndpoint).Port;
            if (extended)
            {
                // EPSV carries only the port. The client reuses the control connection's address.
                await ReplyAsync($"229 Entering Extended Passive Mode (|||{port}|)").ConfigureAwait(false);
                return;
            }
            var v4 = local.IsIPv4MappedToIPv6 ? local.MapToIPv4() : local;
            // A PASV reply can only carry IPv4. Port 50000 is sent as 195,80, because 195 × 256 +
            // 80 = 50000.
            string address = v4.AddressFamily == AddressFamily.InterNetwork ? v4.ToString().Replace('.', ',') : "127,0,0,1";
            await ReplyAsync($"227 Entering Passive Mode ({address},{port >> 8},{port & 255})").ConfigureAwait(false);
        }

        /// <summary>The data connection of the last PASV/EPSV; only the control connection's own peer may take it.</summary>
        private async Task<TcpClient?> AcceptDataAsync()
        {
            var passive = _passive;
            // The listener is taken and cleared here, so each PASV or EPSV serves exactly one
            // transfer. It is stopped in finally.
            _passive = null;
            if (passive is null)
            {
                await ReplyAsync("425 Use PASV or EPSV first.").ConfigureAwait(false);
                return null;
            }
            try
            {
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(Stop);
                // One 30-second limit covers all accepts, including those from other addresses
                // that get refused.
                wait.CancelAfter(TimeSpan.FromSeconds(30));
                while (true)
                {
                    var data = await passive.AcceptTcpClientAsync(wait.Token).ConfigureAwait(false);
                    // A connection whose Peer differs from the control connection's is dropped,
                    // and waiting continues.
                    if (Peer(data) == _peer) return data;
                    host.Raise(LocalServerEventCode.Denied, Peer(data), detail: "data connection from another address");
                    data.Dispose();
                }
            }
            catch (OperationCanceledException)
            {
                // This also runs when the server stops, not only on the timeout.
                await ReplyAsync("425 No data connection.").ConfigureAwait(false);
                return null;
            }
            finally
            {
                passive.Stop();
            }
        }

        private async Task ListAsync(bool namesOnly, string argument)
        {
            // Options such as "-a" or "-l" are not paths.
            string path = argument.StartsWith('-') ? "" : argument;
            // With no path given, the current folder is listed.
            var local = _files.Local(path.Length == 0 ? "." : path, _cwd);
            // A file path lists just that file. A missing path throws before the 150, so the
            // client gets only a 550.
            var entries = _files.IsFolder(local) ? _files.List(local)
                : _files.IsFile(local) ? new FileSystemInfo[] { new FileInfo(local) }
                : throw new DirectoryNotFoundException();
            await ReplyAsync("150 Here comes the listing.").ConfigureAwait(false);
            using var data = await AcceptDataAsync().ConfigureAwait(false);
            if (data is null) return;
            var text = new StringBuilder();
            foreach (var entry in entries)
            {
                if (namesOnly) { text.Append(entry.Name).Append("\r\n"); continue; }
                bool folder = entry is DirectoryInfo;
                long size = entry is FileInfo f ? f.Length : 0;
                var when = entry.LastWriteTimeUtc;
                // This follows ls style: entries from the last 180 days show the time, older ones
                // show the year. The two spaces keep the column width.
                string date = when > DateTime.UtcNow.AddDays(-180)
                    ? when.ToString("MMM dd HH:mm", CultureInfo.InvariantCulture)
                    : when.ToString("MMM dd  yyyy", CultureInfo.InvariantCulture);
                // Permissions, link count, owner and group are fixed text. Only the size (padded
                // to 12), date and name are real.
                text.Append(folder ? "drwxr-xr-x" : "-rw-r--r--").Append(" 1 owner group ")
                    .Append(size.ToString(CultureInfo.InvariantCulture).PadLeft(12)).Append(' ').Append(date).Append(' ').Append(entry.Name).Append("\r\n");
            }
            await data.GetStream().WriteAsync(Encoding.UTF8.GetBytes(text.ToString()), Stop).ConfigureAwait(false);
            // Closing the data connection tells the client the transfer has ended, before the 226
            // reply.
            data.Close();
            host.Raise(LocalServerEventCode.Listed, _peer, _files.Client(local));
            await ReplyAsync("226 Listing sent.").ConfigureAwait(false);
        }

        private async Task RetrieveAsync(string argument)
        {
            var local = _files.Local(argument, _cwd);
            if (!_files.IsFile(local)) throw new FileNotFoundException();
            // The file is opened before the 150, so a refused or failed open gives a 550 and no
            // data connection is taken.
            await using var file = _files.OpenRead(local);
            await ReplyAsync("150 Sending.").ConfigureAwait(false);
            using var data = await AcceptDataAsync().ConfigureAwait(false);
            if (data is null) return;
            await file.CopyToAsync(data.GetStream(), Stop).ConfigureAwait(false);
            data.Close();
            host.Raise(LocalServerEventCode.Read, _peer, _files.Client(local), file.Length);
            await ReplyAsync("226 Sent.").ConfigureAwait(false);
        }

        private async Task StoreAsync(string argument)
        {
            var local = _files.Local(argument, _cwd);
            // The upload begins before the 150, so a refused write shows as a 550 before any data
            // moves.
            var (stream, finish) = _files.BeginUpload(local);
            bool ok = false;
            long bytes = 0;
            try
            {
                await ReplyAsync("150 Receiving.").ConfigureAwait(false);
                using var data = await AcceptDataAsync().ConfigureAwait(false);
                // The return still runs finally, which calls finish(false). No 226 is sent,
                // because 425 has already gone out.
                if (data is null) return;
                await data.GetStream().CopyToAsync(stream, Stop).ConfigureAwait(false);
                bytes = stream.Length;
                ok = true;
            }
            finally
            {
                // The stream is disposed before finish runs. finish always runs, with ok false if
                // no data arrived or the copy threw.
                await stream.DisposeAsync().ConfigureAwait(false);
                finish(ok);
            }
            host.Raise(LocalServerEventCode.Wrote, _peer, _files.Client(local), bytes);
            await ReplyAsync("226 Stored.").ConfigureAwait(false);
        }

        private async Task ReplyAsync(string text)
            => await _stream.WriteAsync(Encoding.UTF8.GetBytes(text + "\r\n"), Stop).ConfigureAwait(false);
    }
}
