using System.Reflection;
using Renci.SshNet;

namespace TerminalManager.Services;

/// <summary>
/// Reports the remote shell's exit status — SSH's <c>exit-status</c> request (RFC 4254 §6.10) — where SSH.NET surfaces it nowhere: the public
/// API exposes only the end of the byte stream, which its reader also reports for a socket that simply died. This listens through the shell's
/// private channel and its <c>RequestReceived</c> event by reflection, so it depends on those internal names.
/// </summary>
internal static class SshExitStatusHook
{
    internal const string ChannelField = "_channel";
    internal const string RequestEvent = "RequestReceived";
    internal const string InfoProperty = "Info";
    internal const string RequestNameProperty = "RequestName";
    internal const string ExitStatus = "exit-status";

    /// <summary>
    /// Subscribes to the requests on the shell's channel. The returned action unhooks the listener; <c>null</c> when the internals can't be
    /// navigated, and the classifier's end-of-stream stays what it was.
    /// </summary>
    public static Action? TryAttach(ShellStream shell, Action onExitStatus)
    {
        try
        {
            // The lookup is by name; if the member has been renamed, the null path below logs it
            // and end of stream keeps its old meaning.
            var channel = typeof(ShellStream).GetField(ChannelField, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(shell);
            if (channel is null) return Unavailable($"no {ChannelField}");
            var ev = channel.GetType().GetEvent(RequestEvent, BindingFlags.Instance | BindingFlags.Public);
            var handlerType = ev?.EventHandlerType;
            if (handlerType is null || !handlerType.IsGenericType) return Unavailable($"no {RequestEvent}");
            // The event handler type is expected to be EventHandler<T>, and T is taken so that a
            // handler of exactly that type can be built.
            var args = handlerType.GetGenericArguments()[0];
            var info = args.GetProperty(InfoProperty);
            var requestName = info?.PropertyType.GetProperty(RequestNameProperty);
            if (info is null || requestName is null) return Unavailable("no Info.RequestName");
            // MakeHandler is closed over T at runtime because AddEventHandler needs a delegate of
            // the event's exact type; the request arguments then reach the callback untyped.
            var handler = (Delegate)typeof(SshExitStatusHook)
                .GetMethod(nameof(MakeHandler), BindingFlags.Static | BindingFlags.NonPublic)!
                .MakeGenericMethod(args)
                .Invoke(null, [new Action<object?>(
                    o => { try { var value = o is null ? null : info.GetValue(o); if (string.Equals(value?.GetType().GetProperty(RequestNameProperty)?.GetValue(value) as string, ExitStatus, StringComparison.Ordinal)) onExitStatus(); } catch { } })])!;
            ev!.AddEventHandler(channel, handler);
            // The unhook removes the same delegate instance that was added, and ignores errors so
            // Dispose can always call it.
            return () => { try { ev.RemoveEventHandler(channel, handler); } catch { } };
        }
        catch (Exception e) { return Unavailable(e.Message); }
    }

    private static EventHandler<T> MakeHandler<T>(Action<object?> onArgs) => (_, e) => onArgs(e);

    internal static Action? Unavailable(string why)
    {
        // This is logged once per attach that fails, and the caller treats null as meaning
        // ExitStatusReceived will never fire.
        AppLog.Write("ssh", $"exit-status hook unavailable ({why}) — end of stream counts as the user's exit");
        return null;
    }
}
