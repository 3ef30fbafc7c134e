namespace TerminalManager.Controls;

/// <summary>What a pointer message to the video pane did.</summary>
public enum NativePointerAction
{
    Move,
    Down,
    Up,
    CaptureLost,
    Wheel,
    HorizontalWheel,
}

/// <summary>
/// One pointer message in the pane's client pixels: the button as its mask bit (1 left, 2 middle,
/// 4 right, ...) for Down and Up, the wheel delta for the wheels.
/// </summary>
public sealed class NativePointerEventArgs(NativePointerAction action, int x, int y, int button, int delta) : EventArgs
{
    public NativePointerAction Action { get; } = action;
    public int X { get; } = x;
    public int Y { get; } = y;
    public int Button { get; } = button;
    public int Delta { get; } = delta;
}

/// <summary>One key message to the video pane: its Windows virtual-key code and whether it went down.</summary>
public sealed class NativeKeyEventArgs(int virtualKey, bool down) : EventArgs
{
    public int VirtualKey { get; } = virtualKey;
    public bool Down { get; } = down;
}
