using System.IO;
using System.Text;
using System.Threading;

namespace TerminalManager.Services;

/// <summary>
/// Reads the MAC address of a machine over an SSH login to it, so that a later
/// connection can be preceded by a magic packet. The command prints the address
/// of the interface that carries the SSH connection, falling back to the one of
/// the default route, and prints nothing when it finds none.
/// </summary>
public static class SshMacReader
{
    public const string Command =
        "SIP=$(printf '%s\\n' \"$SSH_CONNECTION\" | awk '{print $3}'); IF=\"\"; "
        + "[ -n \"$SIP\" ] && IF=$(ip -o addr show 2>/dev/null | awk -v a=\"$SIP\" '$4 ~ (\"^\" a \"/\") {print $2; exit}'); "
        + "[ -z \"$IF\" ] && [ -n \"$SIP\" ] && IF=$(ifconfig 2>/dev/null | awk -v a=\"$SIP\" '/^[a-z0-9]+:/{i=$1; sub(\":\",\"\",i)} $1==\"inet\" && $2==a {print i; exit}'); "
        + "case \"$IF\" in lo|lo0|tun*|tap*|wg*|utun*|ppp*|tailscale*|zt*|wt*|nebula*) IF=\"\";; esac; "
        + "M=\"\"; [ -n \"$IF\" ] && M=$(cat /sys/class/net/$IF/address 2>/dev/null || ifconfig $IF 2>/dev/null | awk '/ether|HWaddr/{print $2; exit}'); "
        + "case \"$M\" in \"\"|00:00:00:00:00:00) IF=$(ip -o route get 1.1.1.1 2>/dev/null | sed -n 's/.* dev \\([^ ]*\\).*/\\1/p' | head -1); "
        + "[ -z \"$IF\" ] && IF=$(route -n get default 2>/dev/null | awk '/interface:/{print $2}'); "
        + "[ -n \"$IF\" ] && M=$(cat /sys/class/net/$IF/address 2>/dev/null || ifconfig $IF 2>/dev/null | awk '/ether|HWaddr/{print $2; exit}');; esac; "
        + "[ -n \"$M\" ] && printf '%s\\n' \"$M\"";

    /// <summary>How long the answer may take once the login itself has succeeded.</summary>
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(20);

    /// <summary>The most standard output that is read for the answer.</summary>
    private const int MaximumAnswerBytes = 8 * 1024;

    /// <summary>The longest connect timeout the login, and every jump host, may have.</summary>
    private const int MaximumLoginSeconds = 30;

    /// <summary>
    /// How much of the error stream is drained and dropped before the command is
    /// given up on.
    /// </summary>
    internal const int MaximumNoiseBytes = 64 * 1024;

    /// <summary>
    /// The MAC address of the machine the options connect to, or null when the
    /// command printed nothing that looks like one. The login is bounded by
    /// <see cref="MaximumLoginSeconds"/>, and the answer, once logged in, by
    /// <see cref="AnswerTimeout"/>.
    /// </summary>
    public static async Task<string?> ReadAsync(SshConnectOptions options, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Task.Run is used because the SSH.NET calls and the stream reads below block, and they
        // must not run on the caller's thread.
        return await Task.Run(async () =>
        {
            using var deadline = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Capped before the tunnel is opened, so that every hop of the login is bound by the
            // ceiling too.
            options = WithLoginCeiling(options);
            using var tunnel = SshJumpTunnel.Open(options, deadline.Token);
            // Through a jump tunnel the client connects to the local end of the tunnel, but the
            // host key is still checked against the real host and port.
            var target = tunnel == null ? options : options with
            {
                Host = tunnel.LocalHost,
                Port = (int)tunnel.LocalPort,
                HostKeyHost = options.Host,
                HostKeyPort = options.Port,
                JumpHost = null
            };
            using var client = new Renci.SshNet.SshClient(SshConnectionFactory.BuildConnectionInfo(target));
            Renci.SshNet.SshCommand? command = null;
            // Cancelling disposes the command and disconnects the client, which ends any blocked
            // read. That is how both the deadline and the caller's token take effect.
            using var cancellation = deadline.Token.Register(() =>
            {
                try { Volatile.Read(ref command)?.Dispose(); } catch { }
                try { client.Disconnect(); } catch { }
            });
            // The answer's clock is only started once the login has succeeded.
            await SshConnectionFactory.ConnectAsync(client, target, deadline.Token).ConfigureAwait(false);
            // CancelAfter is called only after the login, so a slow login does not eat into the 20
            // s that the answer is allowed.
            deadline.CancelAfter(AnswerTimeout);
            try
            {
                // Volatile, because the cancel callback may read command from another thread.
                Volatile.Write(ref command, client.CreateCommand(Command));
                Task? execution;
                try
                {
                    var reply = command.BeginExecute();
                    try
                    {
                        execution = TaskToAsyncResult.Unwrap(reply);
                    }
                    catch (ArgumentException)
                    {
                        // Not a task-based result: there is nothing to observe.
                        execution = null;
                    }
                }
                catch (Exception)
                {
                    // The task behind a failed BeginExecute is never returned, so
                    // its fault is observed here.
                    SshCommandFaults.ObserveUnreturnedTask(command);
                    throw;
                }
                // Observes a fault of the execution task that nobody awaits, so it is not reported
                // as unobserved.
                _ = execution?.ContinueWith(t => t.Exception,
                    CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion
                    | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                // The lambda captures a local copy, so it cannot see command being changed later.
                var running = command;
                return ReadMac(command.OutputStream, command.ExtendedOutputStream,
                    () => { try { running.Dispose(); } catch { } },
                    () => deadline.IsCancellationRequested
                        && !ct.IsCancellationRequested, ct);
            }
            finally
            {
                // Whatever is still running is given up on with the client.
                try { Volatile.Read(ref command)?.Dispose(); } catch { }
                try { client.Disconnect(); } catch { }
            }
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Caps the connect timeout of the login, and of every jump host before it,
    /// at <see cref="MaximumLoginSeconds"/>; a timeout that is not set gets the cap.
    /// </summary>
    internal static SshConnectOptions WithLoginCeiling(SshConnectOptions options)
    {
        // Zero or a negative value means no timeout was set, and it gets the 30 s cap like a value
        // that is too large.
        if (options.ConnectTimeoutSeconds <= 0 || options.ConnectTimeoutSeconds > MaximumLoginSeconds)
        {
            options = options with { ConnectTimeoutSeconds = MaximumLoginSeconds };
        }
        return options.JumpHost == null
            ? options
            : options with { JumpHost = WithLoginCeiling(options.JumpHost) };
    }

    /// <summary>
    /// Reads a MAC address from the command's standard output until end of stream
    /// or <see cref="MaximumAnswerBytes"/>. The error stream is drained on its own
    /// thread and dropped; once more than <see cref="MaximumNoiseBytes"/> of it has
    /// come, <paramref name="closeChannel"/> ends the command. A read that fails
    /// because the deadline or that flood closed the command keeps what arrived
    /// before; a stop from the caller's token is thrown.
    /// </summary>
    internal static string? ReadMac(Stream stdout, Stream stderr,
        Action closeChannel, Func<bool> answerTimedOut, CancellationToken ct)
    {
        var flooded = 0;
        // The error stream must be drained, or a remote writing a lot to it could block before its
        // output is finished. If the flood closes the channel, stdout gets EOF or an error.
        _ = Task.Factory.StartNew(() =>
        {
            try
            {
                var discard = new byte[4096];
                long dropped = 0;
                int n;
                while ((n = stderr.Read(discard, 0, discard.Length)) > 0)
                {
                    dropped += n;
                    if (dropped > MaximumNoiseBytes)
                    {
                        Volatile.Write(ref flooded, 1);
                        closeChannel();
                        return;
                    }
                }
            }
            catch
            {
                // A dying channel is what stops the reads
            }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

        var buffer = new byte[MaximumAnswerBytes];
        var received = 0;
        try
        {
            // Output that goes past 8 KiB is not read. The address is parsed from the first 8 KiB
            // only.
            while (received < buffer.Length)
            {
                var n = stdout.Read(buffer, received, buffer.Length - received);
                if (n <= 0)
                {
                    break; // graceful EOF, or the deadline/flood closed it
                }
                received += n;
            }
        }
        catch (Exception) when (answerTimedOut() || ct.IsCancellationRequested
            || Volatile.Read(ref flooded) == 1)
        {
            // The deadline/flood closed the command mid-read: the result is
            // whatever arrived before that, exactly as on a graceful EOF. A
            // caller's own stop still propagates below.
        }
        // A stop from the caller wins over a partial answer, even one that holds an address.
        ct.ThrowIfCancellationRequested();

        var mac = WakeBeforeConnect.MacFromShellOutput(Encoding.UTF8.GetString(buffer, 0, received));
        // A remote that flooded the error stream and gave no address is reported
        // as such.
        if (mac == null && Volatile.Read(ref flooded) == 1)
        {
            throw new InvalidDataException(Localization.LocalizationService.T(
                "The machine answered with a stream of data instead of an address, so the read was stopped."));
        }
        if (mac == null && answerTimedOut())
        {
            throw new TimeoutException(Localization.LocalizationService.N(
                "The login succeeded, but the machine did not answer within {0} second.|The login succeeded, but the machine did not answer within {0} seconds.",
                (int)AnswerTimeout.TotalSeconds));
        }
        return mac;
    }
}
