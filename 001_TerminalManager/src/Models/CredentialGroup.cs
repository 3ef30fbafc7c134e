/*
 * Represents one folder level of the credentials tree and holds its credentials. It raises change
 * notifications only for its expanded and selected state, which start as expanded and unselected.
 * Its folder colour turns into a tint key the same way connection marks do.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace TerminalManager.Models;

public class CredentialGroup : INotifyPropertyChanged
{
    private bool _isExpanded = true;
    private bool _isSelected;

    public ObservableCollection<Credential> Credentials { get; } = new();

    public override string ToString() => DisplayName;

    public string Name { get; set; }
    public int ItemCount { get; set; }
    public int Level { get; set; }
    public bool ShowHeader { get; init; } = true;
    public string DisplayName =>
        !string.IsNullOrEmpty(Name) ? Name.Split('\\')[^1] : TerminalManager.Localization.LocalizationService.T("General");
    public string FolderColor { get; set; }
    public string FolderTintKey => ConnectionMarkResolver.FolderTintKey(FolderColor);

    public bool IsViewOnly { get; set; }
    /// <summary>
    /// Each level indents by 16 units, and children sit 22 further in. For example, level 2 gives
    /// 32 and 54, with 6 on the right for children.
    /// </summary>
    public Thickness Indent => new(Level * 16, 0, 0, 0);
    public Thickness ChildIndent => new(Level * 16 + 22, 0, 6, 0);

    public bool IsExpanded
    {
        get => _isExpanded;
        // Setting the value it already holds raises no notification.
        set { if (_isExpanded == value) return; _isExpanded = value; OnPropertyChanged(); }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected == value) return; _isSelected = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
