/*
 * Collects a reason, an optional or required ticket, a code and an acknowledgement for break-glass
 * access, sends them once through PamEmergencyFlow, and switches to the done panel only when the
 * server grants access. Every field change and every send goes through Recompute, which copies the
 * boxes into the PamEmergencyForm and derives the button states and problem line from it. While
 * _sending is set, the buttons stay off and closing is refused. Closing cancels the token the send
 * uses. After the dialog closes, the caller reads Granted, Uncertain and ConnectRequested.
 */
using System;
using System.Windows;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Views;

// "Use break-glass access". Two phases on one surface: the reason, the ticket
// and the code, then the outcome - connect now, or close and wait. The window
// stays until the server answers, so a granted break-glass is never closed
// over a session that was quietly refused.
public partial class PamEmergencyWindow : Window
{
    private readonly PamEmergencyForm _form;
    private readonly IPamBreakGlassApi _api;
    private readonly System.Threading.CancellationTokenSource _closing = new();
    /// <summary>
    /// Stays true until the constructor has built _form, so change events raised while the controls
    /// are set up return early instead of reading a form that is still null.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set by the first Use click and passed to ProblemLine, so problems are reported only once the
    /// user has tried to send.
    /// </summary>
    private bool _attempted;
    private bool _sending;

    // Carried out: which server account to connect to now.
    public event Action<Guid, Guid>? ConnectNow;

    public PamBreakGlassResult? Granted { get; private set; }

    /// <summary>The form closed while the answer was in doubt.</summary>
    public bool Uncertain { get; private set; }

    public bool ConnectRequested { get; private set; }

    public PamEmergencyWindow(IPamBreakGlassApi api, PamRequestableServer server,
        PamRequestableAccount account)
    {
        InitializeComponent();
        MonitorWorkAreas.CapHeightToMonitor(this);
        Icon = AppIcon.Default;
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _form = new PamEmergencyForm(server, account);

        WarningText.Text = PamEmergencyText.Warning(server.Name, account.Name, _form.Minutes);
        TicketPanel.Visibility = _form.TicketShown ? Visibility.Visible : Visibility.Collapsed;
        TicketLabel.Text = _form.TicketRequired
            ? LocalizationService.T("Ticket")
            : LocalizationService.T("Ticket (optional)");
        TicketHintText.Text = _form.TicketHint is null
            ? ""
            : LocalizationService.T("Format: {0}", _form.TicketHint);
        TicketHintText.Visibility = TicketHintText.Text.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;

        _loading = false;
        Recompute();

        // Nothing closes while an answer is pending.
        Closing += (_, e) => e.Cancel = _sending;
        // Emptying the code box on close keeps the entered code from lingering in the control
        // after the window is gone.
        Closed += (_, _) => { _closing.Cancel(); CodeBox.Text = ""; };
        Loaded += (_, _) => ReasonBox.Focus();
    }

    private void Field_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Changing an answer gives it another go.
        if (!_sending) _form.ClearRefusal();
        Recompute();
    }

    private void Recompute()
    {
        _form.Reason = ReasonBox.Text;
        _form.Ticket = TicketBox.Text;
        _form.Code = CodeBox.Text;
        _form.Understood = UnderstandBox.IsChecked == true;

        ReasonCounter.Text = _form.ReasonCounter;
        // Use is on only when no request is in flight and the form itself allows sending.
        UseButton.IsEnabled = !_sending && _form.CanSend;
        FormCancelButton.IsEnabled = !_sending;
        ProblemText.Text = _sending ? "" : _form.ProblemLine(_attempted);
    }

    private async void Use_Click(object sender, RoutedEventArgs e)
    {
        _attempted = true;
        Recompute();
        if (!_form.CanSend) return;

        _sending = true;
        _form.ClearRefusal();
        UseButton.IsEnabled = false;
        FormCancelButton.IsEnabled = false;
        ProblemText.Text = "";
        try
        {
            var result = await PamEmergencyFlow.UseAsync(_api, _form, _closing.Token);
            // A grant counts only when it comes with its result. An uncertain outcome sets
            // Uncertain instead. Any other outcome sets neither, and the window stays on the form.
            if (result.Granted && result.Grant is { } grant) Granted = grant;
            else if (result.Uncertain) Uncertain = true;

            // The code box is emptied after every answer, granted or not.
            CodeBox.Text = "";
            if (Granted is { } done) ShowDone(done);
        }
        catch (OperationCanceledException)
        {
            // Reached when _closing is cancelled during the await.
            Uncertain = true; // shut down while the answer was pending
        }
        catch (Exception ex)
        {
            AppLog.Write("pam", "emergency window: " + ex.GetType().Name);
            Uncertain = true;
            _form.Refuse(LocalizationService.T("Something went wrong. Please try again."));
        }
        finally
        {
            // _sending must be cleared before Recompute, or the buttons and problem line would
            // stay in their sending state.
            _sending = false;
            if (Granted is null) _form.Code = "";
            Recompute();
        }
    }

    private void ShowDone(PamBreakGlassResult grant)
    {
        FormPanel.Visibility = FormFooter.Visibility = Visibility.Collapsed;
        DonePanel.Visibility = DoneFooter.Visibility = Visibility.Visible;
        // The done text is built from the grant's end time and the current UTC time.
        DoneText.Text = PamEmergencyText.Done(grant.EndsAt, DateTimeOffset.UtcNow);
        ConnectNowButton.Focus();
    }

    private void ConnectNow_Click(object sender, RoutedEventArgs e)
    {
        ConnectRequested = true;
        ConnectNow?.Invoke(_form.Server.Id, _form.Account.Id);
        // ConnectNow handlers run before DialogResult is set, which closes the dialog, so
        // subscribers act while the window is still open.
        DialogResult = true;
    }
}
