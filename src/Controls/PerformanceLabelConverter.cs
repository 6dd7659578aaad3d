/*
 * Maps a performance-mode value to its localized display label for multi-bindings. Only the first
 * bound value is read, and converting back throws.
 */
using System.Globalization;
using System.Windows.Data;
using ZenviVel.Services;

namespace ZenviVel.Controls;

public sealed class PerformanceLabelConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        string mode = values.Length == 0 ? "" : values[0]?.ToString() ?? "";
        // Matching ignores case, so "QUALITY" uses the key Quality. Any other text, including the
        // empty string, is used unchanged as the key.
        string key = mode.ToLowerInvariant() switch
        {
            "auto" => "Auto",
            "quality" => "Quality",
            "efficient" => "Efficient",
            _ => mode
        };
        return Localization.Current[key];
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
