using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace TerminalManager.Services;

/// <summary>
/// Proves, once a session, that the SSH connection under a shell still answers.
/// Every interval this sends the server a keepalive@openssh.com request with a
/// reply wanted, and waits for that reply: a running server always answers, so
/// silence means the connection is gone.
/// One unanswered question is not always a verdict: a loss is only reported once
/// the server has answered at least once, and a silence during which the server
/// still sent packets, or bytes were waiting on the socket, is taken as a slow
/// link; the next question waits an interval and asks again.
///
/// Everything read out of SshNet here is private, so each member is looked up once,
/// and <see cref="InternalsPresent"/> reports whether it is all still there: when a
/// library update moves any of them, no probe is started rather than throwing.
/// </summary>
internal sealed class SshLivenessProbe : IDisposable
{
    /// <summary>How long a reply is allowed to take.</summary>
    public static readonly TimeSpan ReplyDeadline = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Public is included so that a member the library makes public later is still found by the
    /// same lookups.
    /// </summary>
    private const BindingFlags Instance = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
    private static readonly FieldInfo? ChannelField = typeof(Renci.SshNet.ShellStream).GetField("_channel", Instance);
    private static readonly FieldInfo? SessionField = typeof(Renci.SshNet.ShellStream).GetField("_session", Instance);
    private static readonly PropertyInfo? WantReply =
        typeof(Renci.SshNet.Messages.Connection.RequestInfo).GetProperty("WantReply", Instance);
    private static readonly FieldInfo? SftpSessionField = typeof(Renci.SshNet.SftpClient).GetField("_sftpSession", Instance);
    /// <summary>
    /// ISession is internal to the library, so it is looked up by name instead of with typeof.
    /// </summary>
    private static readonly Type? SessionInterface = typeof(Renci.SshNet.ShellStream).Assembly.GetType("Renci.SshNet.ISession");
    private static readonly FieldInfo? CommandChannelField = typeof(Renci.SshNet.SshCommand).GetField("_channel", Instance);
    private static readonly FieldInfo? CommandSessionField = typeof(Renci.SshNet.SshCommand).GetField("_session", Instance);

    /// <summary>
    /// One keepalive question at a time. The send runs on its own task, because
    /// writing the packet can block on a link that has died; while a send is still
    /// under way no second one is started. The deadline belongs to the question,
    /// not to each wait, so a send that uses up the whole window is treated like
    /// an answer that never comes.
    /// </summary>
    internal sealed class Question
    {
        private readonly Action send;
        private readonly EventWaitHandle answered;
        private Task? sending;

        public Question(Action send, EventWaitHandle answered)
        {
            this.send = send;
            this.answered = answered;
        }

        /// <summary>
        /// Returns true only when the send finished and the channel's reply handle was set, both
        /// within the deadline. A send that is still running from an earlier question is waited on
        /// again rather than started twice, and its handle is not reset.
        /// </summary>
        public bool Ask(TimeSpan deadline)
        {
            var clock = Stopwatch.StartNew();
            if (sending == null || sending.IsCompleted)
            {
                // Reset before sending, so a reply left over from an earlier question is not taken
                // as the answer to this one.
                answered.Reset();
                sending = Task.Factory.StartNew(send,
                    CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                // Consumed if the task finishes after the deadline has been given
                // up on, so a fault there is not reported as unobserved.
                _ = sending.ContinueWith(t => t.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            try
            {
                // A send that is still blocked when the deadline ends counts as no answer. The
                // task keeps running, and the next Ask waits on that same task.
                if (!sending.Wait(deadline))
                {
                    return false;
                }
            }
            catch (AggregateException ex) when (ex.InnerException is Renci.SshNet.Common.SshOperationTimeoutException)
            {
                // A send that the session itself gave up on with a timeout means the same as
                // silence, not a failure of the probe.
                return false;
            }
            catch (AggregateException ex) when (ex.InnerException is { } inner)
            {
                // Any other failure of the send is rethrown as it is.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(inner).Throw();
                // This is never reached, because Throw does not return. It is there only because
                // the compiler needs the catch to end.
                throw;
            }
            // Only what is left of the deadline is waited for the answer.
            var left = deadline - clock.Elapsed;
            return answered.WaitOne(left > TimeSpan.Zero ? left : TimeSpan.Zero);
        }
    }

    private readonly CancellationTokenSource stop = new();
    private readonly Func<TimeSpan, bool> ask;
    private readonly TimeSpan interval;
    private readonly TimeSpan deadline;
    private readonly Action onLost;
    // Judges that are allowed to overrule a silence, below. One is how many SSH
    // packets the server has sent so far, the other whether unread bytes are
    // waiting on the session's socket. Leaving either out leaves the plain rule:
    // silence always counts.
    private readonly Func<long>? received;
    private readonly Func<bool>? waiting;

    internal SshLivenessProbe(Func<TimeSpan, bool> ask, TimeSpan interval,
        TimeSpan deadline, Action onLost,
        Func<long>? received = null, Func<bool>? waiting = null)
    {
        this.ask = ask;
        this.interval = interval;
        this.deadline = deadline;
        this.onLost = onLost;
        this.received = received;
        this.waiting = waiting;
        // The thread is started from the constructor, so the probe runs from the moment it exists.
        // It is a background thread, so it never keeps the process alive, and only Dispose stops
        // it.
        new Thread(Run) { IsBackground = true, Name = "ssh-liveness" }.Start();
    }

    public static SshLivenessProbe? Start(Renci.SshNet.ShellStream shell, TimeSpan interval, Action onLost)
    {
        // A zero or negative interval means no probing is wanted. Null is returned, as it is
        // whenever the needed members cannot be read.
        if (interval <= TimeSpan.Zero || shell == null)
        {
            return null;
        }
        object? channel;
        object? session;
        try
        {
            channel = ChannelField?.GetValue(shell);
            session = SessionField?.GetValue(shell);
        }
        catch
        {
            return null;
        }
        var ask = TryBuildQuestion(channel, session);
        return ask == null ? null : new SshLivenessProbe(ask, interval, ReplyDeadline, onLost,
            received: InboundPackets(session), waiting: UnreadBytes(session));
    }

    /// <summary>
    /// The same question, put to the subsystem channel under an SFTP client.
    /// Its channel is the same type as the shell's, so the question and the
    /// packets that show the peer is alive are the same ones.
    /// </summary>
    public static SshLivenessProbe? StartOnSftp(Renci.SshNet.SftpClient sftp, TimeSpan interval, Action onLost)
    {
        if (interval <= TimeSpan.Zero || sftp == null)
        {
            return null;
        }
        object? channel;
        object? session;
        try
        {
            var inner = SftpSessionField?.GetValue(sftp);
            if (inner == null)
            {
                return null;
            }
            // The fields are searched up the type chain, because they are declared on the
            // SubsystemSession base and not on the concrete SFTP session.
            channel = FindField(inner.GetType(), "_channel")?.GetValue(inner);
            session = FindField(inner.GetType(), "_session")?.GetValue(inner);
        }
        catch
        {
            return null;
        }
        var ask = TryBuildQuestion(channel, session);
        return ask == null ? null : new SshLivenessProbe(ask, interval, ReplyDeadline, onLost,
            received: InboundPackets(session), waiting: UnreadBytes(session));
    }

    /// <summary>
    /// Puts the same question once, on the channel of a command that is already
    /// running and still open, and reports whether it was answered before the
    /// deadline. Any failure counts as no answer.
    /// </summary>
    internal static bool AnswersOnce(Renci.SshNet.SshCommand command, TimeSpan deadline)
    {
        try
        {
            if (command == null || deadline <= TimeSpan.Zero)
            {
                return false;
            }
            var channel = CommandChannelField?.GetValue(command);
            var session = CommandSessionField?.GetValue(command);
            if (channel == null || session == null)
            {
                return false;
            }
            // IsOpen is read first, because putting a question to a closed channel could never be
            // answered and would only use up the deadline.
            var open = FindProperty(channel.GetType(), "IsOpen")?.GetValue(channel);
            if (open is not bool isOpen || !isOpen)
            {
                return false;
            }
            var ask = TryBuildQuestion(channel, session);
            return ask != null && ask(deadline);
        }
        catch
        {
            return false;
        }
    }

    private void Run()
    {
        var warned = false;
        var answered = false;
        while (!stop.IsCancellationRequested)
        {
            // The packet count is taken before the question, so that any packet the server sends
            // while the question waits shows up as a change.
            var activity = received?.Invoke() ?? 0L;
            bool alive;
            try
            {
                alive = ask(deadline);
                // A silence is overruled only after the server has answered once. Before that,
                // traffic alone proves nothing about the keepalive being understood.
                if (!alive && answered &&
                    ((received != null && received() != activity) || (waiting?.Invoke() ?? false)))
                {
                    // The peer sent packets, or bytes were waiting on the socket,
                    // while the question was given up on: the link is slow, not
                    // gone, so the next question asks again.
                    alive = true;
                }
            }
            catch
            {
                // When the send throws something other than a timeout, the probe stops without
                // reporting a loss, so onLost is only called for a real silence.
                break;
            }
            // A Dispose that arrived while the question was waiting must not be turned into a
            // reported loss.
            if (stop.IsCancellationRequested)
            {
                return;
            }
            if (alive)
            {
                answered = true;
            }
            else if (answered)
            {
                // The server has answered before, and this question went
                // unanswered with no sign of traffic: the connection is gone.
                AppLog.Write("ssh", $"no answer to keepalive@openssh.com within {deadline.TotalSeconds:0} s: connection lost");
                // onLost is called at most once, because the loop returns straight after. Its
                // exceptions are swallowed so that they cannot end the thread unobserved.
                try { onLost(); } catch { }
                return;
            }
            else if (!warned)
            {
                // Until the server has answered once, silence is only logged,
                // never taken as a loss.
                warned = true;
                AppLog.Write("ssh", "no answer yet to keepalive@openssh.com; a loss is reported only once the server has answered");
            }
            // Waiting on the cancel handle, instead of sleeping, lets Dispose end the wait between
            // questions at once.
            if (stop.Token.WaitHandle.WaitOne(interval))
            {
                return;
            }
        }
    }

    public void Dispose()
    {
        // The source is never disposed here, so this catch only covers a Cancel that races with
        // its disposal elsewhere.
        try { stop.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// A reader of the number of SSH packets the session has received, or null
    /// when the library no longer has that property. Only whether it moves while
    /// a question waits is used; a failed read yields 0.
    /// </summary>
    internal static Func<long>? InboundPackets(object? session)
    {
        try
        {
            var p = session == null
                ? null : FindProperty(session.GetType(), "InboundPacketSequence");
            if (p == null || p.PropertyType != typeof(uint) || p.GetMethod == null)
            {
                return null;
            }
            return () =>
            {
                try
                {
                    // InboundPacketSequence is a uint, and it is widened to long so that the
                    // reading fits the Func<long> signature.
                    return (uint)p.GetValue(session)!;
                }
                catch
                {
                    // Reading 0 on failure can only make two readings look equal, and equal
                    // readings mean no traffic, so a failed read never hides a loss.
                    return 0L;
                }
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A check whether bytes are waiting unread on the session's own socket,
    /// without reading any of them, or null when the session has no such socket.
    /// </summary>
    internal static Func<bool>? UnreadBytes(object? session)
    {
        try
        {
            var sock = session == null
                ? null : FindField(session.GetType(), "_socket");
            if (sock == null || !typeof(Socket).IsAssignableFrom(sock.FieldType))
            {
                return null;
            }
            return () =>
            {
                try
                {
                    // Available only counts the bytes waiting and consumes none of them, so the
                    // session's own reader still gets every byte.
                    return sock.GetValue(session) is Socket s && s.Available > 0;
                }
                catch
                {
                    return false;
                }
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Whether everything the probe needs is still there, and if not, why not.
    /// A library update that renames or moves any of these members would
    /// otherwise silently turn the probe off.
    /// </summary>
    internal static bool InternalsPresent(out string why)
    {
        if (ChannelField == null)
        {
            why = "ShellStream has no private field _channel any more";
            return false;
        }
        if (SessionField == null)
        {
            why = "ShellStream has no private field _session any more";
            return false;
        }
        // WantReply is set through reflection because its setter is not public. Without it the
        // server would never reply, and every question would look like a silence.
        if (WantReply?.SetMethod == null)
        {
            why = "RequestInfo.WantReply can no longer be set";
            return false;
        }
        var channelField = ChannelField.FieldType;
        var sessionField = SessionField.FieldType;
        var channelSession = typeof(Renci.SshNet.ShellStream).Assembly.GetType("Renci.SshNet.Channels.ChannelSession");
        if (channelSession == null)
        {
            why = "Renci.SshNet.Channels.ChannelSession is gone";
            return false;
        }
        if (!channelField.IsAssignableFrom(channelSession))
        {
            why = $"{channelSession.Name} is no longer a {channelField.Name}";
            return false;
        }
        if (FindProperty(channelSession, "RemoteChannelNumber")?.PropertyType != typeof(uint))
        {
            why = $"{channelSession.Name}.RemoteChannelNumber is gone";
            return false;
        }
        var waitType = FindField(channelSession, "_channelRequestResponse")?.FieldType;
        if (waitType == null || !typeof(EventWaitHandle).IsAssignableFrom(waitType))
        {
            why = $"{channelSession.Name}._channelRequestResponse is no longer an EventWaitHandle";
            return false;
        }
        // Checked on the declared field type, while TryBuildQuestion calls SendMessage through
        // ISession. Both must exist for a probe to work.
        if (sessionField.GetMethod("SendMessage", [typeof(Renci.SshNet.Messages.Message)]) == null)
        {
            why = $"{sessionField.Name}.SendMessage(Message) is gone";
            return false;
        }
        if (SessionInterface == null || !SessionInterface.IsAssignableFrom(sessionField))
        {
            why = "Renci.SshNet.ISession is gone";
            return false;
        }
        var connectedSession = typeof(Renci.SshNet.ShellStream).Assembly.GetType("Renci.SshNet.Session");
        if (connectedSession == null || !sessionField.IsAssignableFrom(connectedSession))
        {
            why = "Renci.SshNet.Session is gone";
            return false;
        }
        const string seq = "InboundPacketSequence";
        var p = FindProperty(connectedSession, seq);
        if (p == null || p.PropertyType != typeof(uint) || p.GetMethod == null)
        {
            why = $"Session.{seq} is gone";
            return false;
        }
        var socketField = FindField(connectedSession, "_socket")?.FieldType;
        if (socketField == null || !typeof(Socket).IsAssignableFrom(socketField))
        {
            why = "Session._socket is no longer a Socket";
            return false;
        }
        // An empty reason always goes with true.
        why = string.Empty;
        return true;
    }

    /// <summary>
    /// What an SFTP connection needs on top of what a shell needs: the client's
    /// channel is the same type, but it is reached through the client's SFTP
    /// session, a SubsystemSession that holds the channel and the session.
    /// </summary>
    internal static bool SftpInternalsPresent(out string why)
    {
        if (!InternalsPresent(out why))
        {
            return false;
        }
        var asm = typeof(Renci.SshNet.SftpClient).Assembly;
        if (SftpSessionField == null)
        {
            why = "SftpClient has no private field _sftpSession any more";
            return false;
        }
        var subsystemSession = asm.GetType("Renci.SshNet.SubsystemSession");
        var sftpSession = asm.GetType("Renci.SshNet.Sftp.SftpSession");
        if (subsystemSession == null || sftpSession == null || !subsystemSession.IsAssignableFrom(sftpSession))
        {
            why = "SftpSession is no longer a SubsystemSession";
            return false;
        }
        // The client's private field must admit the session the library puts in it
        if (!SftpSessionField.FieldType.IsAssignableFrom(sftpSession))
        {
            why = $"SftpClient._sftpSession is no longer an {sftpSession.Name}";
            return false;
        }
        var subChannel = FindField(subsystemSession, "_channel")?.FieldType;
        var chanSession = asm.GetType("Renci.SshNet.Channels.ChannelSession");
        if (subChannel == null || chanSession == null || !subChannel.IsAssignableFrom(chanSession))
        {
            why = "SubsystemSession._channel is no longer a ChannelSession";
            return false;
        }
        var subSession = FindField(subsystemSession, "_session")?.FieldType;
        if (subSession == null || SessionInterface == null || !SessionInterface.IsAssignableFrom(subSession))
        {
            why = "SubsystemSession._session is no longer an ISession";
            return false;
        }
        why = string.Empty;
        return true;
    }

    /// <summary>
    /// The same for a running command: its channel and session are on the
    /// command itself, and the channel must still tell whether it is open.
    /// </summary>
    internal static bool CommandInternalsPresent(out string why)
    {
        if (!InternalsPresent(out why))
        {
            return false;
        }
        var chanSession = typeof(Renci.SshNet.SshCommand).Assembly.GetType("Renci.SshNet.Channels.ChannelSession");
        if (CommandChannelField == null)
        {
            why = "SshCommand has no private field _channel any more";
            return false;
        }
        if (CommandSessionField == null)
        {
            why = "SshCommand has no private field _session any more";
            return false;
        }
        if (chanSession == null || !CommandChannelField.FieldType.IsAssignableFrom(chanSession))
        {
            why = "SshCommand._channel is no longer a ChannelSession";
            return false;
        }
        if (FindProperty(chanSession, "IsOpen")?.PropertyType != typeof(bool))
        {
            why = $"{chanSession.Name}.IsOpen is gone";
            return false;
        }
        if (SessionInterface == null || !SessionInterface.IsAssignableFrom(CommandSessionField.FieldType))
        {
            why = "SshCommand._session is no longer an ISession";
            return false;
        }
        why = string.Empty;
        return true;
    }

    private static Func<TimeSpan, bool>? TryBuildQuestion(object? channel, object? session)
    {
        try
        {
            if (channel == null || session == null || WantReply?.SetMethod == null)
            {
                return null;
            }
            // The request must carry the server's number for the channel, not the local one, or
            // the server cannot match it to the channel.
            var number = FindProperty(channel.GetType(), "RemoteChannelNumber")?.GetValue(channel);
            var waitHandle = FindField(channel.GetType(), "_channelRequestResponse")
                ?.GetValue(channel) as EventWaitHandle;
            var send = SessionInterface?.GetMethod("SendMessage", [typeof(Renci.SshNet.Messages.Message)]);
            // The pattern check both proves the value is a uint and unboxes it for the request
            // message.
            if (number is not uint remote || waitHandle == null || send == null)
            {
                return null;
            }
            return new Question(
                send: () =>
                {
                    var info = new Renci.SshNet.Messages.Connection.KeepAliveRequestInfo();
                    WantReply.SetValue(info, true);
                    try
                    {
                        send.Invoke(session,
                            [new Renci.SshNet.Messages.Connection.ChannelRequestMessage(remote, info)]);
                    }
                    catch (TargetInvocationException tie) when (tie.InnerException is { } inner)
                    {
                        // The session's own exception, without the reflection wrapper.
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(inner).Throw();
                    }
                },
                answered: waitHandle).Ask;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>A field declared on the type or on an ancestor of it.</summary>
    private static FieldInfo? FindField(Type type, string name)
    {
        // DeclaredOnly, walked up the chain, also finds private fields of base classes, which a
        // plain GetField on the derived type does not return.
        for (var current = type; current != null; current = current.BaseType)
        {
            var f = current.GetField(name, BindingFlags.NonPublic | BindingFlags.Public
                | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (f != null)
            {
                return f;
            }
        }
        return null;
    }

    /// <summary>
    /// A property declared on the type or on an ancestor of it, and failing that
    /// a public one of an interface it implements.
    /// </summary>
    private static PropertyInfo? FindProperty(Type type, string name)
    {
        for (var current = type; current != null; current = current.BaseType)
        {
            var p = current.GetProperty(name, BindingFlags.NonPublic | BindingFlags.Public
                | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (p != null)
            {
                return p;
            }
        }
        // Interface properties are the fallback, for members such as IsOpen or
        // InboundPacketSequence that a type only exposes through an interface.
        return type.GetInterfaces()
            .Select(i => i.GetProperty(name))
            .FirstOrDefault(p => p != null);
    }
}
