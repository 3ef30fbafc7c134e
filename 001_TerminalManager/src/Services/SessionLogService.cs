using System.IO;
using System.Linq;
using System.Text;

namespace TerminalManager.Services;

public sealed class SessionLogService : IDisposable
{
    // Rotate the live transcript once it passes this many bytes; keep up to five files.
    private const long MaxBytes = 20L * 1024 * 1024;
    private const int MaxRotations = 5;
    // Transcripts in the sessions folder older than this many days are deleted.
    private const int RetentionDays = 30;

    private readonly string _basePath;
    private readonly object _lock = new();
    private StreamWriter? _writer;
    private long _written;
    private int _rotation;

    public SessionLogService(string connectionName)
    {
        var dir = Path.Combine(AppLog.Directory, "sessions");
        Directory.CreateDirectory(dir);
        PruneOldTranscripts(dir);
        // Each invalid file-name character becomes '_', and an empty or blank name falls back to
        // "session", so the path is always valid.
        var base_ = new string((string.IsNullOrWhiteSpace(connectionName) ? "session" : connectionName)
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        var stamped = Path.Combine(dir, $"{base_}-{DateTime.Now:yyyyMMdd-HHmmss}");
        _basePath = stamped;
        for (var n = 1; File.Exists(_basePath + ".log"); n++)
        {
            _basePath = $"{stamped}-{n}";
        }
        Open();
    }

    private static void PruneOldTranscripts(string dir)
    {
        try
        {
            var cutoff = DateTime.Now.AddDays(-RetentionDays);
            foreach (var path in Directory.EnumerateFiles(dir, "*.log"))
            {
                try
                {
                    if (File.GetLastWriteTime(path) < cutoff)
                    {
                        File.Delete(path);
                    }
                }
                catch
                {
                    // A live transcript may be held open; it ages out later.
                }
            }
        }
        catch
        {
            // Logging never disturbs a session.
        }
    }

    private void Open()
    {
        // Base file keeps the plain name; rotations get a numeric suffix.
        var path = _rotation == 0 ? _basePath + ".log" : $"{_basePath}.{_rotation}.log";
        _writer = new StreamWriter(path, append: true) { AutoFlush = true };
        // Appending to a file that already exists continues its size count, so a reused name still
        // rotates at the limit.
        _written = new FileInfo(path).Exists ? new FileInfo(path).Length : 0;
    }

    private void PruneOldRotations()
    {
        try
        {
            // Once five rotations exist, the file five steps behind the live one is removed: on
            // rotation 5 the base .log goes, on rotation 6 .1.log goes.
            int oldest = _rotation - MaxRotations;
            if (oldest < 0)
            {
                return;
            }

            var path = oldest == 0 ? _basePath + ".log" : $"{_basePath}.{oldest}.log";
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Pruning failure must never disturb the session.
        }
    }

    public void Write(string data)
    {
        if (string.IsNullOrEmpty(data))
        {
            return;
        }

        lock (_lock)
        {
            try
            {
                if (_writer == null)
                {
                    return;
                }

                // The size check runs before writing, so a file can pass 20 MB by at most one
                // write before rolling.
                if (_written > MaxBytes)
                {
                    // Roll so one runaway session cannot fill the disk.
                    _writer.Dispose();
                    _rotation++;
                    Open();
                    PruneOldRotations();
                }

                _writer.Write(data);
                // UTF-8 byte counts track the file size without a stat call on every write.
                _written += Encoding.UTF8.GetByteCount(data);
            }
            catch
            {
                // Logging must never disturb the terminal.
            }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            try { _writer?.Dispose(); } catch { }
            _writer = null;
        }
    }
}
