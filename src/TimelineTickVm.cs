/*
 * Describes one label on the timeline axis at a horizontal offset; isDay selects a separate shared
 * brush and black font weight for day ticks, and hour ticks get normal weight.
 */
namespace MimeLix.Windows;

using System.Windows;
using System.Windows.Media;

/// <summary>
/// View-model of one axis tick (hour or day start).
/// </summary>
public sealed class TimelineTickVm
{
    /// <summary>
    /// These brushes are static, shared by every tick and frozen so they stay immutable.
    /// </summary>
    private static readonly Brush HourBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x8A, 0x8A, 0x8A)));
    private static readonly Brush DayBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xD4, 0xD4, 0xD4)));

    public TimelineTickVm(double left, string label, bool isDay)
    {
        Left = left;
        Label = label;
        Foreground = isDay ? DayBrush : HourBrush;
        Weight = isDay ? FontWeights.Black : FontWeights.Normal;
    }

    public double Left { get; }
    public string Label { get; }
    public Brush Foreground { get; }
    public FontWeight Weight { get; }

    private static Brush Freeze(SolidColorBrush brush)
    {
        brush.Freeze();
        return brush;
    }
}
