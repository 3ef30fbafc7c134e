using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TerminalManager;

/// <summary>The program's window icon, drawn once and shared by every window.</summary>
public static class AppIcon
{
    private static ImageSource? _default;

    /// <summary>
    /// A 32-pixel picture of a terminal prompt on the accent colour; frozen, so any window may
    /// use it.
    /// </summary>
    public static ImageSource Default => _default ??= Draw();

    private static ImageSource Draw()
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var accent = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB));
            dc.DrawRoundedRectangle(accent, null, new System.Windows.Rect(0, 0, 32, 32), 7, 7);
            var pen = new Pen(Brushes.White, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            var prompt = new StreamGeometry();
            using (var g = prompt.Open())
            {
                g.BeginFigure(new System.Windows.Point(8, 10), false, false);
                g.LineTo(new System.Windows.Point(14, 16), true, false);
                g.LineTo(new System.Windows.Point(8, 22), true, false);
            }
            dc.DrawGeometry(null, pen, prompt);
            dc.DrawLine(pen, new System.Windows.Point(17, 22), new System.Windows.Point(24, 22));
        }
        var bitmap = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}
