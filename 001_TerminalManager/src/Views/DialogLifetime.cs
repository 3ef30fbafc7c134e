using System.Windows;

namespace TerminalManager.Views;

/// <summary>
/// Shows a dialog built in code so it works while other modal dialogs are open: an owner that a
/// modal dialog has disabled would make the new dialog's keys beep, so the dialog is put over
/// the window that is active (the top of the modal chain) instead.
/// </summary>
public sealed class DialogLifetime
{
    private readonly Window _dialog;

    public DialogLifetime(Window dialog)
    {
        _dialog = dialog;
    }

    /// <summary>Shows the dialog modally over the top of the modal chain; returns its result.</summary>
    public bool? ShowOverModalChain()
    {
        var owner = _dialog.Owner;
        if (owner is null || !owner.IsEnabled || !owner.IsVisible)
        {
            var active = AppDialog.ActiveOwner();
            if (active != null && active != _dialog && active.IsEnabled)
                owner = active;
            else if (owner is { IsVisible: false })
                owner = null;
        }
        _dialog.Owner = owner;
        if (owner is null)
            _dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        else
            owner.Activate();
        return _dialog.ShowDialog();
    }
}
