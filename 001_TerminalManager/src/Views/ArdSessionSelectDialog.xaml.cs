using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using WelbeNo.Core;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Views
{
    /// <summary>
    /// Asks, when someone is already signed in at the Mac's console, how to
    /// get on the Mac: ask the person at the screen to share, or sign in as
    /// the app's User on a separate virtual screen. Shown as a small themed
    /// modal; the caller decides when to ask, this class only presents the
    /// choices.
    /// </summary>
    public partial class ArdSessionSelectDialog : Window
    {
        /// <summary>The chosen <see cref="SessionSelectChoice"/>.</summary>
        public SessionSelectChoice Choice { get; private set; } = SessionSelectChoice.Cancel;

        /// <param name="prompt">The session-select prompt from the Mac.</param>
        /// <param name="username">The app's User, as it will be sent.</param>
        /// <param name="intelMac">True when the Mac is an Intel Mac.</param>
        public ArdSessionSelectDialog(SessionSelectPrompt prompt, string username, bool intelMac = false)
        {
            // Both names go through DisplayName, so the console user and the app's User are shown
            // in one form in every text below.
            InitializeComponent();
            Icon = AppIcon.Default;
            var consoleUser = ArdSessionSelection.DisplayName(prompt.ConsoleUser);
            var appUser = ArdSessionSelection.DisplayName(username);
            Title = LocalizationService.T("Someone is using this Mac");
            TitleText.Text = LocalizationService.T("Someone is using this Mac");
            SubtitleText.Text = LocalizationService.T("{0} is signed in at this Mac.", consoleUser);
            ShareTitle.Text = LocalizationService.T("Ask {0} to share the screen", consoleUser);
            ShareHint.Text = LocalizationService.T("{0} sees a request on the Mac and has to allow it.", consoleUser);
            SeparateTitle.Text = LocalizationService.T("Log in separately as {0}", appUser);
            SeparateHint.Text = LocalizationService.T("Your own session on a virtual screen; {0} keeps working undisturbed.", consoleUser);
            CancelBtn.Content = LocalizationService.T("Cancel");
            ConnectBtn.Content = LocalizationService.T("Connect");
            // Offer only what the Mac said is possible right now.
            if (!prompt.Allows(SessionSelectChoice.AskToShare)) ShareCard.Visibility = Visibility.Collapsed;
            if (!prompt.Allows(SessionSelectChoice.SeparateSession)) SeparateCard.Visibility = Visibility.Collapsed;
            var separateOffered = SeparateCard.Visibility == Visibility.Visible;
            if (separateOffered && ShareCard.Visibility != Visibility.Visible)
                SeparateRadio.IsChecked = true;
            ConnectBtn.IsEnabled = ShareCard.Visibility == Visibility.Visible || separateOffered;
            UpdateSelection();
        }

        /// <summary>
        /// The whole card is clickable, not just the radio button. Setting IsChecked also raises
        /// Radio_Changed, so the selection is redrawn either way.
        /// </summary>
        private void ShareCard_Click(object sender, MouseButtonEventArgs e)
        {
            ShareRadio.IsChecked = true;
            UpdateSelection();
        }

        private void SeparateCard_Click(object sender, MouseButtonEventArgs e)
        {
            SeparateRadio.IsChecked = true;
            UpdateSelection();
        }

        private void Radio_Changed(object sender, RoutedEventArgs e) => UpdateSelection();

        /// <summary>
        /// The chosen card gets the primary brush and a 2-pixel border. The other card keeps the
        /// normal border brush at 1 pixel, so the chosen card stands out without the layout
        /// shifting much.
        /// </summary>
        private void UpdateSelection()
        {
            // ShareRadio is checked in the XAML, so Checked fires while InitializeComponent is
            // still running. SeparateCard may not be connected yet at that point.
            if (ShareCard == null || SeparateCard == null) return;
            var primary = (Brush)Application.Current.Resources["Brush.Primary"];
            var border = (Brush)Application.Current.Resources["Brush.Border"];
            ShareCard.BorderBrush = ShareRadio.IsChecked == true ? primary : border;
            ShareCard.BorderThickness = ShareRadio.IsChecked == true ? new Thickness(2) : new Thickness(1);
            SeparateCard.BorderBrush = SeparateRadio.IsChecked == true ? primary : border;
            SeparateCard.BorderThickness = SeparateRadio.IsChecked == true ? new Thickness(2) : new Thickness(1);
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            // Only an explicitly checked SeparateRadio gives SeparateSession. Every other state, including
            // neither radio checked, sends AskToShare.
            Choice = SeparateRadio.IsChecked == true ? SessionSelectChoice.SeparateSession : SessionSelectChoice.AskToShare;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // This also runs for Esc, since CancelBtn is IsCancel. Choice then stays Cancel with
            // DialogResult false.
            Choice = SessionSelectChoice.Cancel;
            DialogResult = false;
            Close();
        }
    }
}
