/*
 * Asks for a second-factor code and runs one sign-in round per submission, either for the cloud
 * account or for a PAM gateway. TwoFactorCodeAttempt holds the round and a classifier that maps a
 * failure to a CodeRefusal, and it reports the outcome as flags. TwoFactorCodeWindow reads those
 * flags to set its buttons, its error text and its console button. The two static entry points
 * build a window, show it modally and return a result only when the dialog ends with DialogResult
 * true.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Views
{
    /// <summary>
    /// OfferConsole defaults to false, so a classifier has to ask for the console button
    /// explicitly.
    /// </summary>
    public readonly record struct CodeRefusal(
        CodeRefusalKind Kind,
        string Message,
        bool OfferConsole = false);

    // The window only asks and shows; everything it asks is here.
    internal sealed class TwoFactorCodeAttempt
    {
        private readonly Func<string, Task> _round;
        private readonly Func<Exception, CodeRefusal> _classify;

        internal const string TooManyAttempts = "Too many attempts. Wait a few minutes and try again.";

        public TwoFactorCodeAttempt(Func<string, Task<LoginResult>> signIn)
        {
            // Only this constructor records a LoginResult; with the other one, Result stays null.
            _round = async code => Result = await signIn(code);
            _classify = CloudRefusal;
        }

        public TwoFactorCodeAttempt(Func<string, Task> round, Func<Exception, CodeRefusal> classify)
        {
            _round = round;
            _classify = classify;
        }

        public LoginResult? Result { get; private set; }
        public string? Message { get; private set; }
        /// <summary>True when the refusal is about the code itself, so the code
        /// in the window is no good any more.</summary>
        public bool ClearCode { get; private set; }
        /// <summary>True when further tries are pointless: the window stops
        /// accepting codes and says so.</summary>
        public bool Blocked { get; private set; }
        /// <summary>True when the refusal suggests the console as the way in.</summary>
        public bool OfferConsole { get; private set; }
        public bool Busy { get; private set; }

        /// <summary>
        /// The checks run in order. An invalid code becomes WrongCode with the client's message, a
        /// rate limit becomes Blocked, and anything else becomes Failed with the message in a
        /// localized format. None of the three offers the console.
        /// </summary>
        private static CodeRefusal CloudRefusal(Exception ex) => BraromexCloudAccountClient.IsInvalidTwoFactorCode(ex)
            ? new CodeRefusal(CodeRefusalKind.WrongCode, ex.Message)
            : BraromexCloudAccountClient.IsRateLimited(ex)
                ? new CodeRefusal(CodeRefusalKind.Blocked,
                    CloudSignInRefusal.RateLimited(ex))
                : new CodeRefusal(CodeRefusalKind.Failed,
                    LocalizationService.T("BURSUcloud sign-in failed: {0}", ex.Message));

        public async Task<bool> SubmitAsync(string code)
        {
            // A rejected call returns false without touching Message or the flags, so the window
            // keeps showing the previous refusal.
            if (Busy || Blocked || string.IsNullOrWhiteSpace(code)) return false;
            Message = null;
            ClearCode = false;
            OfferConsole = false;
            // Busy is set before the first await, so a caller that has not yet awaited the
            // returned task already sees it true.
            Busy = true;
            try
            {
                await _round(code);
                return true;
            }
            catch (Exception ex)
            {
                var refusal = _classify(ex);
                Message = refusal.Message;
                ClearCode = refusal.Kind == CodeRefusalKind.WrongCode;
                OfferConsole = refusal.OfferConsole;
                // Blocked is set only here. Once it is true, the guard above returns early for
                // every later call, so it stays true for the life of the attempt.
                Blocked = refusal.Kind == CodeRefusalKind.Blocked;
                return false;
            }
            finally
            {
                Busy = false;
            }
        }
    }

    // What a blocked account is told.
    internal static class CloudSignInRefusal
    {
        /// <summary>
        /// A rate limit that carries a retry-after keeps the client's own message; any other rate
        /// limit gets the fixed text.
        /// </summary>
        internal static string RateLimited(Exception ex) => BraromexCloudAccountClient.IsRateLimitedWithRetryAfter(ex)
            ? ex.Message
            : LocalizationService.T("Too many attempts. Wait a few minutes and try again.");

        /// <summary>
        /// A rate limit gets the RateLimited text; any other failure is formatted with failedFormat
        /// and the exception message.
        /// </summary>
        internal static string Text(Exception ex, string failedFormat) => BraromexCloudAccountClient.IsRateLimited(ex)
            ? RateLimited(ex)
            : LocalizationService.T(failedFormat, ex.Message);
    }

    public partial class TwoFactorCodeWindow : Window
    {
        private readonly TwoFactorCodeAttempt _attempt;
        // Where the console is for this gateway, when there is one; the button
        // is hidden without it rather than pointing at nothing.
        private readonly Uri? _consoleUri;
        public LoginResult? Result => _attempt.Result;

        public TwoFactorCodeWindow(Func<string, Task<LoginResult>> signInWithCode)
        {
            InitializeComponent();
            Icon = AppIcon.Default;
            _attempt = new TwoFactorCodeAttempt(signInWithCode);
            Loaded += (_, _) => CodeBox.Focus();
        }

        /// <summary>For a sign-in round whose refusals the caller classifies,
        /// with an optional console to offer.</summary>
        public TwoFactorCodeWindow(Func<string, Task> round, Func<Exception, CodeRefusal> classify, Uri? consoleUri = null)
        {
            InitializeComponent();
            Icon = AppIcon.Default;
            _attempt = new TwoFactorCodeAttempt(round, classify);
            _consoleUri = consoleUri;
            Loaded += (_, _) => CodeBox.Focus();
        }

        /// <summary>
        /// The second round of a PAM sign-in: asks for the code and returns the
        /// session once the gateway accepts it.
        /// </summary>
        public static Task<PamGatewaySession?> ContinuePamSignInAsync(
            Window? owner, PamSignIn signIn, PamGatewayAddress address)
        {
            var window = new TwoFactorCodeWindow(
                code => signIn.SubmitCodeAsync(code),
                PamCodeRefusal.For(signIn),
                address.BaseUri) { Owner = owner };
            window.Title = LocalizationService.T("PAM Gateway");
            window.GatewayText.Text = $"{LocalizationService.T("PAM Gateway")} · {address}";
            if (signIn.ViaKerberos)
            {
                window.GatewayText.Text = LocalizationService.T("Signed in as {0}", signIn.Login)
                    + "\n" + window.GatewayText.Text;
            }
            window.GatewayText.Visibility = Visibility.Visible;
            // ShowDialog blocks until the window closes, so the returned task is already complete,
            // and the session is read only after the code was accepted.
            return Task.FromResult(window.ShowDialog() == true ? signIn.Session : null);
        }

        private void OpenConsole_Click(object sender, RoutedEventArgs e)
        {
            if (_consoleUri != null) PamConsole.Open(_consoleUri);
        }

        public static async Task<LoginResult?> ContinueSignInAsync(Window? owner, string email, string password)
        {
            // The stored verifier for this email is dropped on a worker thread before the window
            // is shown.
            await Task.Run(() => OfflineCacheStore.ForgetProgramUserVerifier(email));
            var client = new BraromexCloudAccountClient(SettingsService.Load().BraromexCloudPortalUrl);
            var window = new TwoFactorCodeWindow(code => client.LoginAsync(email, password, code)) { Owner = owner };
            return window.ShowDialog() == true ? window.Result : null;
        }

        private void CodeBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateButtons();

        private void UpdateButtons()
        {
            // Sign-in needs non-blank text and an attempt that is neither busy nor blocked; Cancel
            // is disabled only while a round runs.
            SignInButton.IsEnabled = !_attempt.Busy && !_attempt.Blocked && !string.IsNullOrWhiteSpace(CodeBox.Text);
            CancelButton.IsEnabled = !_attempt.Busy;
            CodeBox.IsEnabled = !_attempt.Busy && !_attempt.Blocked;
        }

        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            if (_attempt.Busy || _attempt.Blocked) return;
            ErrorText.Visibility = Visibility.Collapsed;
            var code = CodeBox.Text;
            // The task is started but not yet awaited. SubmitAsync has already set Busy, so the
            // UpdateButtons call below disables the buttons and the box for the whole round.
            var success = _attempt.SubmitAsync(code);
            UpdateButtons();
            Cursor = Cursors.Wait;
            bool succeeded;
            try
            {
                succeeded = await success;
            }
            finally
            {
                Cursor = null;
            }
            if (succeeded)
            {
                DialogResult = true;
                return;
            }

            // Only a WrongCode refusal empties the box; Clear raises TextChanged, which recomputes
            // the buttons.
            if (_attempt.ClearCode) CodeBox.Clear();
            if (_attempt.Message != null)
            {
                ErrorText.Text = _attempt.Message;
                ErrorText.Visibility = Visibility.Visible;
            }
            // The button needs both a refusal that offers the console and a console address for
            // this window.
            OpenConsoleButton.Visibility = _attempt.OfferConsole && _consoleUri != null
                ? Visibility.Visible : Visibility.Collapsed;
            UpdateButtons();
            if (CodeBox.IsEnabled) CodeBox.Focus();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The window cannot be closed while a round is still running, unless the dialog has
            // already succeeded.
            if (_attempt.Busy && DialogResult != true)
            {
                e.Cancel = true;
                return;
            }

            base.OnClosing(e);
        }
    }
}
