namespace TerminalManager.Views;

/// <summary>The sidebar's width limits.</summary>
public static class SidebarLayout
{
    /// <summary>A width kept between the sidebar's narrowest and widest.</summary>
    public static double Clamp(double width) =>
        double.IsNaN(width) ? MainWindow.SidebarDefaultWidth
        : Math.Clamp(width, MainWindow.SidebarMinWidth, MainWindow.SidebarMaxWidth);
}
