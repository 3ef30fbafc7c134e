using System.Runtime.InteropServices;

namespace TerminalManager.Services.BraromexLink;

/// <summary>
/// The native library asks for a relay pass through this: it writes the pass into
/// <paramref name="passOut"/> (at most <paramref name="cap"/> bytes) and returns its length, or
/// -1 unreachable, -2 refused, -3 second factor needed, -4 transient, -5 rate-limited.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate int BraromexLinkPassCallback(nint ctx, nint passOut, int cap);
