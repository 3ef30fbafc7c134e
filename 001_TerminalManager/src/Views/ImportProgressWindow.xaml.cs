using System;
using System.Windows;
using static TerminalManager.ViewModels.MainViewModel;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Views;

/// <summary>
/// Shows the progress of a running import of connections, credentials and folders.
/// The window cannot be closed by the user until the import has finished.
/// </summary>
public partial class ImportProgressWindow : Window
{
    /// <summary>
    /// Set only by Finish; until then the Closing handler cancels every close, including the close
    /// from the title bar.
    /// </summary>
    private bool _finished;

    public ImportProgressWindow(ImportService.ImportResult import)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        Title = LocalizationService.T("Import in progress");

        // The first Update shows zero done against the totals from the import result; folder
        // totals combine client and credential folders.
        Update(new ImportProgress(0, import.ClientFolders.Count + import.CredentialFolders.Count,
                                  0, import.CredentialCount, 0, import.ClientCount));

        // The window stays open until Finish is called.
        Closing += (_, e) =>
        {
            if (!_finished) e.Cancel = true;
        };
    }

    public void Update(ImportProgress p)
    {
        // A maximum of at least 1 avoids a zero range when there is nothing to import. Value is
        // capped so a Done count above Total cannot overflow the bar; for example, Done 7 of Total
        // 5 shows a full bar.
        Bar.Maximum = Math.Max(1, p.Total);
        Bar.Value   = Math.Min(p.Done, Bar.Maximum);

        ConnectionsText.Text = LocalizationService.T("Connections: {0} of {1}", p.Clients, p.ClientsTotal);
        CredentialsText.Text = LocalizationService.T("Credentials: {0} of {1}", p.Credentials, p.CredentialsTotal);
        FoldersText.Text     = LocalizationService.T("Folders: {0} of {1}", p.Folders, p.FoldersTotal);
    }

    /// <summary>
    /// The flag has to be set before Close, otherwise the Closing handler would cancel this close
    /// as well.
    /// </summary>
    public void Finish()
    {
        _finished = true;
        Close();
    }
}
