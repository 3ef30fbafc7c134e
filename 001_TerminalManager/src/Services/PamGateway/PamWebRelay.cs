using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Braromex.Pam.Contracts.Web;
namespace TerminalManager.Services.PamGateway
{
   /// <summary>A loopback relay: every accepted connection waits for its first bytes and is then piped, untouched,
   /// to a stream the attach callback opens.</summary>
   public sealed class PamWebRelay : IAsyncDisposable
   {
      /// <summary>The circuits piped at once.</summary>
      public const int MaxConnections = 64;
      /// <summary>The connections waiting for their first byte at once; 256 at once is plenty
      /// for a person.</summary>
      public const int MaxWaiting = 256;
      private const int BufferSize = 16384;
      private readonly Func<CancellationToken, Task<Stream?>> _attach;
      private readonly TimeSpan _firstByteTimeout;
      private long _next;
      private int _stopped;
      private int _waiting;
      private int _piped;
      private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
      private readonly CancellationTokenSource _stop = new();
      private readonly ConcurrentDictionary<long, (Socket Local, CancellationTokenSource Cancel)> _open = new();
      /// <summary>How long a circuit can be silent before its first byte; 10 seconds by default.</summary>
      public static readonly TimeSpan DefaultFirstByteTimeout = TimeSpan.FromSeconds(10);
      /// <param name="attach">opens whatever is to be mediated — a tunnel, a session.</param>
      /// <param name="firstByteTimeout">`null` for ten seconds; an infinite one never, for tunnel
      /// connections that are opened later by the target's command on the channel.</param>
      public PamWebRelay(Func<CancellationToken, Task<Stream?>> attach, TimeSpan? firstByteTimeout = null)
      {
         ArgumentNullException.ThrowIfNull(attach);
         _attach = attach;
         _firstByteTimeout = firstByteTimeout ?? DefaultFirstByteTimeout;
         _listener.Start();
         EndPoint = (IPEndPoint)_listener.LocalEndpoint;
         AcceptLoopAsync();
      }
      /// <summary>The loopback endpoint to dial.</summary>
      public IPEndPoint EndPoint { get; }
      /// <summary>The live connections — 0 when all have closed.</summary>
      public int OpenConnections => _open.Count;

      private async Task AcceptLoopAsync()
      {
         while (!_stop.IsCancellationRequested)
         {
            Socket local;
            try
            {
               local = await _listener.AcceptSocketAsync(_stop.Token).ConfigureAwait(false);
            }
            catch
            {
               // The listener throws here once StopAsync cancels or stops it; that ends the loop.
               break;
            }
            // A connection over the waiting limit, or one accepted during a stop, is closed at
            // once without an id, so it never shows in OpenConnections.
            if (Volatile.Read(ref _waiting) >= MaxWaiting || _stop.IsCancellationRequested)
            {
               local.Dispose();
               continue;
            }
            Interlocked.Increment(ref _waiting);
            var id = Interlocked.Increment(ref _next);
            var cancel = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            // Registered before the pipe starts so StopAsync can reach this socket even while it
            // is still waiting for its first byte.
            _open[id] = (local, cancel);
            // Not awaited: every circuit runs on its own and catches its own failures, so one
            // circuit never stalls the accept loop.
            PipeAsync(id, local, cancel);
         }
      }
      /// <summary>Waits for the first bytes, then attaches and pipes both ways.</summary>
      private async Task PipeAsync(long id, Socket local, CancellationTokenSource cancel)
      {
         Stream? remote = null;
         // ownsSocket makes disposing the stream close the socket; the socket is also in _open so
         // StopAsync can dispose it directly.
         var localStream = new NetworkStream(local, ownsSocket: true);
         var waiting = true;
         var piped = false;
         var first = GC.AllocateUninitializedArray<byte>(BufferSize, pinned: true);
         try
         {
            local.NoDelay = true;
            // the deadline covers the wait for the local end only; against the attach it would
            // close the tunnels that people open at their own pace;
            int open;
            using (var silence = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token))
            {
               silence.CancelAfter(_firstByteTimeout);
               open = await localStream.ReadAsync(first.AsMemory(), silence.Token).ConfigureAwait(false);
            }
            Interlocked.Decrement(ref _waiting);
            waiting = false;
            // someone opened the number to the machine and closed it again — nothing to forward, nothing to count;
            if (open == 0)
            {
               return;
            }
            // The cap is taken only after the first bytes, so silent or quickly closed connections
            // never hold one of the 64 piped slots; the slot is given back at once when over the
            // cap.
            if (Interlocked.Increment(ref _piped) > MaxConnections)
            {
               Interlocked.Decrement(ref _piped);
               return;
            }
            piped = true;
            // Attach is reached only for connections that sent data, and it runs under the
            // circuit's token, not the first-byte deadline, so a slow attach is never cut short by
            // it.
            remote = await _attach(cancel.Token).ConfigureAwait(false);
            await remote!.WriteAsync(first.AsMemory(0, open), cancel.Token).ConfigureAwait(false);
            await remote.FlushAsync(cancel.Token).ConfigureAwait(false);
            // The first bytes can carry credentials; they are wiped as soon as they are written,
            // and again in the finally block for paths that leave before this line.
            CryptographicOperations.ZeroMemory(first);
            var up = PumpAsync(localStream, remote, cancel.Token);
            var down = PumpAsync(remote, localStream, cancel.Token);
            // either direction ending ends the whole thing; there is no half-close:
            await Task.WhenAny(up, down).ConfigureAwait(false);
            // Cancelling the circuit's token unblocks the pump that is still reading, so the
            // WhenAll below cannot hang on a live direction.
            await cancel.CancelAsync().ConfigureAwait(false);
            // Quiet swallows the cancellation or I/O fault of each pump so the remaining cleanup
            // runs once both have settled.
            await Task.WhenAll(Quiet(up), Quiet(down)).ConfigureAwait(false);
         }
         catch
         {
            // whatever a circuit dies of does not stop the relay or fall on the terminal — a closed connection;
         }
         finally
         {
            CryptographicOperations.ZeroMemory(first);
            // Both flags guard against counting a decrement twice when an exception lands after
            // the normal one.
            if (waiting) Interlocked.Decrement(ref _waiting);
            if (piped) Interlocked.Decrement(ref _piped);
            _open.TryRemove(id, out _);
            await localStream.DisposeAsync().ConfigureAwait(false);
            if (remote != null) await remote.DisposeAsync().ConfigureAwait(false);
            cancel.Dispose();
         }
      }
      private static async Task Quiet(Task task)
      {
         try { await task.ConfigureAwait(false); } catch { }
      }
      /// <summary>A circuit is a pipe, nothing opened or answered in between.</summary>
      private static async Task PumpAsync(Stream from, Stream to, CancellationToken ct)
      {
         var buffer = GC.AllocateUninitializedArray<byte>(BufferSize, pinned: true);
         try
         {
            int read;
            while ((read = await from.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
            {
               await to.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
               // Flushing each chunk keeps interactive traffic from sitting in a buffering remote
               // stream.
               await to.FlushAsync(ct).ConfigureAwait(false);
            }
         }
         finally { CryptographicOperations.ZeroMemory(buffer); }
      }
      /// <summary>Closes the listener and every circuit.</summary>
      public async ValueTask StopAsync()
      {
         // Only the first caller stops; later calls and DisposeAsync after StopAsync return at
         // once.
         if (Interlocked.Exchange(ref _stopped, 1) == 1) return;
         await _stop.CancelAsync().ConfigureAwait(false);
         _listener.Stop();
         foreach (var (_, (localSocket, cancel)) in _open)
         {
            // A circuit may finish and dispose its token source while this loop runs, hence the
            // ObjectDisposedException guards.
            try { await cancel.CancelAsync().ConfigureAwait(false); } catch (ObjectDisposedException) { }
            try { localSocket.Dispose(); } catch (ObjectDisposedException) { }
         }
      }
      /// <summary>Stops the relay and frees its token source.</summary>
      public async ValueTask DisposeAsync()
      {
         await StopAsync().ConfigureAwait(false);
         _stop.Dispose();
      }
      /// <summary>Dials a TLS connection with a deadline and an SPKI pin; a refused pin is reported as
      /// "tls.changed", any other failure as "network".</summary>
      internal static async Task<SslStream> DialAsync(string host, int port, string pin, TimeSpan timeout, CancellationToken ct)
      {
         // A bracketed IPv6 literal such as "[::1]" becomes "::1" for both the connect and the TLS
         // host check; "[]" is left as it is.
         var bare = host.Length > 2 && host[0] == '['
                    && host[^1] == ']'
                     ? host[1..^1] : host;
         using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
         deadline.CancelAfter(timeout);
         var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
         SslStream? ssl = null;
         var refused = false;
         try
         {
            await socket.ConnectAsync(bare, port, deadline.Token).ConfigureAwait(false);
            ssl = new SslStream(new NetworkStream(socket, ownsSocket: true), leaveInnerStreamOpen: false);
            await ssl.AuthenticateAsClientAsync(PamTls.SpkiPinnedClient(bare, pin, () => refused = true), deadline.Token).ConfigureAwait(false);
            return ssl;
         }
         catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
         {
            if (ssl != null) await ssl.DisposeAsync().ConfigureAwait(false);
            socket.Dispose();
            // refused is set by the pin callback only, so a handshake that fails for any other
            // reason reports "network".
            throw refused
                   ? new PamApiException("tls.changed", 0, null, default, e)
                   : new PamApiException("network", 0, null, default, e);
         }
         catch
         {
            if (ssl != null) await ssl.DisposeAsync().ConfigureAwait(false);
            socket.Dispose();
            throw;
         }
      }
   }
   /// <summary>The web gateway's clocks.</summary>
   public sealed record PamWebTimings(TimeSpan PingInterval, TimeSpan SilenceLimit, TimeSpan DialTimeout, TimeSpan FrameTimeout)
   {
      /// <summary>The frame protocol's ping and silence clocks, with ten-second dial and frame timeouts.</summary>
      public static PamWebTimings Default { get; } = new(WebRelayFrames.PingInterval, WebRelayFrames.SilenceLimit,
                                                          TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
      /// <summary>How long a circuit can be silent before its first byte; 10 seconds by default.</summary>
      public TimeSpan FirstByteTimeout { get; init; } = PamWebRelay.DefaultFirstByteTimeout;
   }
}
