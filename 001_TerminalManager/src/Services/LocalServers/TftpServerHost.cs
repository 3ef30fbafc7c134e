using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TerminalManager.Services.LocalServers;

/// <summary>
/// Shares the folder over TFTP (RFC 1350, octet and netascii taken as bytes): reads, and writes
/// when the options allow. Each transfer runs on its own port; an upload lands under a temporary
/// name and takes its real name only when complete, and never replaces an existing file.
/// </summary>
public sealed class TftpServerHost(LocalServerOptions options, RootJail jail, Action<LocalServerEvent> onEvent) : ILocalServerHost
{
    private const ushort Rrq = 1, Wrq = 2, Data = 3, Ack = 4, Error = 5;
    private const int BlockSize = 512;
    private const int Retries = 5;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    private readonly CancellationTokenSource _stop = new();
    private UdpClient? _socket;
    private Task? _receiving;
    private int _transfers;

    public Task StartAsync(CancellationToken ct)
    {
        var address = IPAddress.TryParse(options.BindAddress, out var a) ? a : IPAddress.Any;
        _socket = new UdpClient(new IPEndPoint(address, options.Port));
        _receiving = Task.Run(ReceiveLoopAsync);
        Raise(LocalServerEventCode.Started, detail: _socket.Client.LocalEndPoint.ToString());
        return Task.CompletedTask;
    }

    private async Task ReceiveLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult request;
            try { request = await _socket!.ReceiveAsync(_stop.Token).ConfigureAwait(false); }
            catch (SocketException) { continue; }
            catch (Exception) { return; }
            if (Interlocked.Increment(ref _transfers) > LocalServerDefaults.MaxClients)
            {
                Interlocked.Decrement(ref _transfers);
                Raise(LocalServerEventCode.TooManyClients, request.RemoteEndPoint.Address.ToString());
                continue;
            }
            _ = Task.Run(async () =>
                {
                    try { await TransferAsync(request.Buffer, request.RemoteEndPoint).ConfigureAwait(false); }
                    catch (Exception ex) { Raise(LocalServerEventCode.Error, request.RemoteEndPoint.Address.ToString(), detail: ex.GetType().Name); }
                    finally { Interlocked.Decrement(ref _transfers); }
                });
        }
    }

    private async Task TransferAsync(byte[] request, IPEndPoint peer)
    {
        // Each transfer answers from a port of its own (the transfer id).
        using var socket = new UdpClient(new IPEndPoint(((IPEndPoint)_socket!.Client.LocalEndPoint!).Address, 0));
        string client = peer.Address.ToString();
        if (request.Length < 4)
        {
            await SendErrorAsync(socket, peer, 4, "Illegal TFTP operation").ConfigureAwait(false);
            return;
        }
        ushort op = BinaryPrimitives.ReadUInt16BigEndian(request);
        var fields = Encoding.ASCII.GetString(request, 2, request.Length - 2).Split('\0');
        string name = fields[0];
        if (op is not (Rrq or Wrq) || fields.Length < 2)
        {
            await SendErrorAsync(socket, peer, 4, "Illegal TFTP operation").ConfigureAwait(false);
            return;
        }
        string full;
        try { full = jail.Resolve(name); }
        catch (UnauthorizedAccessException)
        {
            Raise(LocalServerEventCode.Denied, client, name);
            await SendErrorAsync(socket, peer, 2, "Access violation").ConfigureAwait(false);
            return;
        }
        if (op == Rrq) await SendFileAsync(socket, peer, client, name, full).ConfigureAwait(false);
        else await ReceiveFileAsync(socket, peer, client, name, full).ConfigureAwait(false);
    }

    private async Task SendFileAsync(UdpClient socket, IPEndPoint peer, string client, string name, string full)
    {
        if (!File.Exists(full) || UploadPart.IsPart(Path.GetFileName(full)))
        {
            Raise(LocalServerEventCode.NotFound, client, name);
            await SendErrorAsync(socket, peer, 1, "File not found").ConfigureAwait(false);
            return;
        }
        await using var file = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
        var block = new byte[4 + BlockSize];
        ushort number = 0;
        long total = 0;
        while (true)
        {
            number++;
            int length = await file.ReadAsync(block.AsMemory(4, BlockSize), _stop.Token).ConfigureAwait(false);
            BinaryPrimitives.WriteUInt16BigEndian(block, Data);
            BinaryPrimitives.WriteUInt16BigEndian(block.AsSpan(2), number);
            if (!await SendUntilAckedAsync(socket, peer, block.AsMemory(0, 4 + length), number).ConfigureAwait(false))
            {
                Raise(LocalServerEventCode.Error, client, name, total, "timeout");
                return;
            }
            total += length;
            // A short block ends the transfer.
            if (length < BlockSize) break;
        }
        Raise(LocalServerEventCode.Read, client, name, total);
    }

    private async Task<bool> SendUntilAckedAsync(UdpClient socket, IPEndPoint peer, ReadOnlyMemory<byte> packet, ushort number)
    {
        for (int attempt = 0; attempt < Retries; attempt++)
        {
            await socket.SendAsync(packet, peer, _stop.Token).ConfigureAwait(false);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            wait.CancelAfter(Timeout);
            try
            {
                while (true)
                {
                    var reply = await socket.ReceiveAsync(wait.Token).ConfigureAwait(false);
                    if (!reply.RemoteEndPoint.Equals(peer) || reply.Buffer.Length < 4) continue;
                    ushort op = BinaryPrimitives.ReadUInt16BigEndian(reply.Buffer);
                    if (op == Error) return false;
                    if (op == Ack && BinaryPrimitives.ReadUInt16BigEndian(reply.Buffer.AsSpan(2)) == number) return true;
                }
            }
            catch (OperationCanceledException) when (!_stop.IsCancellationRequested)
            {
            }
        }
        return false;
    }

    private async Task ReceiveFileAsync(UdpClient socket, IPEndPoint peer, string client, string name, string full)
    {
        if (!options.AllowWrite)
        {
            Raise(LocalServerEventCode.Denied, client, name);
            await SendErrorAsync(socket, peer, 2, "Access violation").ConfigureAwait(false);
            return;
        }
        if (File.Exists(full) || Directory.Exists(full))
        {
            Raise(LocalServerEventCode.Denied, client, name);
            await SendErrorAsync(socket, peer, 6, "File already exists").ConfigureAwait(false);
            return;
        }
        string part = UploadPart.PathFor(full);
        long total = 0;
        bool done = false;
        try
        {
            await using (var file = new FileStream(part, FileMode.CreateNew, FileAccess.Write))
            {
                var ack = new byte[4];
                BinaryPrimitives.WriteUInt16BigEndian(ack, Ack);
                ushort expected = 1;
                int misses = 0;
                await socket.SendAsync(ack, peer, _stop.Token).ConfigureAwait(false);
                while (!done)
                {
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                    wait.CancelAfter(Timeout);
                    UdpReceiveResult packet;
                    try { packet = await socket.ReceiveAsync(wait.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (!_stop.IsCancellationRequested)
                    {
                        if (++misses >= Retries) break;
                        await socket.SendAsync(ack, peer, _stop.Token).ConfigureAwait(false);
                        continue;
                    }
                    var data = packet.Buffer;
                    if (!packet.RemoteEndPoint.Equals(peer) || data.Length < 4 || BinaryPrimitives.ReadUInt16BigEndian(data) != Data) continue;
                    ushort number = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(2));
                    if (number == expected)
                    {
                        await file.WriteAsync(data.AsMemory(4), _stop.Token).ConfigureAwait(false);
                        total += data.Length - 4;
                        done = data.Length - 4 < BlockSize;
                        BinaryPrimitives.WriteUInt16BigEndian(ack.AsSpan(2), number);
                        expected++;
                        misses = 0;
                    }
                    // A repeated block is acknowledged again.
                    await socket.SendAsync(ack, peer, _stop.Token).ConfigureAwait(false);
                }
            }
            if (done)
            {
                File.Move(part, full, overwrite: false);
                Raise(LocalServerEventCode.Wrote, client, name, total);
            }
            else Raise(LocalServerEventCode.Error, client, name, total, "timeout");
        }
        finally
        {
            if (File.Exists(part)) try { File.Delete(part); } catch (IOException) { }
        }
    }

    private static async Task SendErrorAsync(UdpClient socket, IPEndPoint peer, ushort code, string message)
    {
        var packet = new byte[4 + message.Length + 1];
        BinaryPrimitives.WriteUInt16BigEndian(packet, Error);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), code);
        Encoding.ASCII.GetBytes(message).CopyTo(packet, 4);
        await socket.SendAsync(packet, peer).ConfigureAwait(false);
    }

    private void Raise(LocalServerEventCode code, string? client = null, string? file = null, long bytes = 0, string? detail = null)
    {
        try { onEvent(new LocalServerEvent(DateTimeOffset.UtcNow, LocalServerKind.Tftp, code, client, file, bytes, detail)); }
        catch (Exception) { }
    }

    public async Task StopAsync()
    {
        _stop.Cancel();
        _socket?.Close();
        if (_receiving != null)
        {
            await _receiving.ConfigureAwait(false);
            Raise(LocalServerEventCode.Stopped);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (!_stop.IsCancellationRequested) await StopAsync().ConfigureAwait(false);
        _socket?.Dispose();
        _stop.Dispose();
    }
}
