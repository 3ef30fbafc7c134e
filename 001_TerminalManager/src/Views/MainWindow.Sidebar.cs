using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TerminalManager.Services;

namespace TerminalManager.Views;

public partial class MainWindow
{
    // The sidebar's two lists (connections and credentials) and the filter row above the
    // connections.

    /// <summary>Shows the credentials list (true) or the connections list (false) in the sidebar.</summary>
    private void SetSidebarMode(bool credentials)
    {
        _sidebarCredentials = credentials;
        ConnTabBtn.IsChecked = !credentials;
        CredTabBtn.IsChecked = credentials;
        ConnectionsScroller.Visibility = credentials ? Visibility.Collapsed : Visibility.Visible;
        CredentialsList.Visibility = credentials ? Visibility.Visible : Visibility.Collapsed;
        CredentialActionsRow.Visibility = credentials ? Visibility.Visible : Visibility.Collapsed;
        AddClientBar.Visibility = !credentials && AuthService.CurrentUser?.EffectiveCanEdit == true
            ? Visibility.Visible : Visibility.Collapsed;
        // The filters apply to connections only; a gateway database never shows them.
        FilterSegment.Visibility = credentials || _vm.Db?.IsPamGateway == true
            ? Visibility.Collapsed : Visibility.Visible;
        QuickConnectBar.Visibility = credentials || _vm.Db?.IsPamGateway == true
            ? Visibility.Collapsed : Visibility.Visible;
        if (!credentials)
            AddCredentialPopup.IsOpen = false;
    }

    /// <summary>Marks the filter button of the view model's current filter as the chosen one.</summary>
    private void ApplyFilterButtonVisuals()
    {
        foreach (var button in new[] { AllFilterButton, FavoritesFilterButton, RecentFilterButton })
        {
            bool chosen = Equals(button.Tag, _vm.ClientFilter);
            if (chosen)
            {
                button.SetResourceReference(BackgroundProperty, "Brush.PrimaryTint");
                button.SetResourceReference(ForegroundProperty, "Brush.PrimaryText");
            }
            else
            {
                button.ClearValue(BackgroundProperty);
                button.ClearValue(ForegroundProperty);
            }
        }
    }

    private void SidebarTab_Click(object sender, RoutedEventArgs e) =>
        SetSidebarMode(ReferenceEquals(sender, CredTabBtn));

    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string filter })
        {
            _vm.ClientFilter = filter;
            ApplyFilterButtonVisuals();
        }
    }

    /// <summary>Opens every credential folder (the credentials row's Expand button).</summary>
    private void ExpandAllCredentials_Click(object sender, RoutedEventArgs e) =>
        _vm.ExpandAllCredentialGroups();

    /// <summary>Closes every credential folder (the credentials row's Collapse button).</summary>
    private void CollapseAllCredentials_Click(object sender, RoutedEventArgs e) =>
        _vm.CollapseAllCredentialGroups();
}
