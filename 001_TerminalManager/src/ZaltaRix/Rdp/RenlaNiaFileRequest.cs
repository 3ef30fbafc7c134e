using System.Runtime.InteropServices;

namespace ZaltaRix.Rdp;

/// <summary>A request from the remote for the size or a range of one offered file. Mirrors struct brdp_file_request.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct RenlaNiaFileRequest
{
    /// <summary>The stream the reply answers.</summary>
    public uint StreamId;
    /// <summary>Index into the offered list.</summary>
    public int Index;
    /// <summary>Non-zero when the size is asked for rather than data.</summary>
    public int WantSize;
    public ulong Offset;
    public uint Length;
}
