using System.Diagnostics;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace TerminalManager;

/// <summary>The application: its start and the process-wide helpers the windows call.</summary>
public partial class App : Application
{
    private static bool _windowsFormsInitialized;

    /// <summary>Sets up Windows Forms once, before the first WinForms host or dialog is made.</summary>
    public static void EnsureWindowsFormsInitialized()
    {
        if (_windowsFormsInitialized)
        {
            return;
        }
        _windowsFormsInitialized = true;
        WinForms.Application.EnableVisualStyles();
        WinForms.Application.SetHighDpiMode(WinForms.HighDpiMode.PerMonitorV2);
    }

    /// <summary>Reports an unhandled failure to the trace listeners and the crash log.</summary>
    public static void LogCrash(string where, Exception ex)
    {
        Trace.TraceError($"{where}: {ex}");
        CaptureCrash(where, ex);
    }

    /// <summary>Writes the failure to the crash log (App.Log.cs).</summary>
    static partial void CaptureCrash(string where, Exception ex);
}
