namespace TerminalManager.Controls;

/// <summary>
/// The placement rule of the stage card, split off from the card itself.
/// </summary>
internal static class ArdStageCardRules
{
    /// <summary>
    /// The card belongs on the screen when the picture is not shown, the viewer is not closing,
    /// and there is text to show.
    /// </summary>
    public static bool BelongsOnScreen(bool pictureShown, bool closing, bool hasText)
        => !pictureShown && !closing && hasText;
}
