using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Views;

/// The Downloads window: the web tab's download list with pause/resume/cancel
/// while running, and show/open/remove once done. One window per app (ShowFor
/// focuses the open one), owned by the calling window so it stacks above it.
public partial class DownloadsWindow : Window
{
    /// <summary>
    /// The single open instance; cleared on Closed so the next ShowFor builds a fresh window.
    /// </summary>
    static DownloadsWindow? _open;

    private DownloadsWindow()
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        List.ItemsSource = WebDownloads.Items;
        // The item list is app-wide and outlives this window, so every subscription made here is
        // undone on Closed.
        WebDownloads.Items.CollectionChanged += OnItemsChanged;
        // A download's active state lives on the item; the Clear button follows
        // it, so watch each item's IsActive too.
        foreach (var item in WebDownloads.Items)
            item.PropertyChanged += OnItemChanged;
        Closed += (_, _) =>
        {
            WebDownloads.Items.CollectionChanged -= OnItemsChanged;
            // Unhooks only the items still in the list; removed items were already unhooked in
            // OnItemsChanged.
            foreach (var item in WebDownloads.Items)
                item.PropertyChanged -= OnItemChanged;
            _open = null;
        };
        UpdateEmpty();
    }

    private void OnItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WebDownload.IsActive)) UpdateEmpty();
    }

    /// Show the one Downloads window, owned by the given window and anchored at
    /// its bottom-right corner — clamped to the working area of the screen the
    /// owner is on. A maximized owner places it at that monitor's corner; without
    /// a loaded owner it opens centered on the screen.
    public static void ShowFor(Window? owner)
    {
        // A minimized window is restored first, because Activate alone would leave it on the
        // taskbar.
        if (_open != null)
        {
            if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
            _open.Activate();
            return;
        }
        _open = new DownloadsWindow();
        // Placement reads the owner's handle and size, which exist only once the owner is loaded.
        if (owner is { IsLoaded: true })
        {
            _open.Owner = owner;
            _open.PlaceAtCornerOf(owner);
        }
        else
        {
            _open.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        _open.Show();
    }

    private void PlaceAtCornerOf(Window owner)
    {
        try
        {
            // Screen bounds come in device pixels while WPF positions are in DIPs; at 150% scaling
            // a 1920-pixel width becomes 1280.
            var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(owner).Handle);
            var dpi = VisualTreeHelper.GetDpi(owner);
            var workingArea = screen.WorkingArea;
            var work = new Rect(workingArea.Left / dpi.DpiScaleX, workingArea.Top / dpi.DpiScaleY,
                workingArea.Width / dpi.DpiScaleX, workingArea.Height / dpi.DpiScaleY);
            var area = owner.WindowState == WindowState.Maximized
                ? work
                : Rect.Intersect(new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight), work);
            // An owner wholly off the working area gives an empty intersection; the whole screen's
            // corner is used instead.
            if (area.IsEmpty) area = work;
            var placed = WebTabRules.KeepInside(
                new Rect(area.Right - Width - 24, area.Bottom - Height - 24, Width, Height), work);
            Left = placed.Left;
            Top = placed.Top;
            Width = placed.Width;
            Height = placed.Height;
        }
        catch
        {
            // Any failure to read the screen or DPI falls back to centering on the owner.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A download added while this window is open gets its row translated once
        // the row is built; the existing rows took their translation when added.
        if (e.NewItems is { Count: > 0 })
            Dispatcher.BeginInvoke(() =>
                LocalizationService.Instance.ApplyTo(List),
                System.Windows.Threading.DispatcherPriority.Loaded);
        // Items added later also need their IsActive watched; removed ones are unhooked so the
        // list does not keep this window's handler.
        foreach (WebDownload d in e.NewItems ?? Array.Empty<WebDownload>())
            d.PropertyChanged += OnItemChanged;
        foreach (WebDownload d in e.OldItems ?? Array.Empty<WebDownload>())
            d.PropertyChanged -= OnItemChanged;
        UpdateEmpty();
    }

    private void UpdateEmpty()
    {
        EmptyText.Visibility = WebDownloads.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Clear is enabled only while at least one item is finished, matching what ClearFinished
        // can remove.
        ClearBtn.IsEnabled = WebDownloads.Items.Any(i => !i.IsActive);
    }

    private static WebDownload? ItemOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as WebDownload;

    private void Pause_Click(object sender, RoutedEventArgs e) => ItemOf(sender)?.Pause();
    private void Resume_Click(object sender, RoutedEventArgs e) => ItemOf(sender)?.Resume();
    private void Cancel_Click(object sender, RoutedEventArgs e) => ItemOf(sender)?.Cancel();
    private void Show_Click(object sender, RoutedEventArgs e) => ItemOf(sender)?.ShowInFolder();
    private void Name_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => ItemOf(sender)?.Open();

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // A running download is never removed from the list; it has to be cancelled first.
        if (ItemOf(sender) is { IsActive: false } d)
            WebDownloads.Items.Remove(d);
        // Refreshed here as well as through CollectionChanged, so the buttons are also right when
        // no row was removed.
        UpdateEmpty();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        WebDownloads.ClearFinished();
        UpdateEmpty();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e) => WebDownloads.OpenFolder();
}
