using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace TerminalManager.Controls;

/// <summary>
/// Maps WPF keys, held modifiers and produced text to X11 keysyms for the remote session.
/// </summary>
internal static class ArdKeyMapper
{
    /// <summary>
    /// When a key sends several keysyms, only the last one is returned. A key that sends none gives
    /// 0.
    /// </summary>
    public static uint Keysym(Key key, ArdKeyModifiers modifiers, string? produced)
    {
        uint[] keysyms = Keysyms(key, modifiers, produced);
        return keysyms.Length == 0
            ? 0
            : keysyms[^1];
    }

    /// <summary>
    /// The keysyms a key sends: its named keysym for a non-character key, its base
    /// character when there is no printable text or a shortcut is held, and otherwise
    /// one keysym per produced character.
    /// </summary>
    public static uint[] Keysyms(Key key, ArdKeyModifiers modifiers, string? produced)
    {
        // Named keys such as arrows, function keys and modifiers go out as their fixed keysym,
        // whatever text came with them. A key with no named keysym and no character sends nothing.
        if (!TypesCharacter(key))
        {
            uint keysym = NamedKeysym(key);
            return keysym == 0 ? [] : [keysym];
        }

        int[] characters = Characters(produced);
        // When a shortcut is held, the unshifted base character is sent instead of the produced
        // text. For example, Ctrl+Shift+A sends 'a' (0x61) rather than 'A'.
        if (characters.Length == 0
            || IsShortcut(modifiers, hasCharacter: true))
        {
            uint keysym = BaseCharacterKeysym(key);
            return keysym == 0 ? [] : [keysym];
        }

        return Array.ConvertAll(characters, CharacterKeysym);
    }

    public static bool IsShortcut(ArdKeyModifiers modifiers, bool hasCharacter)
    {
        // Left Alt or Win always makes a shortcut, even when a character was produced.
        if ((modifiers & (ArdKeyModifiers.LeftAlt | ArdKeyModifiers.Win)) != 0)
        {
            return true;
        }

        // AltGr arrives as Control together with the right Alt key; with a character
        // that is text, not a shortcut.
        return !((modifiers & ArdKeyModifiers.Ctrl) != 0
                && (modifiers & ArdKeyModifiers.RightAlt) != 0
                && hasCharacter)
            && (modifiers & (ArdKeyModifiers.Ctrl | ArdKeyModifiers.RightAlt)) != 0;
    }

    /// <summary>
    /// F11 counts as a character key here, because NamedKeysym returns 0 for it. It therefore sends
    /// only if it produced text.
    /// </summary>
    public static bool TypesCharacter(Key key)
        => key != Key.F11
            && NamedKeysym(key) == 0;

    /// <summary>
    /// True for modifier and lock keys themselves.
    /// </summary>
    public static bool IsModifier(Key key)
        => key is Key.LeftAlt or Key.LeftCtrl or Key.LeftShift
            or Key.RightAlt or Key.RightCtrl or Key.RightShift
            or Key.LWin or Key.RWin
            or Key.CapsLock or Key.System;

    /// <summary>
    /// Latin-1 code points map to keysyms directly, and anything higher is offset into the Unicode
    /// keysym range. For example, 'é' (0xE9) gives 0xE9, and '€' (0x20AC) gives 0x010020AC.
    /// </summary>
    public static uint CharacterKeysym(int codePoint)
        => codePoint >= 0x100 ? (uint)(0x01000000 + codePoint) : (uint)codePoint;

    public static bool HasText(string? produced)
        => Characters(produced).Length != 0;


    /// <summary>
    /// The characters in <paramref name="produced"/>, as code points. Empty when the
    /// text is empty or holds a control character or a lone surrogate.
    /// </summary>
    private static int[] Characters(string? produced)
    {
        if (string.IsNullOrEmpty(produced))
        {
            return [];
        }

        // The capacity is the number of UTF-16 units, so it is at least the number of code points.
        var result = new List<int>(produced.Length);
        for (int i = 0; i < produced.Length; i++)
        {
            int codePoint;
            if (char.IsHighSurrogate(produced[i])
                && i + 1 < produced.Length
                && char.IsLowSurrogate(produced[i + 1]))
            {
                // The pre-increment consumes the low surrogate, so the loop skips past the whole
                // pair.
                codePoint = char.ConvertToUtf32(produced[i], produced[++i]);
            }
            else if (char.IsSurrogate(produced[i]))
            {
                // A lone surrogate is not text, and no host keysym can carry it.
                return [];
            }
            else
            {
                codePoint = produced[i];
            }

            // C0 controls, DEL and C1 controls reject the whole string rather than being dropped.
            // This lets callers fall back to the base character.
            if (codePoint is < 0x20 or 0x7f or >= 0x80 and <= 0x9f)
            {
                return [];
            }

            result.Add(codePoint);
        }

        return result.ToArray();
    }

    /// <summary>
    /// The unshifted character of a key, or 0 when it has none.
    /// </summary>
    private static uint BaseCharacterKeysym(Key key)
    {
        // Key.A through Key.Z are contiguous in the enum, so the offset gives the letter. For
        // example, Key.C is 2 past Key.A and gives 'c'.
        if (key is >= Key.A and <= Key.Z)
        {
            return (uint)('a' + (key - Key.A));
        }

        if (key is >= Key.D0 and <= Key.D9)
        {
            return (uint)('0' + (key - Key.D0));
        }

        // Number pad digits give the same keysyms as the top-row digits.
        if (key is >= Key.NumPad0 and <= Key.NumPad9)
        {
            return (uint)('0' + (key - Key.NumPad0));
        }

        return key switch
        {
            Key.Space => ' ',
            Key.Add => '+',
            Key.Subtract or Key.OemMinus => '-',
            Key.Multiply => '*',
            Key.Divide => '/',
            Key.Decimal or Key.OemPeriod => '.',
            Key.OemPlus => '=',
            Key.OemComma => ',',
            Key.OemQuestion => '/',
            Key.Oem3 => '`',
            Key.Oem4 => '[',
            Key.Oem6 => ']',
            Key.Oem5 or Key.OemBackslash => '\\',
            Key.Oem1 => ';',
            Key.Oem7 => '\'',
            _ => 0,
        };
    }

    /// <summary>
    /// This returns 0 for any key without a fixed name, which makes the key count as a character
    /// key.
    /// </summary>
    private static uint NamedKeysym(Key key)
    {
        if (key == Key.F11)
        {
            return 0;
        }

        // F1 through F12 map to contiguous keysyms starting at 0xFFBE. For example, F12 gives
        // 0xFFC9.
        if (key is >= Key.F1 and <= Key.F12)
        {
            return (uint)(0xFFBE + (key - Key.F1));
        }

        if (key is >= Key.F13 and <= Key.F24)
        {
            // F13 continues right after F12 at 0xFFCA.
            return (uint)(0xFFCA + (key - Key.F13));
        }

        return key switch
        {
            Key.Enter => 0xFF0D,
            Key.Back => 0xFF08,
            Key.Tab => 0xFF09,
            Key.Escape => 0xFF1B,
            Key.Delete => 0xFFFF,
            Key.Up => 0xFF52,
            Key.Down => 0xFF54,
            Key.Left => 0xFF51,
            Key.Right => 0xFF53,
            Key.Home => 0xFF50,
            Key.End => 0xFF57,
            Key.PageUp => 0xFF55,
            Key.PageDown => 0xFF56,
            Key.LeftCtrl => ControlLeft,
            Key.RightCtrl => ControlRight,
            Key.LeftAlt or Key.System => OptionLeft,
            Key.RightAlt => OptionRight,
            Key.LWin => CommandLeft,
            Key.RWin => CommandRight,
            Key.LeftShift => 0xFFE1,
            Key.RightShift => 0xFFE2,
            Key.CapsLock => 0xFFE5,
            Key.Apps => 0xFF67,
            Key.PrintScreen => 0xFF61,
            Key.Insert => 0xFF63,
            Key.NumLock => 0xFF7F,
            Key.Scroll => 0xFF14,
            Key.Pause => 0xFF13,
            _ => 0,
        };
    }

    /// <summary>
    /// The Win keys send these keysyms as Command, and the Alt keys send their keysyms as Option.
    /// </summary>
    public const uint CommandLeft = 0xFFE9;
    public const uint CommandRight = 0xFFEA;
    public const uint OptionLeft = 0xFFE7;
    public const uint OptionRight = 0xFFE8;
    public const uint ControlLeft = 0xFFE3;
    public const uint ControlRight = 0xFFE4;
}
