namespace TerminalManager.Controls;

/// <summary>
/// When a dial shows its "Connecting..." placeholder tab, and how a new tab's content is covered
/// while it connects.
/// </summary>
public static class ConnectingCardRules
{
    /// <summary>A dial quicker than this never shows a placeholder.</summary>
    public static readonly TimeSpan PlaceholderDelay = TimeSpan.FromMilliseconds(700);

    /// <summary>
    /// The delay passed: a dial that made its tab, closed or is no longer listed needs no
    /// placeholder; while a modal question is open it waits; otherwise it shows.
    /// </summary>
    public static PlaceholderStep OnDelay(bool taken, bool closed, bool listed, bool modal)
    {
        if (taken || closed || !listed)
            return PlaceholderStep.Stop;
        return modal ? PlaceholderStep.Wait : PlaceholderStep.Show;
    }

    /// <summary>
    /// A question the dial asked is answered: the placeholder's delay starts again when it was
    /// still pending, the dial is still running and listed, and it is not an automatic attempt
    /// (whose placeholder never shows).
    /// </summary>
    public static bool AfterQuestion(bool pending, bool taken, bool closed, bool listed, bool automatic) =>
        pending && !taken && !closed && listed && !automatic;

    /// <summary>
    /// The cover for a tab whose content is of <paramref name="contentType"/>: content drawn by a
    /// native window (the Remote Desktop controls, the browser, Apple screen sharing, the
    /// browser-drawn terminal) is hidden under the card; other content gets the card over it.
    /// </summary>
    public static ConnectingCover For(Type contentType)
    {
        if (typeof(RdpControl).IsAssignableFrom(contentType) || typeof(RenlaNiaControl).IsAssignableFrom(contentType)
            || typeof(WebTabControl).IsAssignableFrom(contentType) || typeof(ArdControl).IsAssignableFrom(contentType)
            || typeof(TerminalControl).IsAssignableFrom(contentType))
            return ConnectingCover.CardOverHiddenNative;
        return ConnectingCover.Card;
    }
}
