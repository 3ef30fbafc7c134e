/*
 * Keeps the marks the connection was opened with, plus what the dialog has picked since, and works
 * out which mark fields a save should write. Each Select method sets the touched flag and a mode.
 * Fields turns that mode and the unreadable flags into a mask. Values builds the mode's values and
 * keeps the stored ones for any field outside the mask. Changed, the Draw properties and
 * AutomaticSystem all read from those two.
 */
using TerminalManager.Localization;

namespace TerminalManager.Models;

/// <summary>
/// One mutable copy of what the dialog shows - what the connection was opened with plus
/// whatever was picked since - so the window reads and writes this and never has to remember
/// which half it has already changed. Values is everything the Mark column needs;
/// Fields is what saving should write, resolved the same way each time.
/// </summary>
public sealed class ConnectionMarkEditorState
{
    /// <summary>
    /// The baseline is never reassigned. Values, Changed and CanDetectAgain always compare against
    /// what the connection was opened with.
    /// </summary>
    private readonly ConnectionMarkValues _stored;
    private readonly string? _protocol;
    private bool _touched;
    /// <summary>
    /// Set only by DetectAgain. It makes Automatic mode drop even a detected stored system and
    /// turns CanDetectAgain off.
    /// </summary>
    private bool _detectCleared;
    /// <summary>
    /// Lets Icon mode write IconColor even when the stored colour was unreadable, once a colour has
    /// been picked. Picking null, meaning no colour, counts as a pick.
    /// </summary>
    private bool _colorChosen;

    public ConnectionMarkEditorState(ConnectionMarkValues stored, bool iconUnreadable, string? protocol,
        bool osUnreadable = false, bool iconColorUnreadable = false)
    {
        _stored = stored;
        _protocol = protocol;
        // An unreadable flag only counts when the stored value is null; a value that was read wins
        // over the flag.
        OsWasUnreadable = osUnreadable && stored.Os is null;
        ColorWasUnreadable = iconColorUnreadable && stored.IconColor is null;
        IconWasUnreadable = iconUnreadable && stored.Icon is null;
        // Fallback chain: the stored system, then the protocol's system, then "linux". With no
        // stored Os and a protocol that yields null, the picker starts on "linux".
        SystemName = stored.Os ?? ConnectionMarkResolver.SystemOfProtocol(protocol) ?? "linux";
        // "none" means a cleared mark, so the icon picker starts on the first icon of the list and
        // with no colour.
        IconName = stored.Icon is not null and not "none" ? stored.Icon : ConnectionMarks.IconNames[0];
        ColorName = stored.Icon is not null and not "none" ? stored.IconColor : null;
        // An unreadable icon gives no mode, so Fields stays None until a Select call. Stored Icon
        // null with OsManual on and Os "debian" gives System; OsManual on with Os null falls to
        // Automatic.
        Mode = IconWasUnreadable ? null
            : stored.Icon is "none" ? MarkMode.Cleared
            : stored.Icon is null ? stored.OsManual && stored.Os is not null ? MarkMode.System : MarkMode.Automatic
            : MarkMode.Icon;
    }

    public bool IconWasUnreadable { get; }
    public bool OsWasUnreadable { get; }
    public bool ColorWasUnreadable { get; }
    public MarkMode? Mode { get; private set; }
    public string SystemName { get; private set; }
    public string IconName { get; private set; }
    public string? ColorName { get; private set; }

    public bool Touched => _touched;

    public void SelectMode(MarkMode mode) { _touched = true; Mode = mode; }

    public void SelectSystem(string os)
    {
        // Throws before any state changes, so a rejected name leaves mode and selection as they
        // were.
        if (!ConnectionMarks.IsOs(os)) throw new ArgumentException("Not a system of the list: " + os, nameof(os));
        _touched = true; SystemName = os; Mode = MarkMode.System;
    }

    public void SelectIcon(string icon)
    {
        if (!ConnectionMarks.IsIcon(icon) || icon == "none") throw new ArgumentException("Not one of the icons: " + icon, nameof(icon));
        _touched = true; IconName = icon; Mode = MarkMode.Icon;
    }

    public void SelectColor(string? color)
    {
        if (color is not null && !ConnectionMarks.IsColor(color))
            throw new ArgumentException("Not one of the colours: " + color, nameof(color));
        // Choosing a colour always switches to Icon mode, and keeps the current IconName.
        _touched = true; _colorChosen = true; ColorName = color; Mode = MarkMode.Icon;
    }

    /// <summary>Clears the stored system as well as the manual flag - clearing the flag alone
    /// would keep drawing the same icon, because automatic detection trusts the stored name
    /// first.</summary>
    public void DetectAgain() { _touched = true; _detectCleared = true; Mode = MarkMode.Automatic; }
    public bool CanDetectAgain => !_detectCleared && _stored.Os is not null;

    public ConnectionMarkValues Values
    {
        get
        {
            // When untouched or with no mode, the stored values pass through unchanged. Automatic
            // keeps the stored Os only if it was detected and not cleared. Icon keeps the stored
            // system fields. Cleared writes "none".
            var resolved = _touched && Mode is { } mode
                ? mode switch
                  {
                      MarkMode.Automatic => new ConnectionMarkValues(
                          _detectCleared || _stored.OsManual ? null : _stored.Os, false, null, null),
                      MarkMode.System    => new ConnectionMarkValues(SystemName, true, null, null),
                      MarkMode.Icon      => new ConnectionMarkValues(_stored.Os, _stored.OsManual, IconName, ColorName),
                      _                  => new ConnectionMarkValues(_stored.Os, _stored.OsManual, "none", null),
                  }
                : _stored;
            // Any field outside the mask keeps its stored value, so a field that could not be read
            // is never replaced by a guess.
            var fields = Fields;
            return new ConnectionMarkValues(
                fields.HasFlag(MarkFields.Os) ? resolved.Os : _stored.Os,
                fields.HasFlag(MarkFields.OsManual) ? resolved.OsManual : _stored.OsManual,
                fields.HasFlag(MarkFields.Icon) ? resolved.Icon : _stored.Icon,
                fields.HasFlag(MarkFields.IconColor) ? resolved.IconColor : _stored.IconColor);
        }
    }

    public MarkFields Fields
    {
        get
        {
            if (!_touched || Mode is null) return MarkFields.None;

            // Only Icon and Cleared modes skip Os and OsManual when the stored system was
            // unreadable. Automatic and System always write both, and always write Icon as well.
            var quad = OsWasUnreadable ? MarkFields.None : MarkFields.Os | MarkFields.OsManual;
            var colorBit = ColorWasUnreadable ? MarkFields.None : MarkFields.IconColor;
            return Mode switch
            {
                MarkMode.Automatic => MarkFields.Os | MarkFields.OsManual | MarkFields.Icon | colorBit,
                MarkMode.System => MarkFields.Os | MarkFields.OsManual | MarkFields.Icon | colorBit,
                MarkMode.Icon => quad | MarkFields.Icon
                    | (ColorWasUnreadable && !_colorChosen ? MarkFields.None : MarkFields.IconColor),
                _ => quad | MarkFields.Icon | colorBit,
            };
        }
    }

    public bool Changed
    {
        get
        {
            if (!_touched) return false;
            var fields = Fields;
            var draw = Values;
            // A written field that was unreadable counts as changed even when the new value equals
            // the stored null.
            return (fields.HasFlag(MarkFields.Os) && (draw.Os != _stored.Os || OsWasUnreadable))
                || (fields.HasFlag(MarkFields.OsManual) && draw.OsManual != _stored.OsManual)
                || (fields.HasFlag(MarkFields.Icon) && (draw.Icon != _stored.Icon || IconWasUnreadable))
                || (fields.HasFlag(MarkFields.IconColor) && (draw.IconColor != _stored.IconColor || ColorWasUnreadable));
        }
    }

    /// <summary>The system the marks tab names as automatic - null where the stored system
    /// could not be read.</summary>
    public string? AutomaticSystem
    {
        get
        {
            // When the unreadable system is also not being written, there is nothing trustworthy
            // to name.
            if (DrawOsUnreadable) return null;
            var os = _detectCleared || _stored.OsManual ? null : _stored.Os;
            return os ?? ConnectionMarkResolver.SystemOfProtocol(_protocol);
        }
    }

    public string? DrawOs => Values.Os;
    public string? DrawIcon => Values.Icon;
    public string? DrawColor => Values.IconColor;
    /// <summary>
    /// True while an unreadable stored system is left as it is, so the panel can show it as
    /// unknown.
    /// </summary>
    public bool DrawOsUnreadable => OsWasUnreadable && !Fields.HasFlag(MarkFields.Os);
    public bool DrawIconUnreadable => IconWasUnreadable && !Fields.HasFlag(MarkFields.Icon);
}
