namespace TerminalManager.Controls;

/// <summary>
/// Modifier keys held while a key is pressed, with the two Alt keys apart: AltGr arrives as Ctrl
/// together with the right Alt key.
/// </summary>
[Flags]
public enum ArdKeyModifiers
{
    None = 0,
    Shift = 1,
    Ctrl = 2,
    LeftAlt = 4,
    RightAlt = 8,
    Win = 16,
}
