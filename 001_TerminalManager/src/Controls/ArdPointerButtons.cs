namespace TerminalManager.Controls;

/// <summary>
/// Bits of the pointer button mask: 1 left, 2 middle, 4 right, 8/16 wheel,
/// 32/64 back/forward, 128 the highest accepted bit. The only mapping
/// from <see cref="NativePointerAction"/> to actual mask changes.
/// </summary>
internal static class ArdPointerButtons
{
    /// <summary>
    /// State of buttons <paramref name="mask"/> after one pointer event. "send" is false
    /// when a lost capture finds no button held, and for actions that do not change the mask.
    /// </summary>
    public static (byte mask, bool send) Apply(byte mask, NativePointerAction action, int button)
        => action switch
        {
            // The button value is already a mask bit; values outside 1..128 are ignored
            // so that they do not press or release another button.
            NativePointerAction.Down => ((byte)(mask | ToBit(button)), true),
            NativePointerAction.Up => ((byte)(mask & ~ToBit(button)), true),
            // Lost capture - everything is released no matter what. If nothing was held,
            // there is nothing to send.
            NativePointerAction.CaptureLost => (0, mask != 0),
            _ => (mask, false),
        };

    /// <summary>
    /// Zero and negative values, and any value above 128, give 0, so Down or Up leaves the mask
    /// unchanged but still reports send as true. A value inside the range is used as it is, so 3
    /// sets or clears both bit 1 and bit 2, and 6 sets or clears both bit 2 and bit 4.
    /// </summary>
    private static byte ToBit(int button)
        => button is > 0 and <= 128 ? (byte)button : (byte)0;
}
