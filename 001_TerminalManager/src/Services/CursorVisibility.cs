using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;

namespace TerminalManager.Services;

/// <summary>
/// Restores a mouse cursor left hidden by an unbalanced ShowCursor count. ShowCursor keeps
/// a per-thread display counter; the cursor is shown while it is zero or above. Calls are
/// bounded by <see cref="MaxShowCalls"/>.
/// </summary>
internal static class CursorVisibility
{
    /// <summary>Upper bound on ShowCursor(true) calls made by one restore.</summary>
    public const int MaxShowCalls = 16;
    private const int CursorShowing = 0x0001;
    private const int CursorSuppressed = 0x0002;

    [DllImport("user32.dll")]
    private static extern bool GetCursorInfo(ref CursorInfo info);

    [DllImport("user32.dll")]
    private static extern int ShowCursor(bool show);

    /// <summary>
    /// Calls <paramref name="showCursor"/> until the display count is no longer negative,
    /// up to the bound. If the first call already yields a positive count, it is undone with
    /// <paramref name="hideCursor"/> when given. Returns the number of show calls made.
    /// </summary>
    /// <param name="isShowing">Current cursor state (CursorInfo flags)</param>
    /// <param name="showCursor">ShowCursor(true) stand-in</param>
    internal static int Restore(
        Func<bool> isShowing,
        Func<int> showCursor,
        Action? hideCursor = null)
    {
        // A suppressed cursor counts as showing here, so a suppressed cursor is left alone.
        if (isShowing())
            return 0;
        var calls = 0;
        while (calls < MaxShowCalls)
        {
            var count = showCursor();
            calls++;
            // A count above zero after the first call means the count was already zero or more
            // before it, so the cursor was hidden for some other reason.
            if (calls == 1 && count > 0)
            {
                // The count was not negative before this call; undo it.
                if (hideCursor == null)
                    break;
                // Restores the original count; calls is still 1, so the caller repaints once.
                hideCursor();
                break;
            }
            // Once the count reaches zero the cursor is shown; any further call would push the
            // count above zero.
            if (count >= 0)
                break; // reached >= 0: the cursor is shown
        }
        return calls;
    }

    /// <summary>CURSORINFO for GetCursorInfo.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int Size;
        public int Flags;
        public nint Cursor;
        public int X;
        public int Y;
    }

    /// <summary>No-op when already visible; otherwise <see cref="Restore"/> with the
    /// native ShowCursor and refreshes the WPF cursor.</summary>
    public static void RestoreIfHidden()
    {
        try
        {
            // ShowCursor changes only the calling thread's counter, so this must run on the thread
            // that owns the cursor, normally the UI thread.
            if (Restore(IsShowing, () => ShowCursor(true),
                () => ShowCursor(false)) > 0)
                Mouse.UpdateCursor(); // repaint the current element's cursor
        }
        catch
        {
            // Best effort: a failure here is not worth an unhandled exception.
        }
    }

    /// <summary>True when the cursor is showing or suppressed, or when its state cannot
    /// be read.</summary>
    private static bool IsShowing()
    {
        // GetCursorInfo fails unless Size holds the struct size.
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        // When the call fails, the result counts as visible, so nothing is changed.
        return !GetCursorInfo(ref info)
               || (info.Flags & (CursorShowing | CursorSuppressed)) != 0;
    }
}
