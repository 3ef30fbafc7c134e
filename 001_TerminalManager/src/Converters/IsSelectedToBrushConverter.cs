/*
 * Picks a font weight or brush for a list entry by comparing two bound values; when both are
 * non-null and match, the entry counts as selected. The parameter chooses the output: "weight"
 * gives a font weight, "line" an accent brush, anything else a background.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace TerminalManager.Converters;

public class IsSelectedToBrushConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // The == on object compares references, so only the same instance counts as a match.
        bool isSelected = values.Length > 0 && values[0] != null && values.Length > 1 && values[1] != null && values[0] == values[1];

        if (parameter as string == "weight")
            return isSelected ? FontWeights.SemiBold : FontWeights.Normal;

        if (parameter as string == "line")
            return isSelected
                ? (Application.Current?.Resources["Brush.Primary"] ?? new SolidColorBrush(Color.FromRgb(0x17, 0x69, 0xE0)))
                : Brushes.Transparent;

        if (isSelected)
            return Application.Current?.Resources["Brush.Selection"] ?? new SolidColorBrush(Color.FromRgb(0xE3, 0xF2, 0xFD));

        // The hover brush applies only to unselected entries, when a third value is true.
        if (values.Length > 2 && values[2] is bool b && b)
            return Application.Current?.Resources["Brush.Hover"] ?? Brushes.Transparent;

        return Brushes.Transparent;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
