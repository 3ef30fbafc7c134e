/*
 * Checkbox that toggles only between checked and unchecked; a click on the indeterminate state
 * checks it.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TerminalManager.Views;

public sealed class PermissionCheckBox : CheckBox
{
    protected override void OnToggle()
        => SetCurrentValue(ToggleButton.IsCheckedProperty, !IsChecked.GetValueOrDefault());
}
