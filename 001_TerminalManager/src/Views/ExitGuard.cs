using System;
using System.Windows;
using TerminalManager.Controls;
using TerminalManager.Localization;

namespace TerminalManager.Views;

/// The close-confirmation a window shows before an exit that would stop a file
/// transfer still running in the background. Whether a given close is guarded at
/// all is left to the caller's `ask`.
static class ExitGuard
{
    /// The one question for THIS window's exit during a background transfer.
    internal const string BackgroundTransferQuestion = "Files are still being transferred in the background. Exit and stop the transfer?";

    /// The transfer probe — a settable field, so it can be replaced.
    internal static Func<bool> TransfersInFlight = () =>
        SftpFilePanel.AnyBackgroundTransfer() || SftpPanel.AnyBackgroundTransfer();

    /// <summary>
    /// Answers No unless Yes is clicked, so dismissing the dialog keeps the window open.
    /// </summary>
    internal static bool AskToExitDuringTransfers(Window owner) =>
        AppDialog.Show(owner, LocalizationService.T(BackgroundTransferQuestion),
            LocalizationService.T("Exit"), MessageBoxButton.YesNo,
            MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;

    /// Hooks the owner's Closing: when `ask` says this close is guarded and
    /// transfers are running, the question goes out once; a re-entrant Closing
    /// while that question is still open is cancelled silently instead of
    /// stacking a second dialog.
    public static void GuardTransfers(Window owner, Func<bool> ask)
    {
        // One flag per hooked window, captured by the handler, so each owner guards its own
        // question.
        bool asking = false;
        owner.Closing += (_, e) =>
        {
            // A close already cancelled by another handler, a system session ending, or a close
            // the caller does not guard all pass through untouched.
            if (e.Cancel || UnsavedEditors.SystemSessionEnding || !ask())
                return;
            // Reached only while the question below is still open, such as a second close request
            // from the taskbar.
            if (asking)
            {
                e.Cancel = true;
                return;
            }
            if (!TransfersInFlight())
                return;
            asking = true;
            // The flag is cleared in finally so a throwing dialog cannot leave every later close
            // cancelled.
            try { e.Cancel = !AskToExitDuringTransfers(owner); }
            finally { asking = false; }
        };
    }
}
