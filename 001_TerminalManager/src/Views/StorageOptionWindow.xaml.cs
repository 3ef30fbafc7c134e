namespace TerminalManager.Views;

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TerminalManager.Services;

/// <summary>
/// Hosts one storage option panel with a Continue button. The panel only
/// gathers input; this window owns the button, its busy state, and the
/// dialog result.
/// </summary>
public partial class StorageOptionWindow : Window
{
    readonly Func<Task<bool>> _finish;

    /// <param name="finish">
    /// Validates and acts on the panel, returning true only when the
    /// whole dialog succeeded.
    /// </param>
    public StorageOptionWindow(string title, UIElement body, Func<Task<bool>> finish)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        // The MaxHeight of 720 set in XAML, read before the monitor cap can change it.
        var designed = MaxHeight;
        MonitorWorkAreas.CapHeightToMonitor(this);
        MaxHeight = Math.Min(MaxHeight, designed);
        // Apply the cap again once the window handle exists, so the
        // designed maximum height still holds.
        SourceInitialized += (_, _) => MaxHeight = Math.Min(MaxHeight, designed);
        Title = title;
        Body.Content = body;
        _finish = finish;
    }

    /// <summary>
    /// The button stays disabled while finish runs so a second click or Enter can't start it twice.
    /// The finally block turns it back on even if finish throws or returns false, and returning
    /// false keeps the dialog open.
    /// </summary>
    private async void Continue_Click(object sender, RoutedEventArgs e)
    {
        ContinueButton.IsEnabled = false;
        try
        {
            if (await _finish())
            {
                DialogResult = true;
            }
        }
        finally
        {
            ContinueButton.IsEnabled = true;
        }
    }
}
