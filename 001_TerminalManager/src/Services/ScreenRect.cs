namespace TerminalManager.Services;

/// <summary>
/// An integer screen rectangle, right and bottom exclusive; a value type with value equality.
/// </summary>
public readonly record struct ScreenRect(int Left, int Top, int Right, int Bottom)
{
    public int Width => Right - Left;
    public int Height => Bottom - Top;

    /// <summary>Whether <paramref name="p"/> lies inside (left and top edges included).</summary>
    public bool Contains(ScreenPoint p) => p.X >= Left && p.X < Right && p.Y >= Top && p.Y < Bottom;
}
