using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.DevTunnels.Ssh;
using SshEcdsa = Microsoft.DevTunnels.Ssh.Algorithms.ECDsa;
using Microsoft.DevTunnels.Ssh.Events;

namespace TerminalManager.Services.LocalServers;

/// <summary>
/// Shares the folder over SFTP (version 3) on an SSH server (Microsoft.DevTunnels.Ssh): the fixed
/// user logs in with the server's password, failed logins are throttled per address, only the
/// "sftp" subsystem is served (no shell, no forwarding), and every path stays in the
/// <see cref="RootJail"/>. An upload is written under a temporary name and takes its real name
/// when its handle is closed.
/// </summary>
public sealed class SftpServerHost(LocalServerOptions options, string? password, string pem, RootJail jail, LoginThrottle throttle,
    Action<LocalServerEvent> onEvent) : TcpServerHost(options, LocalServerKind.Sftp, onEvent)
{
    private SshEcdsa.KeyPair? _hostKey;

    public override Task StartAsync(CancellationToken ct)
    {
        // The PEM key becomes the SSH library's key pair on each start; the temporary key is
        // disposed once copied.
        using (var key = System.Security.Cryptography.ECDsa.Create())
        {
            key.ImportFromPem(pem);
            _hostKey = new SshEcdsa.KeyPair(SshEcdsa.ECDsaSha2Nistp384);
            _hostKey.ImportParameters(key.ExportParameters(true));
        }
        return base.StartAsync(ct);
    }

    protected override async Task ServeAsync(TcpClient client)
    {
        string peer = Peer(client);
        // Completes when the SSH session closes; the wait below ends then or when the server
        // stops.
        var ended = new TaskCompletionSource();
        using var session = new SshServerSession(SshSessionConfiguration.Default, new System.Diagnostics.TraceSource("sftp-host"));
        session.Credentials = new SshServerCredentials(_hostKey!);
        session.Authenticating += (_, e) =>
            {
                // Only password logins are answered here; other methods get no authentication
                // result.
                if (e.AuthenticationType != SshAuthenticationType.ClientPassword) return;
                // A locked-out address is refused without its password being checked or another
                // failure counted.
                if (throttle.IsLockedOut(peer))
                {
                    Raise(LocalServerEventCode.LockedOut, peer);
                    return;
                }
                // With no password set, no one logs in. FixedTimeEquals takes the same time
                // wherever the bytes differ.
                bool ok = password != null && e.Username == options.User
                    && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(e.Password ?? ""), Encoding.UTF8.GetBytes(password));
                if (!ok)
                {
                    // The failure that reaches the limit is reported as the lockout.
                    Raise(throttle.Failed(peer) ? LocalServerEventCode.LockedOut : LocalServerEventCode.LoginFailed, peer);
                    return;
                }
                throttle.Succeeded(peer);
                Raise(LocalServerEventCode.LoginOk, peer);
                e.AuthenticationTask = Task.FromResult<ClaimsPrincipal?>(new ClaimsPrincipal(new ClaimsIdentity("password")))!;
            };
        session.ChannelOpening += (_, e) =>
            {
                // Only session channels open, so forwarding and other channel types are turned
                // down.
                if (e.Request.ChannelType != SshChannel.SessionChannelType)
                {
                    e.FailureReason = Microsoft.DevTunnels.Ssh.Messages.SshChannelOpenFailureReason.AdministrativelyProhibited;
                    return;
                }
                var channel = e.Channel;
                channel.Request += (_, r) =>
                    {
                        // Only the file-transfer subsystem: no shell, no command, no terminal.
                        if (r.RequestType != "subsystem") return;
                        r.IsAuthorized = true;
                        // Run apart from the request handler so it can return; the channel is
                        // closed when the conversation ends, whatever the outcome.
                        _ = Task.Run(async () =>
                        {
                            try { await new Sftp(this, peer, new SshStream(channel)).RunAsync().ConfigureAwait(false); }
                            catch (Exception) { }
                            finally { try { await channel.CloseAsync(CancellationToken.None).ConfigureAwait(false); } catch (Exception) { } }
                        });
                    };
            };
        session.Closed += (_, _) => ended.TrySetResult();
        await session.ConnectAsync(client.GetStream(), Stopping).ConfigureAwait(false);
        await ended.Task.WaitAsync(Stopping).ConfigureAwait(false);
    }

    /// <summary>One SFTP v3 subsystem conversation.</summary>
    private sealed class Sftp(SftpServerHost host, string peer, Stream stream)
    {
        /// <summary>
        /// Packet types, reply types, status codes and open flags of SFTP version 3.
        /// </summary>
        private const byte Init = 1, Version = 2, Open = 3, Close = 4, Read = 5, Write = 6, Lstat = 7, Fstat = 8, Setstat = 9,
            Fsetstat = 10, Opendir = 11, Readdir = 12, Remove = 13, Mkdir = 14, Rmdir = 15, Realpath = 16, Stat = 17, Rename = 18;
        private const byte StatusReply = 101, HandleReply = 102, DataReply = 103, NameReply = 104, AttrsReply = 105;
        private const uint Ok = 0, Eof = 1, NoSuchFile = 2, PermissionDenied = 3, Failure = 4, Unsupported = 8;
        private const uint OpenWrite = 2, OpenAppend = 4, OpenCreate = 8, OpenTruncate = 0x10, OpenExclusive = 0x20;

        private sealed class Handle
        {
            public FileStream? File;
            public string Local = "";
            public string? Part;
            public long Written;
            public Queue<FileSystemInfo>? Listing;
        }

        /// <summary>
        /// Handles belong to this conversation only and are named by the counter below.
        /// </summary>
        private readonly Dictionary<string, Handle> _handles = new();
        private int _next;
        private RootJail Jail => host.Jail;

        public async Task RunAsync()
        {
            try
            {
                while (true)
                {
                    var head = new byte[4];
                    await stream.ReadExactlyAsync(head).ConfigureAwait(false);
                    int length = (int)BinaryPrimitives.ReadUInt32BigEndian(head);
                    // A length of 0 or over 256 KiB ends the conversation instead of being read.
                    if (length < 1 || length > 256 * 1024) return;
                    var packet = new byte[length];
                    await stream.ReadExactlyAsync(packet).ConfigureAwait(false);
                    var reply = Handle_(packet);
                    if (reply != null) await SendAsync(reply).ConfigureAwait(false);
                }
            }
            catch (EndOfStreamException) { }
            finally
            {
                // Handles still open at the end are closed uncompleted: reads just close,
                // unfinished uploads lose their part file.
                foreach (var h in _handles.Values) CloseHandle(h, complete: false);
            }
        }

        private byte[]? Handle_(byte[] packet)
        {
            var r = new Reader(packet, 1);
            byte type = packet[0];
            // The init packet holds a version, not a request id, so it is answered before an id is
            // read.
            if (type == Init) return new Writer(Version).U32(3).ToArray();
            uint id = r.U32();
            // The not-found catches come before IOException, which they derive from; any other
            // exception, such as from a packet too short for its fields, leaves this method and
            // ends the conversation.
            try
            {
                // Arguments are evaluated left to right, in wire order: for Read, handle, then
                // offset, then length.
                return type switch
                {
                    Realpath => RealPath(id, r.Str()),
                    Stat or Lstat => AttrsOf(id, Local(r.Str())),
                    Fstat => HandleOf(r.Str()) is { } fh ? AttrsOf(id, fh.Local) : Status(id, Failure, "Bad handle"),
                    Opendir => OpenDir(id, r.Str()),
                    Readdir => ReadDir(id, r.Str()),
                    Open => OpenFile(id, r.Str(), r.U32()),
                    Read => ReadFile(id, r.Str(), r.U64(), r.U32()),
                    Write => WriteFile(id, r.Str(), r.U64(), r.Bytes()),
                    Close => CloseById(id, r.Str()),
                    Setstat or Fsetstat => Status(id, Ok, ""),
                    Remove => Change(id, () => { var l = Local(r.Str()); RequireWrite(); if (!File.Exists(l)) throw new FileNotFoundException(); File.Delete(l); }),
                    Mkdir => Change(id, () => { var l = Local(r.Str()); RequireWrite(); Directory.CreateDirectory(l); }),
                    Rmdir => Change(id, () => { var l = Local(r.Str()); RequireWrite(); if (l == Jail.Root) throw new UnauthorizedAccessException(); Directory.Delete(l); }),
                    Rename => Change(id, () =>
                        {
                            // From is read before to, as on the wire; both go through the jail
                            // before anything changes.
                            var from = Local(r.Str());
                            var to = Local(r.Str());
                            RequireWrite();
                            if (File.Exists(to) || Directory.Exists(to)) throw new IOException("The name is taken.");
                            if (Directory.Exists(from)) Directory.Move(from, to); else File.Move(from, to);
                        }),
                    _ => Status(id, Unsupported, "Not supported"),
                };
            }
            catch (UnauthorizedAccessException)
            {
                host.Raise(LocalServerEventCode.Denied, peer);
                return Status(id, PermissionDenied, "Permission denied");
            }
            catch (FileNotFoundException) { return Status(id, NoSuchFile, "No such file"); }
            catch (DirectoryNotFoundException) { return Status(id, NoSuchFile, "No such file"); }
            catch (IOException ex) { return Status(id, Failure, ex.Message); }
        }

        /// <summary>
        /// An empty path means the current folder; relative paths start at the top of the shared
        /// folder.
        /// </summary>
        private string Local(string clientPath) => Jail.Resolve(clientPath.Length == 0 ? "." : clientPath);

        private void RequireWrite()
        {
            if (!host.Options.AllowWrite) throw new UnauthorizedAccessException();
        }

        private byte[] RealPath(uint id, string path)
        {
            var local = Local(path);
            // One name, given as both file name and long name, with an empty attribute set.
            return new Writer(NameReply).U32(id).U32(1).Str(Jail.ClientPathOf(local)).Str(Jail.ClientPathOf(local)).Raw(Attrs(null)).ToArray();
        }

        private byte[] AttrsOf(uint id, string local)
        {
            FileSystemInfo info = Directory.Exists(local) ? new DirectoryInfo(local) : new FileInfo(local);
            // Part files answer as missing.
            if (!info.Exists || UploadPart.IsPart(info.Name)) return Status(id, NoSuchFile, "No such file");
            return new Writer(AttrsReply).U32(id).Raw(Attrs(info)).ToArray();
        }

        private byte[] OpenDir(uint id, string path)
        {
            var local = Local(path);
            if (!Directory.Exists(local)) return Status(id, NoSuchFile, "No such folder");
            // The listing is taken at open; later changes to the folder do not show through this
            // handle.
            var entries = new DirectoryInfo(local).EnumerateFileSystemInfos().Where(e => !UploadPart.IsPart(e.Name)).ToList();
            host.Raise(LocalServerEventCode.Listed, peer, Jail.ClientPathOf(local));
            return NewHandle(id, new Handle { Local = local, Listing = new Queue<FileSystemInfo>(entries) });
        }

        private byte[] ReadDir(uint id, string handle)
        {
            if (HandleOf(handle)?.Listing is not { } listing) return Status(id, Failure, "Bad handle");
            // After EOF the handle stays open until the client closes it.
            if (listing.Count == 0) return Status(id, Eof, "");
            var batch = new List<FileSystemInfo>();
            while (listing.Count > 0 && batch.Count < 100) batch.Add(listing.Dequeue());
            var w = new Writer(NameReply).U32(id).U32((uint)batch.Count);
            foreach (var e in batch) w.Str(e.Name).Str(LongName(e)).Raw(Attrs(e));
            return w.ToArray();
        }

        private byte[] OpenFile(uint id, string path, uint flags)
        {
            var local = Local(path);
            // Any of write, append, create or truncate makes this an upload; otherwise the file
            // itself is opened for reading.
            bool write = (flags & (OpenWrite | OpenAppend | OpenCreate | OpenTruncate)) != 0;
            if (!write)
            {
                if (!File.Exists(local) || UploadPart.IsPart(Path.GetFileName(local))) return Status(id, NoSuchFile, "No such file");
                return NewHandle(id, new Handle { Local = local, File = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read) });
            }
            RequireWrite();
            if (Directory.Exists(local)) return Status(id, Failure, "A folder has that name.");
            bool exists = File.Exists(local);
            if ((flags & OpenExclusive) != 0 && exists) return Status(id, Failure, "The file exists.");
            // Without the create flag only an existing file can be written.
            if (!exists && (flags & OpenCreate) == 0) return Status(id, NoSuchFile, "No such file");
            // The upload goes to a part file, which takes the real name on close.
            var part = UploadPart.PathFor(local);
            // Without truncate the part starts as a copy, so writes at offsets keep the rest of
            // the file.
            if (exists && (flags & OpenTruncate) == 0) File.Copy(local, part);
            var file = new FileStream(part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            if ((flags & OpenAppend) != 0) file.Seek(0, SeekOrigin.End);
            return NewHandle(id, new Handle { Local = local, Part = part, File = file });
        }

        private byte[] ReadFile(uint id, string handle, ulong offset, uint length)
        {
            if (HandleOf(handle)?.File is not { } file) return Status(id, Failure, "Bad handle");
            // At most 64 KiB per reply, whatever the client asks.
            var data = new byte[Math.Min(length, 64 * 1024)];
            // Each read seeks to its own offset, so requests may arrive in any order.
            file.Seek((long)offset, SeekOrigin.Begin);
            int n = file.Read(data, 0, data.Length);
            if (n == 0) return Status(id, Eof, "");
            return new Writer(DataReply).U32(id).Bytes(data.AsSpan(0, n)).ToArray();
        }

        private byte[] WriteFile(uint id, string handle, ulong offset, byte[] data)
        {
            var h = HandleOf(handle);
            // Only an upload handle has a part file; read and folder handles are refused.
            if (h?.File is not { } file || h.Part is null) return Status(id, PermissionDenied, "Not open for writing");
            file.Seek((long)offset, SeekOrigin.Begin);
            file.Write(data);
            h.Written += data.Length;
            return Status(id, Ok, "");
        }

        private byte[] CloseById(uint id, string handle)
        {
            // Removed first, so closing a handle twice answers "Bad handle".
            if (!_handles.Remove(handle, out var h)) return Status(id, Failure, "Bad handle");
            CloseHandle(h, complete: true);
            return Status(id, Ok, "");
        }

        private void CloseHandle(Handle h, bool complete)
        {
            // The length is read before the stream is disposed.
            long size = h.File?.Length ?? 0;
            h.File?.Dispose();
            if (h.Part is null)
            {
                // Folder handles have no stream and raise nothing.
                if (h.File != null && complete) host.Raise(LocalServerEventCode.Read, peer, Jail.ClientPathOf(h.Local), size);
                return;
            }
            if (complete)
            {
                // The part replaces any file at the real name only when the client closes the
                // handle.
                File.Move(h.Part, h.Local, overwrite: true);
                host.Raise(LocalServerEventCode.Wrote, peer, Jail.ClientPathOf(h.Local), size);
            }
            else if (File.Exists(h.Part)) try { File.Delete(h.Part); } catch (IOException) { }
        }

        private byte[] Change(uint id, Action change)
        {
            change();
            return Status(id, Ok, "");
        }

        private Handle? HandleOf(string handle) => _handles.TryGetValue(handle, out var h) ? h : null;

        private byte[] NewHandle(uint id, Handle handle)
        {
            // Handles are "1", "2", and so on in order of opening.
            string name = (++_next).ToString(System.Globalization.CultureInfo.InvariantCulture);
            _handles[name] = handle;
            return new Writer(HandleReply).U32(id).Str(name).ToArray();
        }

        private static byte[] Status(uint id, uint code, string message)
            => new Writer(StatusReply).U32(id).U32(code).Str(message).Str("en").ToArray();

        // SIZE, UIDGID, PERMISSIONS and ACMODTIME.
        private static byte[] Attrs(FileSystemInfo? info)
        {
            var w = new Writer(null);
            if (info is null) return w.U32(0).ToArray();
            bool folder = info is DirectoryInfo;
            // Times before 1970 become 0; access and modify time both get the write time.
            uint time = (uint)Math.Max(0, new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds());
            // Flags 0xF: size, owner ids, permissions, times. Owner and group are 0; 0x41ED is a
            // folder with rwxr-xr-x, 0x81A4 a file with rw-r--r--.
            return w.U32(0xF).U64(info is FileInfo f ? (ulong)f.Length : 0).U32(0).U32(0)
                .U32(folder ? 0x41EDu : 0x81A4u).U32(time).U32(time).ToArray();
        }

        private static string LongName(FileSystemInfo e)
            => $"{(e is DirectoryInfo ? "drwxr-xr-x" : "-rw-r--r--")} 1 owner group {(e is FileInfo f ? f.Length : 0),12} "
               + e.LastWriteTimeUtc.ToString("MMM dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " " + e.Name;

        private async Task SendAsync(byte[] body)
        {
            var head = new byte[4];
            // Each reply goes out as a 4-byte big-endian length, then the body, then a flush.
            BinaryPrimitives.WriteUInt32BigEndian(head, (uint)body.Length);
            await stream.WriteAsync(head).ConfigureAwait(false);
            await stream.WriteAsync(body).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        private sealed class Reader(byte[] data, int at)
        {
            private int _at = at;
            public uint U32() { var v = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(_at)); _at += 4; return v; }
            public ulong U64() { var v = BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(_at)); _at += 8; return v; }
            public byte[] Bytes() { int n = (int)U32(); var v = data.AsSpan(_at, n).ToArray(); _at += n; return v; }
            public string Str() => Encoding.UTF8.GetString(Bytes());
        }

        private sealed class Writer
        {
            private readonly MemoryStream _out = new();
            /// <summary>
            /// No type byte when building an attribute block that goes inside another packet.
            /// </summary>
            public Writer(byte? type) { if (type is byte t) _out.WriteByte(t); }
            public Writer U32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, v); _out.Write(b); return this; }
            public Writer U64(ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64BigEndian(b, v); _out.Write(b); return this; }
            public Writer Bytes(ReadOnlySpan<byte> v) { U32((uint)v.Length); _out.Write(v); return this; }
            public Writer Str(string v) => Bytes(Encoding.UTF8.GetBytes(v));
            public Writer Raw(byte[] v) { _out.Write(v); return this; }
            public byte[] ToArray() => _out.ToArray();
        }
    }

    /// <summary>
    /// These let the nested conversation class reach the constructor's options and jail.
    /// </summary>
    private LocalServerOptions Options => options;
    private RootJail Jail => jail;

    public override async ValueTask DisposeAsync()
    {
        // Sessions stop before the host key they use is disposed.
        await base.DisposeAsync().ConfigureAwait(false);
        _hostKey?.Dispose();
    }
}
