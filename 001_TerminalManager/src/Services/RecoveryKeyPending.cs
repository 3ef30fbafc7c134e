using System.IO;

namespace TerminalManager.Services;

/// <summary>
/// A recovery key that was shown but not declared saved: the mark is set before the key is
/// shown and cleared when the person confirms it, so a crash or a closed window leaves it
/// pending and the admin is asked again at the next start. Kept per database in the profile folder.
/// </summary>
public static class RecoveryKeyPending
{
    private const string FileName = "recovery-key-pending.txt";
    private static readonly object Gate = new();
    private static string? _last;

    /// <summary>Marks the key about to be shown for this database as not yet saved.</summary>
    public static void Mark(DatabaseService db)
    {
        var id = IdOf(db);
        lock (Gate)
        {
            var all = Read();
            if (!all.Contains(id)) all.Add(id);
            Write(all);
            _last = id;
        }
    }

    /// <summary>The person confirmed the key shown last.</summary>
    public static void ConfirmLast()
    {
        lock (Gate)
        {
            if (_last == null) return;
            var all = Read();
            all.Remove(_last);
            Write(all);
            _last = null;
        }
    }

    /// <summary>Whether a key shown for this database was never confirmed.</summary>
    public static bool Pending(DatabaseService db)
    {
        lock (Gate) return Read().Contains(IdOf(db));
    }

    private static string IdOf(DatabaseService db) => db.DatabasePath ?? "";

    private static List<string> Read()
    {
        var path = ProfilePaths.In(FileName);
        try { return File.Exists(path) ? File.ReadAllLines(path).Where(l => l.Length > 0).ToList() : new(); }
        catch (IOException ex)
        {
            AppLog.Write("vault", "the recovery key reminder could not be read: " + ex.Message);
            return new();
        }
    }

    private static void Write(List<string> ids)
    {
        try { File.WriteAllLines(ProfilePaths.In(FileName), ids); }
        catch (IOException ex) { AppLog.Write("vault", "the recovery key reminder could not be written: " + ex.Message); }
    }
}
