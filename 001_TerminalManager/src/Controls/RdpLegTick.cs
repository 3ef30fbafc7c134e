namespace TerminalManager.Controls;

/// <summary>What one delivered frame is to the leg that delivered it.</summary>
internal enum RdpLegTick
{
    /// <summary>The first frame of a new leg.</summary>
    Leg,
    /// <summary>A frame of the same leg at another size.</summary>
    Resized,
    /// <summary>A frame of the same leg at the same size.</summary>
    Same,
}
