/*
 * Shows an account's username and its password, hidden or revealed, from the model, and passes
 * each button click to the model. ApplyTexts fills the labels and the fixed fields at construction
 * and on each Loaded, then calls Refresh. Refresh redraws the password, the button states and the
 * message line whenever the model raises PropertyChanged. Schedule gives a one-shot dispatcher
 * timer whose returned handle cancels it, and NewClipboard lets tests replace the system
 * clipboard.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using TerminalManager.Localization;
using TerminalManager.Services.PamWeb;

namespace TerminalManager.Controls;

/// <summary>
/// The credentials of the account shown inside a PAM target tab, with reveal
/// and copy buttons.
/// </summary>
public partial class PamCredentialPanel : UserControl
{
    public PamCredentialPanel(PamCredentialPanelModel model)
    {
        // Model is set before InitializeComponent and ApplyTexts because both ApplyTexts and
        // Refresh read it.
        Model = model ?? throw new ArgumentNullException(nameof(model));
        InitializeComponent();
        Model.PropertyChanged += OnModelChanged;
        Loaded += (_, _) => ApplyTexts();
        ApplyTexts();
    }

    public PamCredentialPanelModel Model { get; }

    /// <summary>Replaces the system clipboard in tests.</summary>
    internal static IPamClipboard? ClipboardForTests;

    internal static IPamClipboard NewClipboard() => ClipboardForTests ?? new PamClipboard();

    /// <summary>Runs an action once on the dispatcher after a delay; disposing cancels it.</summary>
    internal static IDisposable Schedule(Dispatcher dispatcher, TimeSpan after, Action run)
    {
        var timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher)
        {
            Interval = after
        };
        timer.Tick += (_, _) =>
        {
            // The timer is stopped before the action runs so it fires once instead of every
            // Interval.
            timer.Stop();
            run();
        };
        timer.Start();
        // Disposing after the tick has run only stops a timer that is already stopped.
        return new Stop(timer);
    }

    private sealed class Stop : IDisposable
    {
        private readonly DispatcherTimer _timer;
        public Stop(DispatcherTimer timer) => _timer = timer;
        public void Dispose() => _timer.Stop();
    }

    internal void ApplyTexts()
    {
        TitleText.Text = LocalizationService.T("Account");
        AccountText.Text = Model.AccountName;
        // An empty account name collapses the line rather than leaving a blank row.
        AccountText.Visibility = Model.AccountName.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        UsernameLabel.Text = LocalizationService.T("Username");
        PasswordLabel.Text = LocalizationService.T("Password");
        CopyUsernameBtn.ToolTip = LocalizationService.T("Copy username");
        CopyPasswordBtn.ToolTip = LocalizationService.T("Copy password");
        AuditText.Text = Model.AuditNote;
        UsernameText.Text = Model.Username;
        UsernameRow.IsEnabled = Model.HasUsername;
        Refresh();
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The model may raise PropertyChanged off the UI thread, and controls may only be touched
        // on their dispatcher, so such calls are queued there.
        if (Dispatcher.CheckAccess())
            Refresh();
        else
            Dispatcher.BeginInvoke(Refresh);
    }

    private void Refresh()
    {
        PasswordText.Text = Model.PasswordShown;
        EyeBtn.ToolTip = LocalizationService.T(
            Model.Revealed ? "Hide password" : "Show password");
        // The icon is a path; without a name Narrator says nothing at all.
        AutomationProperties.SetName(EyeBtn, (string)EyeBtn.ToolTip);
        AutomationProperties.SetName(CopyPasswordBtn, LocalizationService.T("Copy password"));
        AutomationProperties.SetName(CopyUsernameBtn, LocalizationService.T("Copy username"));
        // While the model is busy or closed, all three buttons are disabled. Copy username also
        // needs a username.
        bool busy = Model.Busy || Model.IsClosed;
        EyeBtn.IsEnabled = !busy;
        CopyPasswordBtn.IsEnabled = !busy;
        CopyUsernameBtn.IsEnabled = !busy && Model.HasUsername;
        // With no message, the line is cleared and hidden, and the brush is left as it was.
        if (string.IsNullOrEmpty(Model.Message))
        {
            MessageText.Visibility = Visibility.Collapsed;
            MessageText.Text = "";
            return;
        }
        MessageText.Text = Model.Message;
        // A resource reference keeps the brush in step if the resource changes later.
        MessageText.SetResourceReference(TextBlock.ForegroundProperty,
            Model.MessageIsError ? "Brush.Danger" : "Brush.TextMuted");
        MessageText.Visibility = Visibility.Visible;
    }

    private void Eye_Click(object sender, RoutedEventArgs e) => Model.ToggleRevealAsync();

    private void CopyPassword_Click(object sender, RoutedEventArgs e) => Model.CopyPasswordAsync();

    private void CopyUsername_Click(object sender, RoutedEventArgs e) => Model.CopyUsernameAsync();
}
