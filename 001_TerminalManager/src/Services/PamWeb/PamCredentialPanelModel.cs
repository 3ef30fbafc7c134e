/*
 * Holds the state behind a credential panel: the password is fetched only on demand through the
 * injected request function, shown for thirty seconds, and copied through IPamClipboard. Every
 * fetch goes through AskAsync, which sets Busy while it runs and drops the answer if the panel
 * closed meanwhile; reveal and copy start nothing while Busy or closed. A reveal counter lets Hide
 * void a fetch still in flight, and Close cancels pending requests, hides the password and clears
 * the clipboard only if it still holds this panel's write.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TerminalManager.Localization;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services.PamWeb;

public sealed class PamCredentialPanelModel : INotifyPropertyChanged
{
    public static readonly TimeSpan RevealFor = TimeSpan.FromSeconds(30);

    public const string Dots = "••••••••••";

    private const string Reveal = "reveal";
    private const string Copy = "copy";
    private const string PasswordField = "password";
    private const string UsernameField = "username";

    private readonly CancellationTokenSource _closed = new();
    /// <summary>
    /// Called with the action (reveal or copy), the field (password or username) and the panel's
    /// close token; the answer is disposable and is disposed by whichever code ends up holding it.
    /// </summary>
    private readonly Func<string, string, CancellationToken,
        Task<PamWebCredentialAnswer>> _request;
    private readonly IPamClipboard _clipboard;
    private readonly Func<TimeSpan, Action, IDisposable> _schedule;
    private IDisposable? _hideTimer;
    /// <summary>
    /// Clipboard sequence number read right after this panel's own write, or null when it has
    /// copied nothing or Close has already handled it.
    /// </summary>
    private uint? _ourClipboard;

    private string _password = "";
    private bool _revealed;
    private bool _busy;
    private string? _message;
    private bool _messageIsError;
    /// <summary>
    /// Bumped at the start of each reveal and by every Hide; a reveal applies its text only while
    /// its own number is still current.
    /// </summary>
    private int _revealGeneration;

    public PamCredentialPanelModel(
        string username,
        string accountName,
        Func<string, string, CancellationToken,
            Task<PamWebCredentialAnswer>> request,
        IPamClipboard clipboard,
        Func<TimeSpan, Action, IDisposable> schedule)
    {
        Username = username ?? "";
        AccountName = accountName ?? "";
        _request = request ?? throw new ArgumentNullException(nameof(request));
        _clipboard = clipboard
            ?? throw new ArgumentNullException(nameof(clipboard));
        _schedule = schedule
            ?? throw new ArgumentNullException(nameof(schedule));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Username { get; }
    public string AccountName { get; }
    public bool HasUsername => Username.Length > 0;

    public string Password => _password;

    public string PasswordShown => _revealed ? _password : Dots;

    public bool Revealed => _revealed;

    public bool Busy => _busy;

    public string? Message => _message;

    public bool MessageIsError => _messageIsError;

    public string AuditNote =>
        LocalizationService.T(
            "Showing or copying the password is recorded in the audit."
        );

    public bool IsClosed => _closed.IsCancellationRequested;

    public async Task ToggleRevealAsync()
    {
        if (_revealed)
        {
            Hide();
            return;
        }
        if (IsClosed || _busy) return;

        // Example: this reveal takes 5; if focus is lost before the answer arrives, Hide makes it
        // 6 and the text below is discarded.
        int generation = ++_revealGeneration;
        using var answer = await AskAsync(Reveal, PasswordField);
        if (answer is null || answer.Refused) return;

        string text = answer.TakeText();
        if (IsClosed || generation != _revealGeneration) return;

        _password = text;
        _revealed = true;
        _hideTimer?.Dispose();
        _hideTimer = _schedule(RevealFor, Hide);
        Changed(nameof(Password), nameof(PasswordShown), nameof(Revealed));
    }

    public void Hide()
    {
        // Dispose is not cancellation: a late answer must see that this reveal is dead.
        _revealGeneration++;
        _hideTimer?.Dispose();
        _hideTimer = null;

        // Already hidden and empty: returning here avoids raising change events for nothing.
        if (!_revealed && _password.Length == 0) return;
        _password = "";
        _revealed = false;
        Changed(nameof(Password), nameof(PasswordShown), nameof(Revealed));
    }

    public void FocusLost() => Hide();

    public Task CopyPasswordAsync() => CopyAsync(PasswordField);

    public Task CopyUsernameAsync() => CopyAsync(UsernameField);

    private async Task CopyAsync(string field)
    {
        if (IsClosed || _busy) return;
        using var answer = await AskAsync(Copy, field);
        // IsClosed is checked again so nothing is copied once Close has started.
        if (answer is null || answer.Refused || IsClosed) return;

        string text = answer.TakeText();
        try
        {
            _clipboard.SetExcluded(text);
            // Example: this reads 41; if the user then copies something else the number becomes
            // 42, and Close sees the mismatch and leaves the clipboard alone.
            _ourClipboard = _clipboard.Sequence;
            Say(
                LocalizationService.T(
                    "Copied. It is cleared from the clipboard when this tab closes."
                ),
                false
            );
        }
        catch (Exception ex) when (
            ex is COMException or ExternalException or InvalidOperationException
        )
        {
            // A clipboard failure clears any shown message instead of reporting one; other
            // exception types reach the caller.
            Say(null, false);
        }
    }

    private async Task<PamWebCredentialAnswer?> AskAsync(string action, string field)
    {
        _busy = true;
        Changed(nameof(Busy));
        try
        {
            var answer = await _request(action, field, _closed.Token);
            if (IsClosed)
            {
                // The caller gets null, so its using block cannot dispose this answer and it is
                // disposed here.
                answer.Dispose();
                return null;
            }
            if (answer.Refused) Say(answer.Sentence, true);
            return answer;
        }
        catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException)
        {
            // A request cancelled by Close, or one that throws InvalidOperationException, ends as
            // null, which callers treat like a refusal with no message.
            return null;
        }
        finally
        {
            _busy = false;
            Changed(nameof(Busy));
        }
    }

    public void Close()
    {
        if (IsClosed) return;
        // Cancelled first so a request still awaited in AskAsync comes back as null instead of
        // revealing or copying.
        _closed.Cancel();
        Hide();
        if (_ourClipboard is { } owned)
        {
            _ourClipboard = null;
            // Clipboard errors while clearing are ignored so Close always finishes.
            try
            {
                // Only our own write: never erase what the user copied since.
                if (_clipboard.Sequence == owned) _clipboard.Clear();
            }
            catch (Exception ex) when (
                ex is COMException
                    or ExternalException
                    or InvalidOperationException
            )
            {
            }
        }
    }

    private void Say(string? message, bool error)
    {
        _message = message;
        _messageIsError = error;
        Changed(nameof(Message), nameof(MessageIsError));
    }

    private void Changed(params string[] names)
    {
        foreach (var name in names)
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(name));
    }

    /// <summary>Never the secret.</summary>
    public override string ToString() => "PamCredentialPanelModel { Username = ***, Password = ***, Revealed = " + _revealed + " }";
}
