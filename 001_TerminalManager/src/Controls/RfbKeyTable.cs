namespace TerminalManager.Controls;

/// <summary>
/// The keysyms a remote expects for the modifier keys. A Mac takes Win as Command and Alt as
/// Option (the keysyms <see cref="ArdKeyMapper"/> sends); an X11 server takes them as Super and Alt.
/// </summary>
internal sealed class RfbKeyTable
{
    private readonly Dictionary<uint, uint> _map;

    private RfbKeyTable(Dictionary<uint, uint> map) => _map = map;

    /// <summary>The Mac's own keysyms, unchanged.</summary>
    public static RfbKeyTable Apple { get; } = new([]);

    /// <summary>Win as Super_L/Super_R and Alt as Alt_L/Alt_R.</summary>
    public static RfbKeyTable X11 { get; } = new(new Dictionary<uint, uint>
    {
        [ArdKeyMapper.CommandLeft] = 0xFFEB,
        [ArdKeyMapper.CommandRight] = 0xFFEC,
        [ArdKeyMapper.OptionLeft] = 0xFFE9,
        [ArdKeyMapper.OptionRight] = 0xFFEA,
    });

    public uint Map(uint keysym) => _map.TryGetValue(keysym, out var mapped) ? mapped : keysym;
}
