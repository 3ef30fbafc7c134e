using System.Runtime.InteropServices;

namespace ZaltaRix.Rdp;

/// <summary>One clipboard file entry as the engine passes it. Mirrors struct brdp_file_entry.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct RenlaNiaFileEntryNative
{
    /// <summary>The UTF-8 relative name, NUL-terminated within 520 bytes.</summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 520)] public byte[] NameBytes;
    public ulong Size;
    public uint Attributes;
    public ulong WriteTime;
}
