using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TerminalManager.Views;
/// <summary>A node in the import tree: either a folder (group, it can have tri-state
/// check) or a host (leaf, it can be checked).</summary>
public abstract class ImportNode : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public string Name { get; init; } = "";
    public FolderNode? Parent { get; set; }
    public ObservableCollection<ImportNode> Children { get; } = [];

    public override string ToString() => Name;
}

/// <summary>Group node. Checked with tri-state that propagates to children and up.</summary>
public sealed class FolderNode : ImportNode
{
    /// <summary>
    /// Set while SetChecked pushes the value down, so each child's Recompute of this folder is
    /// skipped until all children are set; one Recompute of the parent follows.
    /// </summary>
    private bool _suppress; // not to recurse in updates downwards

    public bool IsExpanded { get => _expanded; set { if (_expanded != value) { _expanded = value; Raise(); } } }
    private bool _expanded = true;

    // null = indeterminate (mixed)
    private bool? _checked = true;
    public bool? IsChecked
    {
        get => _checked;
        // Checking an indeterminate (null) box counts as checking it, so a click on a mixed folder
        // selects its whole subtree.
        set => SetChecked(value != false);
    }

    /// <summary>Sets the checked state on all children recursively.</summary>
    public void SetChecked(bool value)
    {
        _checked = value;
        Raise(nameof(IsChecked));
        _suppress = true;
        foreach (var child in Children)
        {
            if (child is FolderNode f) f.SetChecked(value);
            else if (child is ItemNode i) i.SetChecked(value);
        }
        _suppress = false;
        // Only the ancestors need recomputing; this folder's own value is already known from the
        // value pushed down.
        Parent?.Recompute();
    }

    /// <summary>Recalculates this node's state from its children (called after children
    /// change).</summary>
    public void Recompute()
    {
        if (_suppress) return;
        bool anyFalse = false, anyTrue = false;
        foreach (var child in Children)
        {
            // A child that is neither a folder nor a host counts as unchecked.
            var s = child is FolderNode f ? f.IsChecked : child is ItemNode i ? i.IsChecked : false;
            if (s == true) anyTrue = true;
            else if (s == false) anyFalse = true;
            else { anyTrue = true; anyFalse = true; break; }
        }
        // All children checked, or no children, gives true; only unchecked children give false;
        // any mix or an indeterminate child gives null.
        _checked = anyFalse == false ? true : anyTrue == false ? false : null;
        Raise(nameof(IsChecked));
        Parent?.Recompute();
    }

    // ------- Element count -------
    // Count of hosts in this subtree (a host counts as 1, a folder sums its children).

    /// <summary>Host count of this subtree, as "(n)".</summary>
    private int _count;
    public string CountLabel => _count == 1 ? "(1)" : $"({_count})";

    /// <summary>Recalculates and returns the subtree's host count and notifies
    /// CountLabel.</summary>
    public int RefreshCount()
    {
        // A host counts 1 and a folder its own host total, so an empty folder counts 0 and is
        // never counted as a host.
        _count = 0;
        foreach (var child in Children)
            _count += child is FolderNode f ? f.RefreshCount() : 1;
        Raise(nameof(CountLabel));
        return _count;
    }
}

/// <summary>Leaf node (a checkable host). Holds the ImportWindow row by reference.</summary>
public sealed class ItemNode : ImportNode
{
    public required ImportWindow.Row Row { get; init; }

    /// <summary>
    /// The check lives on the shared Row, so the state the window reads when importing is this one;
    /// setting it from the UI updates the parent folders too.
    /// </summary>
    public bool IsChecked { get => Row.Selected; set { SetChecked(value); Parent?.Recompute(); } }

    /// <summary>Sets only this node's check, notifying the UI, WITHOUT recalculating
    /// the parent folder — that is up to FolderNode.SetChecked after changing all
    /// the children.</summary>
    public void SetChecked(bool value)
    {
        Row.Selected = value;
        Raise(nameof(IsChecked));
    }

    public string Detail { get; init; } = "";
}
