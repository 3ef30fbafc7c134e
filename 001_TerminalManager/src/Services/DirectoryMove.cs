using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TerminalManager.Services;

/// <summary>
/// One folder being moved between the panes: the files its walk queued, the folders it passed and
/// how each transfer ended. The source is removed only once every file arrived, nothing was
/// skipped, and (for a remote source) the connection it came from is still the one in use.
/// </summary>
public sealed class DirectoryMove
{
    private readonly Dictionary<long, string> _queued = new();
    private readonly Dictionary<string, SourceStamp?> _stamps = new(StringComparer.Ordinal);
    private readonly List<string> _completed = new();
    private readonly List<string> _directories = new();
    private int _settled;
    private int _skipped;

    public DirectoryMove(int id, MoveSide side, string path, string name, string? sessionId)
    {
        Id = id;
        Side = side;
        Path = path;
        Name = name;
        SessionId = sessionId;
    }

    public int Id { get; }
    public MoveSide Side { get; }

    /// <summary>The moved folder's own path on its side.</summary>
    public string Path { get; }

    public string Name { get; }

    /// <summary>The remote connection the folder came from; null for a local source.</summary>
    public string? SessionId { get; }

    /// <summary>The counts reported while the move runs.</summary>
    public DirectoryMoveState State => new(_queued.Count + _settled, _settled, _completed.Count, _skipped);

    /// <summary>A file of the folder was queued as job <paramref name="jobId"/>.</summary>
    public void NoteQueued(string path, SourceStamp? stamp, long jobId)
    {
        _queued[jobId] = path;
        _stamps[path] = stamp;
    }

    /// <summary>The size and time a file had when it was queued, when one was recorded.</summary>
    public SourceStamp? StampOf(string path) => _stamps.GetValueOrDefault(path);

    /// <summary>A failed job came back into the queue under a new id.</summary>
    public void NoteRequeued(long oldId, long newId)
    {
        if (_queued.Remove(oldId, out var path))
            _queued[newId] = path;
    }

    /// <summary>A queued file's transfer ended; an id not of this move changes nothing.</summary>
    public void NoteFinished(long jobId, bool succeeded)
    {
        if (!_queued.Remove(jobId, out var path)) return;
        _settled++;
        if (succeeded) _completed.Add(path);
    }

    /// <summary>Something in the folder (a link, or a folder too deep) was left out of the walk.</summary>
    public void NoteSkipped() => _skipped++;

    /// <summary>The walk passed this folder; it is removed after the files in it.</summary>
    public void NoteDirectory(string path) => _directories.Add(path);

    /// <summary>
    /// What to do now: wait for transfers still running, keep the source (with the reason), or
    /// remove what was sent, the folders deepest first. A local file whose size or time changed
    /// since it was queued is listed as changed and kept.
    /// </summary>
    public static MoveDecision Decide(DirectoryMove move, string? sessionId)
    {
        var state = move.State;
        if (state.Settled < state.Total) return new MoveDecision.Pending();
        if (move._skipped > 0) return new MoveDecision.KeepSkipped(move.Name, move._skipped);
        if (state.Completed < state.Total)
            return new MoveDecision.KeepFailed(move.Name, state.Total - state.Completed, state.Total);
        var directories = move._directories.Distinct(StringComparer.Ordinal)
            .OrderByDescending(d => d.Count(c => c is '/' or '\\')).ToList();
        if (move.Side == MoveSide.Remote)
        {
            if (move.SessionId is null || move.SessionId != sessionId)
                return new MoveDecision.KeepSessionGone(move.Name);
            return new MoveDecision.DeleteRemote(move.SessionId, move._completed.ToList(), directories);
        }
        var changed = move._completed.Where(f => LocalStamp(f) != move._stamps.GetValueOrDefault(f)).ToList();
        var files = move._completed.Except(changed, StringComparer.Ordinal).ToList();
        return new MoveDecision.DeleteLocal(files, directories, changed);
    }

    /// <summary>The distinct move ids among jobs' group ids.</summary>
    public static IEnumerable<int> GroupIdsOf(IEnumerable<int?> groupIds) =>
        groupIds.Where(g => g.HasValue).Select(g => g!.Value).Distinct();

    /// <summary>A local file's size and write time, or null when it is gone.</summary>
    public static SourceStamp? LocalStamp(string path)
    {
        var info = new FileInfo(path);
        return info.Exists ? new SourceStamp(info.Length, info.LastWriteTimeUtc) : null;
    }
}
