using System.ComponentModel;

namespace TerminalManager.Controls;

/// <summary>
/// One cell of a <see cref="ChoiceGrid"/>: an icon (<see cref="Glyph"/>), a colour swatch
/// (<see cref="SwatchKey"/>) or a plain label, identified by <see cref="Key"/>.
/// </summary>
public sealed class MarkChoice : INotifyPropertyChanged
{
    private string? _tintKey;

    /// <summary>The stored value this cell stands for; "" for "none".</summary>
    public string Key { get; init; } = "";

    /// <summary>The name read out and shown as the tooltip.</summary>
    public string Label { get; init; } = "";

    /// <summary>Icon resource name (without "Icon."), or null for a swatch or text cell.</summary>
    public string? Glyph { get; init; }

    /// <summary>Brush key of the colour swatch, or null.</summary>
    public string? SwatchKey { get; init; }

    /// <summary>Brush key the icon is drawn in; null draws it in the text colour.</summary>
    public string? TintKey
    {
        get => _tintKey;
        set
        {
            if (_tintKey == value) return;
            _tintKey = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TintKey)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
