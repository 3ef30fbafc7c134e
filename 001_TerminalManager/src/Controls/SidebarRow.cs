/*
 * Holds the data for one sidebar tree row as an immutable record with value equality.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Controls
{
    /// <summary>
    /// Two rows are equal only when all eight fields match, and Data is compared with its own
    /// Equals.
    /// </summary>
    public sealed record SidebarRow(
        TreeRowKind Kind,
        string Path,
        int ItemId,
        int Level,
        bool Expanded,
        string? FirstSubfolder,
        object? Data,
        string Label);
}
