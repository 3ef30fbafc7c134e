using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;

namespace TerminalManager.Services;

/// <summary>Suppresses the nonclient caption and frame paint messages for windows that carry a
/// <see cref="WindowChrome"/> and draw their own caption.</summary>
internal static class CaptionPaintGuard
{
    /// <summary>
    /// Both messages are only compared against the incoming message id; their values come from the
    /// system and are not renumbered here.
    /// </summary>
    internal const int WM_NCUAHDRAWCAPTION = 0xAE;

    internal const int WM_NCUAHDRAWFRAME = 0xAF;

    /// <summary>Whether the message must be swallowed so the caption is NOT repainted by the system.</summary>
    public static bool Swallows(int msg, bool drawsOwnCaption)
        => drawsOwnCaption && msg is WM_NCUAHDRAWCAPTION or WM_NCUAHDRAWFRAME;

    private static readonly ConditionalWeakTable<Window, object> Attached = new();

    /// <summary>Hooks the window's <see cref="HwndSource"/> once. False when the window has no live source or
    /// is already hooked.</summary>
    public static bool Attach(Window window)
    {
        // A window not yet shown, or whose source has been torn down, has no handle to hook, so
        // the caller retries later.
        if (PresentationSource.FromVisual(window) is not HwndSource source || source.IsDisposed) return false;
        if (Attached.TryGetValue(window, out _)) return false;
        // The weak table lets a closed window be collected without an explicit detach, and stops a
        // second hook on the same window.
        Attached.Add(window, source);
        source.AddHook((_, msg, _, _, ref handled) =>
        {
            // WindowChrome is read on every message, so removing it later lets the system paint
            // the caption again.
            if (Swallows(msg, WindowChrome.GetWindowChrome(window) != null))
                handled = true;
            return IntPtr.Zero;
        });
        return true;
    }
}
