using System.Windows;
using System.Windows.Controls;

namespace TerminalManager.Views;

/// <summary>
/// Keeps the window title centred in the caption without running under the menus on the left
/// or the window buttons on the right: its width is capped to what is left between them, and
/// it is hidden when too little is left to read.
/// </summary>
public static class CaptionTitleFit
{
    /// <summary>Narrower than this, the title is hidden rather than cut to a few letters.</summary>
    private const double MinReadable = 48;

    public static void Attach(TextBlock title, FrameworkElement menus, FrameworkElement buttons)
    {
        void Fit()
        {
            if (title.Parent is not FrameworkElement caption)
                return;
            var room = TitleRoom(caption.ActualWidth, menus.ActualWidth, buttons.ActualWidth);
            title.MaxWidth = Math.Max(0, room);
            title.Visibility = room < MinReadable ? Visibility.Hidden : Visibility.Visible;
        }
        title.Loaded += (_, _) => Fit();
        menus.SizeChanged += (_, _) => Fit();
        buttons.SizeChanged += (_, _) => Fit();
        title.SizeChanged += (_, e) => { if (e.WidthChanged) Fit(); };
        if (title.Parent is FrameworkElement parent)
            parent.SizeChanged += (_, _) => Fit();
    }

    /// <summary>
    /// The widest a centred title may be: twice the distance from the caption's centre to the
    /// nearer of the two side groups, less a small gap.
    /// </summary>
    internal static double TitleRoom(double captionWidth, double leftWidth, double rightWidth) =>
        captionWidth - 2 * Math.Max(leftWidth, rightWidth) - 16;
}
