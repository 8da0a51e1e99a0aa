/*
 * Value converter that clamps a bound width to the range 0..Maximum. Input that is not a double,
 * or is NaN or infinite, counts as 0. Maximum defaults to infinity, so unset it leaves only the
 * lower bound; ConvertBack does nothing.
 */
using System.Globalization;
using System.Windows.Data;

namespace MimeLix.Windows.Services;

/// <summary>
/// Caps adaptive content width without imposing a global application maximum.
/// </summary>
public sealed class MaximumWidthConverter : IValueConverter
{
    public double Maximum { get; set; } = double.PositiveInfinity;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        double availableWidth = value is double width && double.IsFinite(width) ? width : 0;
        return double.IsFinite(availableWidth) ? Math.Min(Math.Max(0, availableWidth), Maximum) : 0;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
