using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace TerminalManager.Services;

/// <summary>A rotated text log per category.</summary>
public static class AppLog
{
    private const long MaxBytes = 5L * 1024 * 1024;
    private const int Generations = 3;
    private static readonly object Gate = new();
    /// <summary>Each line break in a message becomes an indented continuation line, so one
    /// message stays recognizable as one entry.</summary>
    private static readonly string Continuation = Environment.NewLine + "    ";

    private static string? _directory;

    /// <summary>The default log folder under the profile, checked on every use.</summary>
    public static string DefaultDirectory => RealProfileGuard.Check(ProfilePaths.In("Logs"));

    /// <summary>Off until <see cref="Configure"/> turns it on.</summary>
    public static bool Enabled { get; private set; }

    /// <summary>Log folder: the configured one, or <see cref="DefaultDirectory"/>.</summary>
    public static string Directory => _directory ?? DefaultDirectory;

    /// <summary>
    /// A blank or whitespace-only folder means the default; otherwise surrounding spaces are
    /// trimmed.
    /// </summary>
    public static void Configure(bool enabled, string? directory) =>
        (Enabled, _directory) = (enabled, string.IsNullOrWhiteSpace(directory) ? null : directory.Trim());

    public static string PathFor(string category) =>
        Path.Combine(Directory, category + ".log");

    /// <summary>The message as one entry: line breaks become indented continuations, other control
    /// characters except tabs are dropped and format characters are replaced by a visible mark.</summary>
    internal static string OneEntry(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            // Null comes back as an empty string; an empty message is returned unchanged.
            return message ?? "";
        }
        var line = new StringBuilder(message.Length + 8);
        for (var i = 0; i < message.Length; i++)
        {
            var c = message[i];
            if (c == '\r')
            {
                // A CR LF pair counts as one break, so Windows line endings don't produce an empty
                // continuation.
                if (i + 1 < message.Length && message[i + 1] == '\n')
                {
                    i++;
                }
                line.Append(Continuation);
            }
            else if (c is '\n' or '\u0085' or '\u2028' or '\u2029')
            {
                line.Append(Continuation);
            }
            else if (c == '\t')
            {
                line.Append(c);
            }
            else if (!char.IsControl(c))
            {
                // Format characters draw no glyph, so each is replaced by one that can be seen.
                line.Append(char.GetUnicodeCategory(c) == UnicodeCategory.Format ? '\uFFFD' : c);
            }
        }
        return line.ToString();
    }

    /// <summary>One timestamped line; swallows its own failures — logging can never break
    /// the transfer it observes.</summary>
    public static void Write(string category, string message)
    {
        if (!Enabled)
        {
            return;
        }
        try
        {
            // Created on every write, so a folder deleted while running comes back.
            System.IO.Directory.CreateDirectory(Directory);
            lock (Gate)
            {
                var path = PathFor(category);
                // Rotation runs inside the lock so two writers cannot both rename the same full
                // file.
                RotateIfNeeded(path);
                // Each entry is exactly one physical line plus continuations, because OneEntry
                // turns every line break into an indented continuation.
                File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {OneEntry(message)}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Records an unexpected failure in crash.log beside the profile files (where a problem
    /// report reads it), with its full exception, even while logging is off; swallows its own
    /// failures.
    /// </summary>
    public static void CaptureCrash(string where, Exception ex)
    {
        try
        {
            var path = Path.Combine(ProfileFiles.Root, "crash.log");
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            lock (Gate)
            {
                RotateIfNeeded(path);
                File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {OneEntry(where + ": " + ex)}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }

    private static void RotateIfNeeded(string path)
    {
        try
        {
            // Rotation only starts once the file reaches 5 MiB (5 * 1024 * 1024 = 5,242,880
            // bytes); a smaller or absent file is appended to as is.
            if (!File.Exists(path) || new FileInfo(path).Length < MaxBytes)
            {
                return;
            }
            var oldest = $"{path}.{Generations}";
            if (File.Exists(oldest))
            {
                File.Delete(oldest);
            }
            // Shifts from the highest generation down, so .2 moves to .3 before .1 moves to .2 and
            // nothing is overwritten before it has moved.
            for (var h = Generations - 1; h >= 1; h--)
            {
                var from = $"{path}.{h}";
                if (File.Exists(from))
                {
                    File.Move(from, $"{path}.{h + 1}", true);
                }
            }
            // After this the live path is free and the next append starts a fresh file, keeping at
            // most the live log plus three generations.
            File.Move(path, path + ".1", true);
        }
        catch
        {
        }
    }
}
