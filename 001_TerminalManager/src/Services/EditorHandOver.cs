using System.Globalization;
using TerminalManager.Localization;
using TerminalManager.Views;

namespace TerminalManager.Services;

/// <summary>
/// Keeps each open file editor tied to the files panel it reads and writes through. When a panel
/// loses its connection its remote editors are parked (their reload and save wait), and the next
/// panel of the same session (<see cref="SessionKey"/>) takes them over, so an editor survives a
/// reconnect without losing its text.
/// </summary>
public sealed class EditorHandOver
{
    /// <summary>The one registry of the program.</summary>
    public static EditorHandOver Shared { get; } = new();

    private readonly List<Seat> _seats = new();
    private readonly object _gate = new();

    /// <summary>
    /// The key one connection's sessions share: the kind of panel, the database, the connection
    /// (its uid, or its id when it has none), the user and the address.
    /// </summary>
    public static string SessionKey(string kind, string? databasePath, int id, string? uid, string? host, int port, string? user) =>
        string.Join("|",
            kind,
            (databasePath ?? "").Trim().ToLowerInvariant(),
            string.IsNullOrWhiteSpace(uid) ? "id:" + id.ToString(CultureInfo.InvariantCulture) : uid.Trim(),
            (user ?? "").Trim(),
            (host ?? "").Trim().ToLowerInvariant() + ":" + port.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Registers an editor for <paramref name="path"/> opened from <paramref name="owner"/>;
    /// <paramref name="needsSession"/> is false for a local file, which needs no connection.
    /// </summary>
    public Seat Open(string sessionKey, string path, bool needsSession, object owner,
        Func<Task<SftpEditorFile>> reload, Func<byte[], DateTime, long, bool, Task<SftpEditorSaveResult>> save)
    {
        var seat = new Seat(sessionKey, path, needsSession) { Owner = owner };
        seat.Bind(reload, save);
        lock (_gate) _seats.Add(seat);
        return seat;
    }

    /// <summary>The editor <paramref name="owner"/> has open for <paramref name="path"/>, or null.</summary>
    public Seat? Find(object owner, string path)
    {
        lock (_gate)
            return _seats.FirstOrDefault(s => ReferenceEquals(s.Owner, owner) && string.Equals(s.Path, path, StringComparison.Ordinal));
    }

    /// <summary>The editor closed: it leaves the registry.</summary>
    public void Close(Seat seat)
    {
        lock (_gate) _seats.Remove(seat);
    }

    /// <summary>
    /// <paramref name="owner"/> lost its connection or went away. Its remote editors are parked
    /// until a panel of the same session adopts them and are returned; local editors keep
    /// working on their own.
    /// </summary>
    public IReadOnlyList<Seat> OwnerLost(object owner)
    {
        var parked = new List<Seat>();
        lock (_gate)
        {
            foreach (var seat in _seats.Where(s => ReferenceEquals(s.Owner, owner)))
            {
                seat.Owner = null;
                if (!seat.NeedsSession)
                    continue;
                seat.Park();
                parked.Add(seat);
            }
        }
        return parked;
    }

    /// <summary>
    /// <paramref name="owner"/> is connected for <paramref name="sessionKey"/>: every editor of
    /// that session without a panel is handed to it, with the reload and save
    /// <paramref name="rebind"/> gives for it. Returns the editors taken over.
    /// </summary>
    public IReadOnlyList<Seat> Adopt(string sessionKey, object owner,
        Func<Seat, (Func<Task<SftpEditorFile>> Reload, Func<byte[], DateTime, long, bool, Task<SftpEditorSaveResult>> Save)> rebind)
    {
        List<Seat> orphans;
        lock (_gate)
            orphans = _seats.Where(s => s.Owner is null && string.Equals(s.SessionKey, sessionKey, StringComparison.Ordinal)).ToList();
        foreach (var seat in orphans)
        {
            var (reload, save) = rebind(seat);
            seat.Owner = owner;
            seat.Bind(reload, save);
        }
        return orphans;
    }

    /// <summary>One open editor: what it edits, through which panel, and its window.</summary>
    public sealed class Seat
    {
        private Func<Task<SftpEditorFile>>? _reload;
        private Func<byte[], DateTime, long, bool, Task<SftpEditorSaveResult>>? _save;

        internal Seat(string sessionKey, string path, bool needsSession)
        {
            SessionKey = sessionKey;
            Path = path;
            NeedsSession = needsSession;
            Reload = () => _reload is { } reload
                ? reload()
                : throw new InvalidOperationException(LocalizationService.T("The connection is closed. The file can be reloaded once it is back."));
            Save = (bytes, modified, size, force) => _save is { } save
                ? save(bytes, modified, size, force)
                : Task.FromResult(new SftpEditorSaveResult(false, false,
                    LocalizationService.T("The connection is closed. Save again once it is back.")));
        }

        public string SessionKey { get; }

        /// <summary>The remote path, or "local:" and the local path.</summary>
        public string Path { get; }

        /// <summary>False for a local file.</summary>
        public bool NeedsSession { get; }

        /// <summary>The panel it works through; null while parked.</summary>
        public object? Owner { get; internal set; }

        /// <summary>The editor window.</summary>
        public object? Window { get; set; }

        /// <summary>Reads the file again through the current panel.</summary>
        public Func<Task<SftpEditorFile>> Reload { get; }

        /// <summary>Writes the file through the current panel (bytes, expected time and size, overwrite).</summary>
        public Func<byte[], DateTime, long, bool, Task<SftpEditorSaveResult>> Save { get; }

        internal void Bind(Func<Task<SftpEditorFile>> reload, Func<byte[], DateTime, long, bool, Task<SftpEditorSaveResult>> save)
        {
            _reload = reload;
            _save = save;
        }

        internal void Park()
        {
            _reload = null;
            _save = null;
        }
    }
}
