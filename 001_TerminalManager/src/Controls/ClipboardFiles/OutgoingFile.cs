using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using ZaltaRix.Rdp;
using TerminalManager.Services;

namespace TerminalManager.Controls.ClipboardFiles;

// -- How Windows clipboard data is handed over -------------------------------
// Content never rides ahead of the ask; a local path never rides at all (the member only ever carries
// a number and a length). The FILEDESCRIPTORW block for remote files is built by RdpFileDataObject at
// the bottom of this file.

internal sealed class OutgoingFileWorker
{
    // A single synchronous read never gets bigger than this, so nothing here holds anything like a
    // whole file.
    private const int ChunkSize = 262144;
    private const int IdleSleepMs = 15; // how often a waiting worker re-checks the user's "stop"
    private const int SizeReplyBytes = 8; // a |Size| request carries an 8-byte reply, not `length` of data

    private readonly RenlaNiaSession _session;
    private readonly Thread _thread;
    private volatile bool _stop;

    // One worker follows one selection, which can be rebound without stopping the thread. These fields
    // are read on the worker thread and written by Rebind; the lock keeps the entries, targets and
    // selection key paired to one selection. Grants are exact selections, never a tab-wide setting.
    private readonly OutgoingFileConsent _consent;
    private readonly object _lock = new();
    private RenlaNiaFileEntry[] _entries = Array.Empty<RenlaNiaFileEntry>();
    private string[] _localPaths = Array.Empty<string>();
    private LocalTarget[] _targets = Array.Empty<LocalTarget>();
    private string _selectionKey;
    private int _itemCount;
    private string _granted;
    private string _refused;
    private readonly CancellationTokenSource _stopping = new();
    private bool _serving;
    private long _servedAt;
    private long _servedBytes;
    private long _serveBudget;
    private long _deferredAt = -1;
    internal const int ServeSettleMs = 10000;

    public OutgoingFileWorker(RenlaNiaSession session, RenlaNiaFileEntry[] entries,
                              IEnumerable<string> roots, uint clipboardGeneration,
                              OutgoingFileConsent consent)
    {
        // Consent may be null; ReadAllowed then refuses every read.
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _consent = consent;
        // The selection is bound before the thread starts, so the first request never sees the
        // empty initial arrays.
        Rebind(entries, roots, clipboardGeneration);
        _thread = new Thread(Run) { IsBackground = true, Name = "RDP outgoing file worker" };
        _thread.Start();
    }

    // Rebind swaps the served set WITHOUT touching the running thread: the worker looks the CURRENT
    // copy up for each request it takes.

    public void Rebind(RenlaNiaFileEntry[] entries, IEnumerable<string> roots, uint clipboardGeneration = 0)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(roots);
        var resolved = new List<(string leaf, string parent)>();
        var fullRoots = new List<string>();
        foreach (var root in roots)
        {
            try
            {
                var full = Path.GetFullPath(root);
                var leaf = LocalFileOpen.ResolveRoot(full);
                // A root that no longer resolves is dropped from both lists; its entries then get
                // no local path.
                if (leaf == null) continue; // vanished between the copy and this round-trip: not an error
                var name = Path.GetFileName(leaf);
                var parentPath = Path.GetDirectoryName(leaf);
                // A drive root or any path without both a file name and a parent cannot be matched
                // against announced names.
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(parentPath)) continue;
                resolved.Add((name, parentPath)); // kept parallel to fullRoots
                fullRoots.Add(full);
            }
            catch (Exception ex) when (ex is ArgumentException or PathTooLongException or NotSupportedException
                                         or IOException or UnauthorizedAccessException)
            {
                // One unusable root must not sink the rest, but the omission has to be visible: the
                // member enumerated this root, so it believes the file lands on the remote clipboard.
                AppLog.Write("rdp", $"clipboard: could not resolve outgoing root '{root}' — {ex.Message}");
            }
        }

        var paths = new string[entries.Length];
        var targets = new LocalTarget[entries.Length];
        // May be null, in which case every component identity is null.
        var walkIds = LocalFileEnumerator.IdentitiesOf(entries);
        var walked = new Dictionary<string, int>(StringComparer.Ordinal); // directory entry -> index
        var at = -1; // resolved root now being walked; the announce ordering puts its entries together
        for (var i = 0; i < entries.Length; i++)
        {
            var toParent = entries[i].Name ?? ""; // the same '/'-joined path announced to the member
            var sep = toParent.IndexOfAny(PathSeparators);
            var leafName = sep < 0 ? toParent : toParent[..sep];
            // A name with no separator starts a new root. The cursor only moves forward, so roots
            // that failed to resolve are skipped, and the entries beneath a root that has no match
            // get a null path.
            if (sep < 0)
            {
                at++;
                // Directory indexes from the previous root must not give identities to a root with
                // the same inner names.
                walked.Clear();
                while (at < resolved.Count && !string.Equals(resolved[at].leaf, leafName, StringComparison.OrdinalIgnoreCase)) at++;
            }
            // The path is only taken when the cursor really sits on a root with this leaf name
            // (case-insensitive). Otherwise the entry stays null and a content request for it is
            // refused later.
            paths[i] = at >= 0 && at < resolved.Count
                       && string.Equals(resolved[at].leaf, leafName, StringComparison.OrdinalIgnoreCase)
                ? Path.GetFullPath(Path.Combine(resolved[at].parent, toParent))
                : null;
            if (paths[i] != null)
            {
                // Each path component gets the identity recorded when it was listed, where there is one.
                var comps = toParent.Split(PathSeparators);
                var ids = new LocalEntryId?[comps.Length];
                // at0 tracks the end of component c inside toParent, so toParent[..at0] is that
                // component's own prefix. Example: for "a/b/c" it takes the values 1, 3 and 5.
                for (int c = 0, at0 = -1; c < comps.Length; c++)
                {
                    at0 += comps[c].Length + 1;
                    ids[c] = walkIds == null
                        ? null
                        : c < comps.Length - 1
                            ? (walked.TryGetValue(toParent[..at0], out var d) && d < walkIds.Length ? walkIds[d] : null)
                            : (i < walkIds.Length ? walkIds[i] : null);
                }
                targets[i] = new LocalTarget(Path.Join(resolved[at].parent, resolved[at].leaf),
                                             comps[1..], ids);
                // This entry is recorded as a possible parent, so the entries that follow it
                // beneath the same root can find its index.
                walked[toParent] = i;
            }
        }

        var selectionKey = SelectionKey(clipboardGeneration, fullRoots);
        lock (_lock)
        {
            _entries = entries;
            _localPaths = paths;
            _targets = targets;
            _itemCount = fullRoots.Count;
            // A refusal or grant survives only a rebind to the identical key. An empty key
            // (generation 0 or no roots) leaves both unchanged, but ReadAllowed refuses every read
            // under an empty key anyway.
            if (selectionKey.Length > 0 && _refused != null && !string.Equals(_refused, selectionKey, StringComparison.Ordinal))
                _refused = null; // a copy is a copy: it is asked about fresh
            if (selectionKey.Length > 0 && _granted != null && !string.Equals(_granted, selectionKey, StringComparison.Ordinal))
                _granted = null; // every copy is asked about fresh, not covered by an earlier grant
            // A different selection begins without a withdrawal baseline.
            if (!string.Equals(_selectionKey, selectionKey, StringComparison.Ordinal)) _deferredAt = -1;
            _selectionKey = selectionKey;
            _serveBudget = ServeBudget(entries); // each copy is measured on its own
        }
    }

    // One copy's worth of replies: every listed byte, a FileContentsSize per entry, and one transfer's
    // chunk of ramp. Saturates at the top rather than wrapping, so a maximal copy stays a single copy.
    private static long ServeBudget(RenlaNiaFileEntry[] entries)
    {
        long budget = ChunkSize;
        foreach (var entry in entries)
        {
            // Each size is capped at half of long.MaxValue so one addition cannot wrap past the
            // check below; a wrapped sum turns negative and is reported as long.MaxValue.
            budget += (long)Math.Min(entry.Size, long.MaxValue / 2) + SizeReplyBytes;
            if (budget < 0) return long.MaxValue;
        }
        return budget;
    }

    // Whether bytes of the CURRENT selection might still need serving into a member-issued transfer.
    // `_serving` is set for exactly the calls that carry a payload. One deliberate exception in the
    // OTHER direction: an idle worker still counts as serving for the settle window after its last
    // reply. That covers the member asking again just after a cutoff, without letting a stale remote
    // clipboard keep a later file transfer blocked indefinitely.
    public bool GrantedReadInFlight()
    {
        lock (_lock)
        {
            if (string.IsNullOrEmpty(_selectionKey) || !string.Equals(_granted, _selectionKey, StringComparison.Ordinal))
            {
                _deferredAt = -1;
                return false;
            }
            // Not serving and either never served or quiet for the full settle window: the
            // withdrawal need not wait. A reply finished 9,999 ms ago still holds it; one finished
            // 10,000 ms ago does not.
            if (!_serving && (_servedAt == 0 || Environment.TickCount64 - _servedAt >= ServeSettleMs)) return false;
            // The byte count at the first deferral is the baseline that every later call measures
            // against; it resets to -1 only when the selection changes or stops being granted.
            if (_deferredAt < 0)
            {
                _deferredAt = _servedBytes;
                AppLog.Write("rdp", "clipboard: the copy left the clipboard while an allowed transfer was running — holding the withdrawal until it finishes");
            }
            // The bound is bytes: one whole counted selection beyond the withdrawal (every header,
            // one transfer's ramp).
            if (_servedBytes - _deferredAt > _serveBudget)
            {
                AppLog.Write("rdp", "clipboard: the allowed transfer has been served a further full copy of the selection since the copy left the clipboard — withdrawing it anyway");
                return false;
            }
            return true;
        }
    }

    // The reply for a request marks SERVING around its FileContentsResponse.
    private void BeginServing()
    {
        // Reads on the worker thread and GrantedReadInFlight on other threads see the flag under
        // the same lock.
        lock (_lock) _serving = true;
    }

    private void EndServing(long replyBytes)
    {
        lock (_lock)
        {
            _serving = false;
            // A failed or empty reply leaves the byte count and the settle clock unchanged.
            if (replyBytes <= 0) return;
            _servedBytes += replyBytes;
            _servedAt = Environment.TickCount64;
        }
    }

    private static string SelectionKey(uint clipboardGeneration, List<string> fullRoots)
    {
        // An empty key marks the selection as unservable. ReadAllowed refuses it without asking,
        // and GrantedReadInFlight never holds a withdrawal for it.
        if (clipboardGeneration == 0 || fullRoots.Count == 0) return "";
        var key = new System.Text.StringBuilder(clipboardGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Roots are joined with '\n' in their resolved order, so the same files copied under a new
        // clipboard generation still produce a new key.
        foreach (var root in fullRoots) key.Append('\n').Append(root);
        return key.ToString();
    }

    // True when the user was asked about the copy the worker currently holds and refused it: this tab
    // has nothing to give.
    public bool SelectionRefused { get { lock (_lock) return !string.IsNullOrEmpty(_selectionKey) && string.Equals(_refused, _selectionKey, StringComparison.Ordinal); } }

    private bool ReadAllowed(string selectionKey, int itemCount)
    {
        if (string.IsNullOrEmpty(selectionKey)) return false; // entries without a held clipboard generation or current root are stale
        lock (_lock)
        {
            if (string.Equals(_granted, selectionKey, StringComparison.Ordinal)) return true;
            if (string.Equals(_refused, selectionKey, StringComparison.Ordinal)) return false;
        }
        // The user is asked once per selection; the answer is remembered for that selection only.
        var consent = _consent;
        if (consent == null)
        {
            AppLog.Write("rdp", "clipboard: refusing an outgoing file read — there is nobody to ask");
            return false;
        }
        bool allow;
        // A throwing or cancelled question counts as a refusal, and that refusal is remembered for
        // this selection key.
        try { allow = consent(itemCount, _stopping.Token); }
        catch (Exception ex) { AppLog.Write("rdp", $"clipboard: the local file consent question failed — {ex.Message}"); allow = false; }
        lock (_lock)
        {
            // The answer is stored under the key captured when the request was taken, so a rebind
            // during the question cannot move the answer to a newer selection.
            if (allow) _granted = selectionKey; else _refused = selectionKey;
        }
        AppLog.Write("rdp", $"clipboard: the local file selection was {(allow ? "allowed" : "refused")} to this session");
        return allow;
    }

    // Join before the session closes. Stop also cancels a pending consent question.
    public bool Stop()
    {
        // Set before the cancel, so the loop exits on its next check even when no consent question
        // is pending.
        _stop = true; // covers the thread that is not inside a read when Stop() runs
        try { _stopping.Cancel(); } catch (Exception ex) { AppLog.Write("rdp", $"clipboard: cancelling the outgoing worker's consent question failed — {ex.Message}"); }
        // Returns false after five seconds, leaving the background thread running; callers can see
        // this from the result.
        if (_thread.Join(TimeSpan.FromSeconds(5))) return true;
        AppLog.Write("rdp", "clipboard: outgoing file worker did not stop in time");
        return false;
    }

    private void Run()
    {
        while (!_stop)
        {
            // With no request queued the thread polls, so Stop takes effect within about
            // IdleSleepMs.
            if (!_session.NextFileRequest(out var request))
            {
                Thread.Sleep(IdleSleepMs);
                continue;
            }
            // Read the set ONCE, paired under the same lock Rebind writes it: a copy landing between the
            // reads would serve one selection's entries with another one's paths.
            RenlaNiaFileEntry[] entries;
            LocalTarget[] targets;
            string selectionKey;
            int itemCount;
            // All four values are snapshotted together; the rest of this request uses only these
            // locals.
            lock (_lock) { entries = _entries; targets = _targets; selectionKey = _selectionKey; itemCount = _itemCount; }
            try
            {
                if (request.Index < 0 || request.Index >= entries.Length)
                    throw new InvalidOperationException(
                        $"index {request.Index} is outside the {entries.Length}-entry announced selection");
                // The index is checked before consent, so the user is never asked about a request
                // that could not be served anyway.
                if (!ReadAllowed(selectionKey, itemCount))
                    throw new UnauthorizedAccessException(
                        "the user has not allowed this session to read the local file selection");

                // Serving begins only after consent, so a refused or malformed request never
                // extends a withdrawal.
                BeginServing();
                long servedBytes;
                if (request.WantSize != 0)
                {
                    // The size reply is the 8-byte encoding of the announced size, not a fresh
                    // stat of the local file.
                    var size = BitConverter.GetBytes(entries[request.Index].Size);
                    _session.ReplyFileRequest(request.StreamId, size, size.Length, true);
                    servedBytes = size.Length;
                }
                else
                {
                    var target = targets[request.Index];
                    if (target == null)
                        throw new InvalidOperationException(
                            $"no local path resolved for entry {request.Index}");
                    // The reply is at most ChunkSize bytes whatever length was requested; the
                    // caller has to ask again for the rest.
                    var buffer = new byte[(int)Math.Min(request.Length, ChunkSize)];
                    using var stream = new FileStream(LocalFileOpen.OpenListed(target), FileAccess.Read);
                    // The offset comes from the request. Past the end of the file the read returns
                    // zero bytes rather than failing.
                    stream.Seek((long)request.Offset, SeekOrigin.Begin);
                    // ReadAtLeast, not Read: a stream's Read may legally return fewer bytes than were
                    // asked, and a short-but-final reply reaches the member as a truncated clipboard
                    // file rather than an error. Looping is allowed to stop at the file's true end.
                    var got = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
                    _session.ReplyFileRequest(request.StreamId, buffer, got, true);
                    // A content reply is counted as eight bytes plus the data actually read, the
                    // unit that ServeBudget measures.
                    servedBytes = 8 + got;
                }
                EndServing(servedBytes);
            }
            catch (Exception ex)
            {
                // Zero clears the serving flag without counting bytes or moving the settle clock.
                EndServing(0);
                AppLog.Write("rdp", $"clipboard: cannot serve outgoing entry {request.Index} — {ex.Message}");
                // Best effort only: if this reply cannot be queued either, there is nothing more to do.
                try { _session.ReplyFileRequest(request.StreamId, null, 0, false); }
                catch { /* best effort */ }
            }
        }
    }

    private static readonly char[] PathSeparators = ['\\', '/'];
}

// Lets a clipboard offer refuse to keep answering once its session is gone. `Kill` is sticky.
internal sealed class ClipboardKillSwitch
{
    private volatile bool _dead;
    public bool IsDead => _dead;
    /// <summary>
    /// Nothing ever clears the flag; once killed, the object refuses for the rest of its lifetime.
    /// </summary>
    public void Kill() => _dead = true;
}

// A small IDataObject that answers the member's two formats. Kill switch, unsupported method and
// unknown format all have a defined answer.
/// <summary>
/// The shell-clipboard object for member-advertised remote files. It exposes only the descriptor and
/// contents formats, each contents stream bound to one entry of the member's file list.
/// </summary>
public sealed class RdpFileDataObject : IDataObject
{
    // -- FILEDESCRIPTORW: the fixed 592-byte shape ----------------------------
    //
    // struct FILEDESCRIPTORW {
    //     DWORD      dwFlags;            //   0   which optional fields follow
    //     CLSID      clsid;              //   4   unused (zeros)
    //     SIZEL      sizel;              //  20   unused
    //     POINTL     pointl;             //  28   unused
    //     DWORD      dwFileAttributes;   //  36
    //     FILETIME   ftCreationTime;     //  40   zeros
    //     FILETIME   ftLastAccessTime;   //  48   zeros
    //     FILETIME   ftLastWriteTime;    //  56
    //     DWORD      nFileSizeHigh;      //  64
    //     DWORD      nFileSizeLow;       //  68   0 for a directory
    //     WCHAR      cFileName[260];     //  72   relative path
    // };                                 // 72 + 520 = 592

    private const string CFSTR_FILEDESCRIPTORW = "FileGroupDescriptorW";
    private const string CFSTR_FILECONTENTS = "FileContents";

    // FORMATETC::cfFormat is a 16-bit field, so the registered ids are narrowed once here.
    private static readonly short FileDescriptorFormat = (short)(ushort)RegisterClipboardFormatW(CFSTR_FILEDESCRIPTORW);
    private static readonly short FileContentsFormat = (short)(ushort)RegisterClipboardFormatW(CFSTR_FILECONTENTS);
    private const short CF_HDROP = 15; // HDROP format (not advertised)

    // COM HRESULT codes.
    private const int S_OK = unchecked((int)0x00000000);
    private const int DATA_S_SAMEFORMATETC = unchecked((int)0x00040130);
    private const int DV_E_FORMATETC = unchecked((int)0x80040064);
    private const int DV_E_LINDEX = unchecked((int)0x80040068);
    private const int DV_E_TYMED = unchecked((int)0x80040069);
    private const int E_NOTIMPL = unchecked((int)0x80004001);
    internal const int STG_E_ACCESSDENIED = unchecked((int)0x80030005);
    internal const int STG_E_MEDIUMFULL = unchecked((int)0x80030070);
    internal const int STG_E_READFAULT = unchecked((int)0x8003001E);

    // FileDescriptor attribute flags (sdk/include/shlobj.h: FD_ATTRIBUTES, FD_WRITESTIME, FD_FILESIZE,
    // FD_PROGRESSUI; and Windows File Attribute constants from winnt.h).
    private const uint FD_ATTRIBUTES = 0x00000004;    // dwFileAttributes field must be honored by consumers
    private const uint FD_WRITESTIME = 0x00000020;    // ftLastWriteTime field must be honored by consumers
    private const uint FD_FILESIZE = 0x00000040;      // nFileSizeHigh/Low fields must be honored by consumers
    private const uint FD_PROGRESSUI = 0x00004000;    // Explorer shows its file-copy progress UI while receiving
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;

    private const uint GMEM_MOVEABLE = 0x0002;        // HGLOBAL allocation flag for a descriptor-block copy

    private readonly RenlaNiaSession _session;
    private readonly IReadOnlyList<RemoteFileNode> _nodes;
    private readonly ClipboardKillSwitch _death = new();

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "RegisterClipboardFormatW")]
    private static extern uint RegisterClipboardFormatW(string lpszFormat);

    [DllImport("shell32.dll", EntryPoint = "SHCreateStdEnumFmtEtc")]
    private static extern int SHCreateStdEnumFmtEtc(uint cfmt, [In] FORMATETC[] afmt, out IEnumFORMATETC ppenumFormatEtc);

    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GlobalAlloc")]
    private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GlobalLock")]
    private static extern nint GlobalLock(nint hMem);

    [DllImport("kernel32.dll", EntryPoint = "GlobalUnlock")]
    private static extern bool GlobalUnlock(nint hMem);

    [DllImport("kernel32.dll", EntryPoint = "GlobalFree")]
    private static extern nint GlobalFree(nint hMem);

    public RdpFileDataObject(RenlaNiaSession session, IReadOnlyList<RemoteFileNode> nodes)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _nodes = nodes ?? throw new ArgumentNullException(nameof(nodes));
    }
    public void Kill() => _death.Kill();

    public void GetData(ref FORMATETC format, out STGMEDIUM medium)
    {
        // If the session behind this object is gone, every format request answers the same defined
        // refusal QueryGetData gives.
        if (_death.IsDead) throw Dead();

        if (format.cfFormat == FileDescriptorFormat)
        {
            if ((format.tymed & TYMED.TYMED_HGLOBAL) == 0) throw new COMException("CFSTR_FILEDESCRIPTORW is offered as TYMED_HGLOBAL only", DV_E_TYMED);
            // Both -1 and 0 are accepted for the descriptor; 0 is the lindex advertised for
            // contents.
            if (format.lindex is not -1 and not 0) throw new COMException($"CFSTR_FILEDESCRIPTORW takes lindex -1, not {format.lindex}", DV_E_LINDEX);
            medium = BuildDescriptorMedium();
            return;
        }

        if (format.cfFormat == FileContentsFormat)
        {
            // The lindex is checked against the node list before any medium is looked at, so an
            // out-of-range index gets DV_E_LINDEX whichever medium was asked for.
            if (format.lindex < 0 || format.lindex >= _nodes.Count) throw new COMException($"CFSTR_FILECONTENTS lindex {format.lindex} is out of range for {_nodes.Count} entries", DV_E_LINDEX);
            if ((format.tymed & TYMED.TYMED_ISTREAM) != 0)
            {
                var node = _nodes[format.lindex];
                // A directory has no content stream, so refuse it with a defined HRESULT rather than
                // handing a stream whose reads would all fail.
                if (node.IsDirectory) throw new COMException($"entry {format.lindex} ('{node.RelativePath}') is a directory -- no content to stream", STG_E_ACCESSDENIED);
                medium = BuildContentsStreamMedium(node);
                return;
            }
            // An HGLOBAL answer would have to materialize the whole file up-front, so it is refused.
            if ((format.tymed & TYMED.TYMED_HGLOBAL) != 0) throw new COMException("CFSTR_FILECONTENTS as TYMED_HGLOBAL (eager download) is not implemented yet", DV_E_TYMED);
            throw new COMException("CFSTR_FILECONTENTS requires TYMED_ISTREAM or TYMED_HGLOBAL", DV_E_TYMED);
        }

        if (format.cfFormat == CF_HDROP) throw new COMException("CF_HDROP (eager download) is not implemented yet", DV_E_TYMED);
        throw new COMException($"unsupported clipboard format id {(ushort)format.cfFormat}", DV_E_FORMATETC);
    }

    public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium)
    {
        throw new COMException("GetDataHere (caller-supplied storage) is not supported -- use GetData", E_NOTIMPL);
    }

    [PreserveSig]
    public int QueryGetData(ref FORMATETC format)
    {
        if (_death.IsDead) return STG_E_ACCESSDENIED;
        // Shape checks only: one of the two formats this object serves. Medium checks happen at
        // GetData time.
        return (format.cfFormat == FileDescriptorFormat || format.cfFormat == FileContentsFormat) ? S_OK : DV_E_FORMATETC;
    }

    [PreserveSig]
    public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
    {
        formatOut = default;
        // formatOut stays zeroed; DATA_S_SAMEFORMATETC tells the caller to use its own FORMATETC
        // unchanged.
        return DATA_S_SAMEFORMATETC;
    }

    public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release)
        => throw new COMException("this data object is read-only", E_NOTIMPL);

    public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
    {
        if (direction != DATADIR.DATADIR_GET) throw new COMException("only DATADIR_GET is supported", E_NOTIMPL);
        var formats = new[]
        {
            new FORMATETC
            {
                cfFormat = FileDescriptorFormat,
                ptd = IntPtr.Zero,
                dwAspect = DVASPECT.DVASPECT_CONTENT,
                lindex = -1,
                tymed = TYMED.TYMED_HGLOBAL,
            },
            new FORMATETC
            {
                cfFormat = FileContentsFormat,
                ptd = IntPtr.Zero,
                dwAspect = DVASPECT.DVASPECT_CONTENT,
                lindex = 0,
                tymed = TYMED.TYMED_ISTREAM,
            },
        };
        // The enumerator is built from this array, so only these two formats are ever listed.
        var hr = SHCreateStdEnumFmtEtc((uint)formats.Length, formats, out var enumerator);
        if (hr != S_OK) throw new COMException("SHCreateStdEnumFmtEtc failed", hr);
        return enumerator;
    }

    // Advise sinks are not supported.
    [PreserveSig]
    public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink? adviseSink, out int connection)
    {
        connection = 0;
        return E_NOTIMPL;
    }
    public void DUnadvise(int connection) => throw new COMException("advise sinks are not supported", E_NOTIMPL);
    [PreserveSig]
    public int EnumDAdvise(out IEnumSTATDATA? enumAdvise) { enumAdvise = null; return E_NOTIMPL; }

    private static COMException Dead() => new("this clipboard object's RDP session is gone (tab closed, reconnected, or the app is exiting)", STG_E_ACCESSDENIED);

    // One stream per queried file. `unionmember` holds a raw IStream reference the caller releases.
    private STGMEDIUM BuildContentsStreamMedium(RemoteFileNode node)
    {
        var stream = new RdpFileStream(_session, _death, node);
        // The stream captures the kill switch, so reads through it also see a later Kill.
        nint raw = Marshal.GetComInterfaceForObject(stream, typeof(IStream));
        return new STGMEDIUM { tymed = TYMED.TYMED_ISTREAM, unionmember = raw, pUnkForRelease = null };
    }

    private STGMEDIUM BuildDescriptorMedium()
    {
        var block = BuildDescriptorBytes(_nodes);
        // The size is exactly 4 + 592 × count bytes, for example 596 for one entry.
        nint hglobal = GlobalAlloc(GMEM_MOVEABLE, (nuint)block.Length);
        if (hglobal == IntPtr.Zero) throw new OutOfMemoryException("GlobalAlloc failed for CFSTR_FILEDESCRIPTORW");
        try
        {
            nint ptr = GlobalLock(hglobal);
            if (ptr == IntPtr.Zero)
            {
                int hr = Marshal.GetHRForLastWin32Error();
                throw new COMException("GlobalLock failed while building CFSTR_FILEDESCRIPTORW", hr);
            }
            try { Marshal.Copy(block, 0, ptr, block.Length); }
            finally { GlobalUnlock(hglobal); }
        }
        catch
        {
            GlobalFree(hglobal);
            throw;
        }
        // TYMED.TYMED_HGLOBAL's medium owns the allocation (pUnkForRelease=null -> the caller is
        // expected to hand it back through OLE's normal release path / ReleaseStgMedium).
        return new STGMEDIUM { tymed = TYMED.TYMED_HGLOBAL, unionmember = hglobal, pUnkForRelease = null };
    }

    // The FILEDESCRIPTORW block as GetData(CFSTR_FILEDESCRIPTORW) receivers read it: a count, then one
    // fixed 592-byte record per entry. Unused bytes are zeroed.
    internal static byte[] BuildDescriptorBytes(IReadOnlyList<RemoteFileNode> nodes)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, System.Text.Encoding.Unicode, leaveOpen: true);
        w.Write((uint)nodes.Count);
        foreach (var node in nodes)
        {
            // FD_FILESIZE is always set because the size fields are always written: zero for a
            // directory.
            uint flags = FD_ATTRIBUTES | FD_PROGRESSUI | FD_FILESIZE; // size field present for both dirs (0) and files
            // The write-time flag is set only for a non-zero time, so a missing time is not shown
            // as 1601.
            if (node.WriteTime != 0) flags |= FD_WRITESTIME;
            w.Write(flags);                          // dwFlags
            w.Write(new byte[32]);                   // clsid + sizel + pointl (unused, must be zero)
            w.Write(node.IsDirectory ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL); // dwFileAttributes
            w.Write(new byte[16]);                   // ftCreationTime + ftLastAccessTime (not preserved)
            w.Write(node.WriteTime);                 // ftLastWriteTime (0 = not known remotely)
            // A directory reports size zero whatever size its node carries.
            ulong size = node.IsDirectory ? 0 : node.Size;
            w.Write((uint)(size >> 32));             // nFileSizeHigh
            w.Write((uint)(size & 0xFFFFFFFF));      // nFileSizeLow
            var name = node.RelativePath ?? string.Empty;
            // The name needs room for its terminating NUL inside 260 characters, so 259 is the
            // longest name accepted; a longer one fails the whole block.
            if (name.Length >= 260)
                throw new InvalidDataException($"remote clipboard file entry {node.Index} ('{name}'): full relative path is {name.Length} UTF-16 units, at or over the {260}-unit FILEDESCRIPTORW cFileName limit");
            w.Write(name.ToCharArray());                 // cFileName, zero-padded to 260 characters
            // Padding keeps every record at exactly 592 bytes, which readers rely on to step from
            // one entry to the next.
            for (int i = name.Length; i < 260; i++) w.Write('\0');
        }
        return ms.ToArray();
    }
}
