/*
 * Shows a modal confirmation for moving an item in the sidebar tree and returns the choice through
 * DialogResult. The constructor fills the text from a TreeMoveInfo and reveals each optional line
 * only when its value is present. Once the window has loaded, the access change is fetched through
 * the info's optional delegate. A flag set on Closed stops a late answer from writing to the
 * window.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TerminalManager.Localization;
using TerminalManager.Services.SidebarTree;

namespace TerminalManager.Views
{
    public partial class TreeMoveDialog : Window
    {
        /// <summary>
        /// Computes who gains or loses access; when null, the access panel is never shown.
        /// </summary>
        private readonly Func<Task<TreeMoveAccess.Result>>? _access;
        private bool _closed;

        public TreeMoveDialog(TreeMoveInfo info)
        {
            InitializeComponent();
            Icon = AppIcon.Default;
            _access = info.Access;

            // Only the caption and folder note go through the localizer; the other values are
            // shown as given.
            Title = LocalizationService.T(info.Caption);
            CaptionText.Text = LocalizationService.T(info.Caption);
            NameText.Text = info.Name;
            if (!string.IsNullOrEmpty(info.Detail))
            {
                DetailText.Text = info.Detail;
                DetailText.Visibility = Visibility.Visible;
            }
            FromText.Text = info.From;
            ToText.Text = info.To;
            PositionText.Text = info.Position;
            // Inside is shown whenever it is non-null, even when empty, while Detail and Warning
            // need non-empty text.
            if (info.Inside != null)
            {
                InsideText.Text = info.Inside;
                InsideLabel.Visibility = InsideText.Visibility = Visibility.Visible;
            }
            if (info.FolderNote != null)
            {
                FolderNote.Text = LocalizationService.T(info.FolderNote);
                FolderNote.Visibility = Visibility.Visible;
            }
            if (!string.IsNullOrEmpty(info.Warning))
            {
                WarningText.Text = info.Warning;
                WarningPanel.Visibility = Visibility.Visible;
            }

            // Fetching access on Loaded rather than in the constructor lets the window appear
            // before the answer arrives.
            Loaded += async (_, _) => await LoadAccessAsync();
            Closed += (_, _) => _closed = true;
        }

        // The access the move changes. The dialog comes up at once without it
        // and says "checking" until the answer arrives; a move that could not
        // be computed leaves the panel without the factual lines, but keeps
        // the warning, which is what matters then.
        private async Task LoadAccessAsync()
        {
            if (_access == null) return;
            AccessPanel.Visibility = Visibility.Visible;
            AccessGain.Text = LocalizationService.T("Checking access...");
            TreeMoveAccess.Result? access;
            try
            {
                access = await _access();
            }
            catch (Exception ex)
            {
                // The failure text replaces the "checking" line, but only while the window is
                // still open.
                if (!_closed) AccessGain.Text = LocalizationService.T("Could not check access: {0}", LocalizationService.T(ex.Message));
                return;
            }
            if (_closed) return;
            if (access == null)
            {
                AccessPanel.Visibility = Visibility.Collapsed;
                return;
            }
            if (access.Gain.Count == 0 && access.Lose.Count == 0)
            {
                AccessGain.Text = LocalizationService.T("Nobody's access changes.");
                return;
            }
            // With only a gain, AccessLose stays hidden. With only a loss, AccessGain is collapsed
            // and the lose line gets no margin. With both, the lose line sits 3 units below the
            // gain line.
            AccessGain.Text = access.Gain.Count > 0
                ? LocalizationService.T("Will gain access: {0}", string.Join(", ", access.Gain)) : "";
            AccessGain.Visibility = access.Gain.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (access.Lose.Count > 0)
            {
                AccessLose.Text = LocalizationService.T("Will lose access: {0}", string.Join(", ", access.Lose));
                AccessLose.Visibility = Visibility.Visible;
                AccessLose.Margin = access.Gain.Count > 0
                    ? new Thickness(0, 3, 0, 0) : new Thickness(0);
            }
        }

        /// <summary>
        /// Setting DialogResult closes the modal window, and ShowDialog returns that value.
        /// </summary>
        private void Move_Click(object sender, RoutedEventArgs e) => DialogResult = true;
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
