namespace TerminalManager.Controls;

/// <summary>What a connecting placeholder does when its delay has passed.</summary>
public enum PlaceholderStep
{
    /// <summary>Shows its "Connecting..." tab.</summary>
    Show,
    /// <summary>Waits another round (a question is open).</summary>
    Wait,
    /// <summary>Stops: the dial ended or made its tab, so no placeholder is needed.</summary>
    Stop,
}
