using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ZaltaRix.Rdp;

namespace TerminalManager.Controls.ClipboardFiles;

/// <summary>
/// The read-only stream the shell reads one remote clipboard file through. Every read goes to the
/// remote on demand; once the offer's kill switch is thrown, reads fail with STG_E_ACCESSDENIED.
/// </summary>
internal sealed class RdpFileStream : IStream
{
    private const int STREAM_SEEK_SET = 0, STREAM_SEEK_CUR = 1, STREAM_SEEK_END = 2;
    private const int STG_E_INVALIDFUNCTION = unchecked((int)0x80030001);
    private const int E_NOTIMPL = unchecked((int)0x80004001);

    private readonly RenlaNiaSession _session;
    private readonly ClipboardKillSwitch _death;
    private readonly RemoteFileNode _node;
    private ulong _position;

    public RdpFileStream(RenlaNiaSession session, ClipboardKillSwitch death, RemoteFileNode node)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _death = death ?? throw new ArgumentNullException(nameof(death));
        _node = node ?? throw new ArgumentNullException(nameof(node));
    }

    public void Read(byte[] pv, int cb, IntPtr pcbRead)
    {
        // Checked on every call, so a read after the session ends fails at once.
        if (_death.IsDead)
            throw new COMException("the RDP session behind this clipboard file is gone", RdpFileDataObject.STG_E_ACCESSDENIED);
        int total = 0;
        // The remote may answer with less than asked; reads go on until the buffer is full or the
        // file ends, so a short answer is not taken for the end of the file.
        while (total < cb && _position < _node.Size)
        {
            // Never more than the buffer's free space or the rest of the file. For example, cb
            // 4096 at position 8000 of 10000 bytes gives 2000.
            int want = (int)Math.Min((ulong)(cb - total), _node.Size - _position);
            // The first chunk lands straight in pv. Later chunks go to a fresh buffer and are
            // copied to offset total, because the remote read fills from index 0.
            var chunk = total == 0 ? pv : new byte[want];
            if (!_session.ReadRemoteFile(_node.Index, _position, chunk, want, out int got))
            {
                // A failure caused by the session ending is reported as access denied rather than
                // a read fault.
                if (_death.IsDead)
                    throw new COMException("the RDP session behind this clipboard file is gone", RdpFileDataObject.STG_E_ACCESSDENIED);
                throw new COMException($"reading '{_node.RelativePath}' from the remote failed", RdpFileDataObject.STG_E_READFAULT);
            }
            // A zero-byte answer ends the loop, so a remote that returns nothing cannot spin it.
            if (got <= 0) break;
            if (total > 0) Buffer.BlockCopy(chunk, 0, pv, total, got);
            total += got;
            _position += (ulong)got;
        }
        // pcbRead may be null. Total falls short of cb only at end of file or when the remote
        // stops.
        if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, total);
    }

    public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        => throw new COMException("this clipboard file is read-only", RdpFileDataObject.STG_E_ACCESSDENIED);

    public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
    {
        if (_death.IsDead)
            throw new COMException("the RDP session behind this clipboard file is gone", RdpFileDataObject.STG_E_ACCESSDENIED);
        long basePos = dwOrigin switch
        {
            STREAM_SEEK_SET => 0,
            STREAM_SEEK_CUR => (long)_position,
            STREAM_SEEK_END => (long)_node.Size,
            _ => throw new COMException("unknown seek origin", STG_E_INVALIDFUNCTION),
        };
        long next = basePos + dlibMove;
        // Seeking past the end is allowed; reads from there return zero bytes.
        if (next < 0) throw new COMException("seek before the start of the file", STG_E_INVALIDFUNCTION);
        _position = (ulong)next;
        if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, next);
    }

    public void Stat(out STATSTG pstatstg, int grfStatFlag)
    {
        pstatstg = new STATSTG
        {
            type = 2, // STGTY_STREAM
            cbSize = (long)_node.Size,
            pwcsName = Path.GetFileName(_node.RelativePath.Replace('\\', '/')),
            mtime = new System.Runtime.InteropServices.ComTypes.FILETIME
            {
                dwLowDateTime = unchecked((int)(_node.WriteTime & 0xFFFFFFFF)),
                dwHighDateTime = unchecked((int)(_node.WriteTime >> 32)),
            },
        };
    }

    public void SetSize(long libNewSize) => throw new COMException("this clipboard file is read-only", RdpFileDataObject.STG_E_ACCESSDENIED);
    public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => throw new COMException("CopyTo is not supported", E_NOTIMPL);
    /// <summary>
    /// A read-only stream has nothing to commit.
    /// </summary>
    public void Commit(int grfCommitFlags) { }
    public void Revert() => throw new COMException("Revert is not supported", E_NOTIMPL);
    public void LockRegion(long libOffset, long cb, int dwLockType) => throw new COMException("locking is not supported", E_NOTIMPL);
    public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new COMException("locking is not supported", E_NOTIMPL);
    public void Clone(out IStream ppstm) => throw new COMException("Clone is not supported", E_NOTIMPL);
}
