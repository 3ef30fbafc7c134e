/*
 * Collects the destination directory, a background-transfer flag and a do-not-show-again flag
 * before an SFTP upload or download starts. The constructor fills in the direction icon, the
 * count-based prompt and the initial values. Once loaded, the dialog localizes itself and puts the
 * cursor in the destination box. Ok closes the dialog with a true result only when a destination
 * is entered. Result reads the controls at the moment it is accessed.
 */
using System;
using System.Windows;
using TerminalManager.Controls;
using TerminalManager.Localization;

namespace TerminalManager.Views;

public sealed record SftpTransferOptions(string Destination, bool InBackground, bool DoNotShowAgain);

public partial class SftpTransferOptionsDialog : Window
{
    /// <summary>
    /// Chooses between the upload and download help text in Help_Click.
    /// </summary>
    private readonly bool _upload;

    /// <summary>
    /// Built anew from the controls on each read: the destination is trimmed, and an unchecked or
    /// indeterminate box (null IsChecked) counts as false.
    /// </summary>
    public SftpTransferOptions Result => new(DestinationBox.Text.Trim(), BackgroundCheck.IsChecked == true, DoNotShowCheck.IsChecked == true);

    public SftpTransferOptionsDialog(bool upload, int itemCount, string destination, bool inBackground)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        _upload = upload;
        Title = LocalizationService.T(upload ? "Upload" : "Download");
        DirectionIcon.SetResourceReference(TerminalManager.Controls.Icon.DataProperty, upload ? "Icon.up" : "Icon.down");
        PromptText.Text = LocalizationService.N(upload
            ? "Upload {0} selected item to remote directory:|Upload {0} selected items to remote directory:"
            : "Download {0} selected item to local directory:|Download {0} selected items to local directory:", itemCount);
        DestinationBox.Text = destination;
        BackgroundCheck.IsChecked = inBackground;
        // Selecting all the text lets the user replace the suggested destination just by typing.
        Loaded += (_, _) =>
        {
            LocalizationService.Instance.ApplyTo(this);
            DestinationBox.Focus();
            DestinationBox.SelectAll();
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Blank or whitespace-only input would trim to an empty destination, so the warning is
        // shown and the dialog stays open with DialogResult unset.
        if (string.IsNullOrWhiteSpace(DestinationBox.Text))
        {
            AppDialog.Show(LocalizationService.T("Enter the destination directory."), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Setting DialogResult on a window shown with ShowDialog closes it.
        DialogResult = true;
    }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        AppDialog.Show(LocalizationService.T(_upload
            ? "Choose the remote destination. Enable background transfer to add the operation to the queue."
            : "Choose the local destination. Enable background transfer to add the operation to the queue."), LocalizationService.T("Transfer help"), MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
