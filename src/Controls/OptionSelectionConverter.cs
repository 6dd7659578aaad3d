using System.Globalization;
using System.Windows.Data;

namespace ZenviVel.Controls;

/// <summary>Two-way match between a string property and a check-box converter parameter.</summary>
public sealed class OptionSelectionConverter : IValueConverter
{
    /// <summary>
    /// A null value and a null parameter compare equal.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Equals(value, parameter);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Unchecking pushes nothing back, so the property keeps its value until another option is
        // checked.
        return value is true ? parameter : Binding.DoNothing;
    }
}
