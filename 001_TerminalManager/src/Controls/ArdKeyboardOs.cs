using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Input;

namespace TerminalManager.Controls;

/// <summary>
/// What the Windows keyboard layout types, read without disturbing the layout's own dead-key state:
/// the producers <see cref="ArdKeyboard"/> is built with.
/// </summary>
internal static class ArdKeyboardOs
{
    private const int VkShift = 0x10, VkControl = 0x11, VkMenu = 0x12, VkDecimal = 0x6E;
    private const int VkLShift = 0xA0, VkRShift = 0xA1, VkLControl = 0xA2, VkRControl = 0xA3;
    private const int VkLMenu = 0xA4, VkRMenu = 0xA5, VkLWin = 0x5B, VkRWin = 0x5C;
    // ToUnicodeEx flag: leave the kernel's dead-key state as it is (Windows 10 1607 and later).
    private const uint KeepKeyboardState = 0x4;
    private static nint _altGrLayout;
    private static bool _altGrAnswer;

    /// <summary>The modifiers held now and the text the key types with them; a dead key types nothing and names itself.</summary>
    public static ArdTypedKey Read(Key key)
    {
        var state = new byte[256];
        GetKeyboardState(state);
        var modifiers = Modifiers(state);
        var vk = KeyInterop.VirtualKeyFromKey(key);
        var layout = GetKeyboardLayout(0);
        var text = new StringBuilder(8);
        var result = ToUnicodeEx((uint)vk, MapVirtualKeyEx((uint)vk, 0, layout), state, text, text.Capacity, KeepKeyboardState, layout);
        if (result < 0)
        {
            // The spacing form of a dead key is what it types before a key it does not combine with.
            return new ArdTypedKey(modifiers, "", new ArdDeadKey(key, text.Length > 0 ? text.ToString(0, 1) : "", state));
        }
        return new ArdTypedKey(modifiers, result > 0 ? text.ToString(0, result) : "");
    }

    /// <summary>What the dead key and <paramref name="key"/> type together, or null when they do not combine.</summary>
    public static string? Compose(ArdDeadKey dead, Key key)
    {
        var layout = GetKeyboardLayout(0);
        var deadVk = (uint)KeyInterop.VirtualKeyFromKey(dead.Key);
        var deadState = dead.OsState as byte[] ?? new byte[256];
        var text = new StringBuilder(8);
        // Whatever dead key the layout still holds is typed out first, so the composition starts
        // clean; then the dead key and the key are typed, which leaves the layout clean again.
        var empty = new byte[256];
        for (var i = 0; i < 2 && ToUnicodeEx(VkDecimal, MapVirtualKeyEx(VkDecimal, 0, layout), empty, text, text.Capacity, 0, layout) < 0; i++)
        {
        }
        ToUnicodeEx(deadVk, MapVirtualKeyEx(deadVk, 0, layout), deadState, text, text.Capacity, 0, layout);
        var state = new byte[256];
        GetKeyboardState(state);
        var vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        var result = ToUnicodeEx(vk, MapVirtualKeyEx(vk, 0, layout), state, text, text.Capacity, 0, layout);
        // One character is the composition; two are the dead key's spacing form and the key's own.
        return result == 1 ? text.ToString(0, 1) : null;
    }

    /// <summary>Which keys of the modifier pair <paramref name="key"/> belongs to are down now.</summary>
    public static ArdSides Sides(Key key) => key switch
    {
        Key.LeftShift or Key.RightShift => new ArdSides(Down(VkLShift), Down(VkRShift)),
        Key.LeftCtrl or Key.RightCtrl => new ArdSides(Down(VkLControl), Down(VkRControl)),
        Key.LeftAlt or Key.RightAlt => new ArdSides(Down(VkLMenu), Down(VkRMenu)),
        Key.LWin or Key.RWin => new ArdSides(Down(VkLWin), Down(VkRWin)),
        _ => new ArdSides(false, false),
    };

    /// <summary>Whether the current layout types any character with Ctrl + Alt; remembered per layout.</summary>
    public static bool HasAltGr()
    {
        var layout = GetKeyboardLayout(0);
        if (layout == _altGrLayout) return _altGrAnswer;
        var state = new byte[256];
        state[VkControl] = state[VkMenu] = state[VkLControl] = state[VkRMenu] = 0x80;
        var text = new StringBuilder(8);
        var found = false;
        for (uint vk = 0x30; vk <= 0xDF && !found; vk++)
            found = ToUnicodeEx(vk, MapVirtualKeyEx(vk, 0, layout), state, text, text.Capacity, KeepKeyboardState, layout) > 0
                    && !char.IsControl(text[0]);
        _altGrLayout = layout;
        _altGrAnswer = found;
        return found;
    }

    private static ArdKeyModifiers Modifiers(byte[] state)
    {
        var modifiers = ArdKeyModifiers.None;
        if ((state[VkShift] & 0x80) != 0) modifiers |= ArdKeyModifiers.Shift;
        if ((state[VkControl] & 0x80) != 0) modifiers |= ArdKeyModifiers.Ctrl;
        if ((state[VkLMenu] & 0x80) != 0) modifiers |= ArdKeyModifiers.LeftAlt;
        if ((state[VkRMenu] & 0x80) != 0) modifiers |= ArdKeyModifiers.RightAlt;
        if (((state[VkLWin] | state[VkRWin]) & 0x80) != 0) modifiers |= ArdKeyModifiers.Win;
        return modifiers;
    }

    private static bool Down(int vk) => (GetKeyState(vk) & 0x8000) != 0;

    [DllImport("user32.dll")]
    private static extern bool GetKeyboardState(byte[] state);

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int vk);

    [DllImport("user32.dll")]
    private static extern nint GetKeyboardLayout(uint thread);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKeyEx(uint code, uint mapType, nint layout);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicodeEx(uint vk, uint scanCode, byte[] state, StringBuilder text, int size, uint flags, nint layout);
}
