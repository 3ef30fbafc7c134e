// Stands in for the FFmpeg wrapper's log bridge: forwards libav* log lines to managed handlers.
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace FFmpeg.Logging;

/// <summary>Receives one formatted FFmpeg log line.</summary>
public delegate void LogMessageHandler(string? message, int level, string? component, nint context);

/// <summary>Bridges libavutil's log callback to a managed event.</summary>
public static unsafe class Logger
{
    private static readonly object Gate = new();
    // Kept in a field so the collector never frees the delegate native code still calls.
    private static av_log_set_callback_callback? _callback;
    private static LogMessageHandler? _handlers;

    /// <summary>Raised for every message at or above libavutil's current log level.</summary>
    public static event LogMessageHandler? LogMessageReceived
    {
        add
        {
            lock (Gate)
            {
                _handlers += value;
                if (_callback is not null) return;
                _callback = OnLog;
                ffmpeg.av_log_set_callback(_callback);
            }
        }
        remove
        {
            lock (Gate) _handlers -= value;
        }
    }

    private static void OnLog(void* context, int level, string format, byte* arguments)
    {
        if (level > ffmpeg.av_log_get_level()) return;
        var handlers = _handlers;
        if (handlers is null) return;
        const int size = 1024;
        var line = stackalloc byte[size];
        var printPrefix = 1;
        ffmpeg.av_log_format_line(context, level, format, arguments, line, size, &printPrefix);
        var message = Marshal.PtrToStringUTF8((nint)line)?.TrimEnd('\n');
        string? component = null;
        if (context != null)
        {
            // Every logging context begins with a pointer to its AVClass, whose first field is the name.
            var avClass = *(AVClass**)context;
            if (avClass != null) component = Marshal.PtrToStringUTF8((nint)avClass->class_name);
        }
        try { handlers(message, level, component, (nint)context); }
        catch { }
    }
}
