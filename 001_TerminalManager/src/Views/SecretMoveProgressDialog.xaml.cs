namespace TerminalManager.Views;

using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using TerminalManager.Localization;
using TerminalManager.Services;

/// <summary>
/// Shown while stored passwords move under the master password. It cannot be closed until
/// <see cref="Finish"/> is called, and stays cloaked for <see cref="Delay"/> so a quick move never flashes it up.
/// </summary>
public partial class SecretMoveProgressDialog : Window
{
    /// <summary>
    /// Long enough that a move finishing sooner never shows the dialog at all; the timer is only
    /// started on Loaded, so the wait counts from loading, not from construction.
    /// </summary>
    internal static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(400);

    private readonly DispatcherTimer _timer = new() { Interval = Delay };
    private bool _finished;

    public SecretMoveProgressDialog(string? text = null)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        Title = LocalizationService.T("Master password");
        ProgressText.Text = text ?? LocalizationService.T("Moving passwords under the master password...");
        // alt+F4, a stray close -- none of it should end the move. only Finish() does.
        Closing += Refuse_Closing;
        // The cloak lifts only once Delay has passed after loading.
        Loaded += (_, _) => { _timer.Tick += (_, _) => { _timer.Stop(); WindowCloak.Release(this); }; _timer.Start(); };
    }

    /// <summary>
    /// Cloaks the window as soon as it has a handle, so it stays hidden until <see cref="Delay"/> has passed.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        WindowCloak.Hold(this);
    }

    /// <summary>True until <see cref="Finish"/> has been called.</summary>
    internal bool Working => !_finished;

    /// <summary>Ends the wait and closes the dialog.</summary>
    public void Finish()
    {
        // Set before Close() so Refuse_Closing lets this close through; with the order reversed
        // the dialog would cancel its own close.
        _finished = true;
        // Stops a pending tick, so the cloak is not released on a window that is already closing.
        _timer.Stop();
        Close();
    }

    private void Refuse_Closing(object sender, CancelEventArgs e)
    {
        // Any close before Finish is cancelled, whatever its source; after Finish every close goes
        // through.
        if (!_finished) e.Cancel = true;
    }
}
