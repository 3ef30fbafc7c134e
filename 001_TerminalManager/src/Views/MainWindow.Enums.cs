/*
 * Declares three nested enums of the main window for save rounds, sync stripe actions and tab
 * connection states.
 */
using System.Windows;

namespace TerminalManager.Views
{
    public partial class MainWindow : Window
    {
        private enum SaveRound { First, Again, Done, AfterSetup, Answered }

        public enum SyncStripeAction { None, Retry, ResolveConflicts }

        private enum TabStatus { Connecting, Connected, Disconnected }
    }
}
