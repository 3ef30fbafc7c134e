using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using TerminalManager.Models;

namespace TerminalManager.Controls;

/// <summary>
/// The small mark beside a connection's name: its chosen icon, or the logo of its operating
/// system, worked out by <see cref="ConnectionMarkResolver"/> from the properties below.
/// Draws nothing when there is no mark (or marks are switched off, for <see cref="For"/>).
/// </summary>
public class ConnectionMark : Icon
{
    private string? _protocol, _os, _markIcon, _markIconColor;
    private bool _markIconUnreadable, _markOsUnreadable;
    private Client? _followed;

    public ConnectionMark()
    {
        Focusable = false;
        Refresh();
    }

    /// <summary>What is drawn, or null when nothing is.</summary>
    public ConnectionMarkSpec? Spec { get; private set; }

    public string? Protocol { get => _protocol; set { _protocol = value; Refresh(); } }
    public string? Os { get => _os; set { _os = value; Refresh(); } }
    public string? MarkIcon { get => _markIcon; set { _markIcon = value; Refresh(); } }
    public string? MarkIconColor { get => _markIconColor; set { _markIconColor = value; Refresh(); } }
    public bool MarkIconUnreadable { get => _markIconUnreadable; set { _markIconUnreadable = value; Refresh(); } }
    public bool MarkOsUnreadable { get => _markOsUnreadable; set { _markOsUnreadable = value; Refresh(); } }

    /// <summary>A mark of <paramref name="size"/> that follows <paramref name="c"/> as it changes.</summary>
    public static ConnectionMark For(Client c, double size)
    {
        var mark = new ConnectionMark
        {
            Size = size,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };
        mark.Follow(c);
        return mark;
    }

    /// <summary>Takes the mark from <paramref name="c"/> now and whenever its mark fields change.</summary>
    public void Follow(Client c)
    {
        if (!ReferenceEquals(_followed, c))
        {
            if (_followed != null)
                _followed.PropertyChanged -= Followed_PropertyChanged;
            _followed = c;
            c.PropertyChanged += Followed_PropertyChanged;
        }
        Take(c);
    }

    private void Followed_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is Client c)
            Dispatcher.BeginInvoke(() => Take(c));
    }

    private void Take(Client c)
    {
        _protocol = c.GlyphType;
        _os = c.Os;
        _markIcon = c.Icon;
        _markIconColor = c.IconColor;
        _markIconUnreadable = c.IconUnreadable;
        _markOsUnreadable = c.OsUnreadable;
        Refresh();
        // Marks switched off hide the follower, not a preview set by hand.
        if (!ConnectionMarkDisplay.Shown)
            Visibility = Visibility.Collapsed;
    }

    private void Refresh()
    {
        Spec = ConnectionMarkResolver.Resolve(_protocol!, _os!, _markIcon!, _markIconColor!,
            _markIconUnreadable, _markOsUnreadable);
        Glyph = Spec?.Glyph;
        ColorKey = Spec?.ColorKey;
        Filled = Spec?.Filled ?? false;
        Visibility = Spec is null ? Visibility.Collapsed : Visibility.Visible;
        if (Spec?.AccessibleName is { } name)
            AutomationProperties.SetName(this, name);
    }
}
