using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Views;

// The requester's own access requests, the actions open to them, and the
// reviewers' comments on each. Nothing here touches a vault file or a
// directory: releasing or cancelling asks the server, whose audit names the
// account holder, not the OS principal the gateway happens to call itself.
public partial class PamMyRequestsWindow : Window
{
    private readonly IPamRequestApi _api;
    private readonly CancellationTokenSource _closing = new();
    private bool _busy;

    // True once an action changed one of the caller's requests, so the main
    // window refreshes its own load of the queue afterwards.
    public bool Changed { get; private set; }

    // Any change the server confirmed, whether it made this window busy or not,
    // so the caller's main window reconciles with the server.
    public event Action? Touched;

    public PamMyRequestsWindow(IPamRequestApi api)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        _api = api;
        HintText.Text = LocalizationService.T(
            "Your requests, newest first. A running access can be given back or extended.");
        Closed += (_, _) => _closing.Cancel();
        Loaded += async (_, _) => await LoadAsync();
    }

    private PamMyRequestRow? Selected => RequestsGrid.SelectedItem as PamMyRequestRow;

    private async System.Threading.Tasks.Task LoadAsync()
    {
        // Remembered by id because the rows are rebuilt, so the same request stays selected after
        // a refresh.
        var keep = Selected?.Info.Id;
        try
        {
            var infos = await _api.ListAsync(_closing.Token);
            var now = DateTimeOffset.UtcNow;
            var rows = infos.Select(r => PamMyRequestRow.From(r, now)).ToList();
            RequestsGrid.ItemsSource = rows;
            // Falls back to the first row when the kept request is gone; null when the list is
            // empty.
            RequestsGrid.SelectedItem = rows.FirstOrDefault(r => r.Info.Id == keep) ?? rows.FirstOrDefault();
            if (rows.Count == 0)
                DetailText.Text = LocalizationService.T(
                    "You have no access requests yet. Ask for access from the On request list.");
        }
        catch (OperationCanceledException) { return; }
        catch (PamApiException ex) { DetailText.Text = ex.Message; }
        // Runs after a failed load too, so the buttons follow whatever row is still selected.
        UpdateButtons();
    }

    private async void RequestsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateButtons();
        var row = Selected;
        if (row is null) return;
        // The listing carries each request's state; the detail view carries
        // the reviewers' comments.
        DetailText.Text = Details(row.Info);
        try
        {
            var full = await _api.GetAsync(row.Info.Id, _closing.Token);
            // The user may have moved on while the fetch ran; a late answer must not overwrite
            // another request's detail.
            if (Selected?.Info.Id == row.Info.Id) DetailText.Text = Details(full);
        }
        catch (OperationCanceledException) { }
        catch (PamApiException) { }
    }

    private static string Details(PamRequestInfo info)
    {
        var lines = new List<string>
        {
            LocalizationService.T("Reason: {0}", info.Reason)
        };
        if (!string.IsNullOrWhiteSpace(info.Ticket))
            lines.Add(LocalizationService.T("Ticket: {0}", info.Ticket));
        lines.Add(LocalizationService.T("Rule: {0}.", info.Template));
        // Any decision other than "approve", in any letter case, is shown as denied.
        if (info.Reviews is { Count: > 0 } reviews)
            foreach (var r in reviews)
                lines.Add(r.Reviewer + ": " +
                          (string.Equals(r.Decision, "approve", StringComparison.OrdinalIgnoreCase)
                              ? LocalizationService.T("approved")
                              : LocalizationService.T("denied")) +
                          (string.IsNullOrWhiteSpace(r.Comment) ? "" : " - " + r.Comment));
        return string.Join("\n", lines);
    }

    private void UpdateButtons()
    {
        var row = Selected;
        ReleaseButton.IsEnabled = !_busy && row is not null && row.CanRelease;
        ExtendButton.IsEnabled = !_busy && row is not null && row.CanExtend;
        CancelButton.IsEnabled = !_busy && row is not null && row.CanCancel;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void Release_Click(object sender, RoutedEventArgs e)
    {
        var row = Selected;
        // Re-checked because the selection or state may have changed since the buttons were last
        // updated.
        if (row is null || !row.CanRelease) return;
        if (AppDialog.Show(LocalizationService.T(
                "Give this access back now? Sessions running on it end."),
                LocalizationService.T("Release"), MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await ActAsync(() => PamRequestActions.ReleaseAsync(_api, row.Info.Id, _closing.Token));
    }

    private async void CancelRequest_Click(object sender, RoutedEventArgs e)
    {
        var row = Selected;
        if (row is null || !row.CanCancel) return;
        await ActAsync(() => PamRequestActions.CancelAsync(_api, row.Info.Id, _closing.Token));
    }

    private async System.Threading.Tasks.Task ActAsync(Func<System.Threading.Tasks.Task<PamActionResult>> act)
    {
        _busy = true;
        UpdateButtons();
        try
        {
            var result = await act();
            // A refusal is shown but still counts as a change, since the server's state may differ
            // from the list.
            if (!result.Done)
                AppDialog.Show(result.Message ?? "", LocalizationService.T("PAM Gateway"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            Changed = true;
            Touched?.Invoke();
        }
        catch (OperationCanceledException) { return; }
        finally { _busy = false; }
        await LoadAsync();
    }

    private async void Extend_Click(object sender, RoutedEventArgs e)
    {
        var row = Selected;
        if (row is null || !row.CanExtend) return;
        // Extend another access is the request window with the box already
        // filled in: a fresh request for the same account and rule, naming the
        // request it extends. The one that was running runs out first.
        PamRequestableServer? target = null;
        try
        {
            var all = await _api.RequestableAsync(_closing.Token);
            var server = all.Servers.FirstOrDefault(s => s.Id == row.Info.ServerId);
            var account = server?.Accounts.FirstOrDefault(a => a.Id == row.Info.AccountId);
            // Only the account being extended is offered, so the request window cannot switch to
            // another account on the server.
            if (account is not null)
                target = server! with { Accounts = new[] { account } };
        }
        catch (OperationCanceledException) { return; }
        catch (PamApiException ex)
        {
            AppDialog.Show(ex.Message, LocalizationService.T("PAM Gateway"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The account is no longer requestable, or the server no longer lists it.
        if (target is null)
        {
            AppDialog.Show(LocalizationService.T(
                    "No rule offers you access to this server account by request."),
                LocalizationService.T("PAM Gateway"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var win = new PamRequestAccessWindow(_api, target, row.Info.AccountId, extends: row.Info.Id)
        {
            Owner = this
        };
        win.ShowDialog();
        // Only a filed extension counts as a change; the list is reloaded either way.
        if (win.Filed) { Changed = true; Touched?.Invoke(); }
        await LoadAsync();
    }
}
