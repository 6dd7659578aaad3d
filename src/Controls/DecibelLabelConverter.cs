/*
 * Formats an amplitude ratio as a whole-decibel label for one-way bindings.
 */
using System.Globalization;
using System.Windows.Data;

namespace ZenviVel.Controls;

public sealed class DecibelLabelConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Non-double, NaN, infinite, zero or negative input all show minus infinity.
        if (value is not double ratio || !double.IsFinite(ratio) || ratio <= 0)
        {
            return "−∞ dB";
        }

        // For example, 0.5 gives 20·log10(0.5) ≈ −6.02, shown as "-6 dB", and 1 gives "0 dB".
        double decibels = 20d * Math.Log10(ratio);
        return Math.Round(decibels).ToString("0", CultureInfo.InvariantCulture) + " dB";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
