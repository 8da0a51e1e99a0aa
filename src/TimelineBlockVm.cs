/*
 * Holds the display data for one EPG program block placed on a timeline at a left offset and width
 * supplied by the caller; its text fields are computed once in the constructor. Current and past
 * state start out false and change only when a caller passes a time to UpdateNow. The brush, badge
 * and opacity properties are derived from that state, and bindings re-read them when the change
 * notifications fire. Until the first UpdateNow call, every block renders as regular and not past.
 */
namespace MimeLix.Windows;
using System;
using System.ComponentModel;
using System.Windows;
using MimeLix.Windows.Services;
using System.Windows.Media;

/// <summary>
/// View-model of a single EPG program block on the timeline.
///
/// IsCurrent/IsPast are stored and only recomputed in <see cref="UpdateNow"/>
/// instead of on every property read.
/// </summary>
public sealed class TimelineBlockVm : INotifyPropertyChanged
{
    /// <summary>
    /// These brushes are static and shared by every block; freezing them makes them immutable and
    /// usable from any thread.
    /// </summary>
    private static readonly Brush RegularBorder = Freeze(new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A)));
    private static readonly Brush CurrentBorder = Freeze(new SolidColorBrush(Color.FromRgb(0xE5, 0x09, 0x14)));
    private static readonly Brush RegularBackground = Freeze(new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)));
    private static readonly Brush CurrentBackground = Freeze(new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A)));

    private readonly DateTimeOffset _start;
    private readonly DateTimeOffset _stop;
    private bool _isCurrent;
    private bool _isPast;

    public TimelineBlockVm(EpgProgram program, double left, double width)
    {
        _start = program.Start;
        _stop = program.Stop;
        Left = left;
        Width = width;
        Title = program.Title;
        Description = program.Description?.Trim() ?? string.Empty;
        // Both ends are converted to local time and shown in 24-hour form, so a program from 18:30
        // to 19:15 local shows "18:30 - 19:15".
        TimeRange = $"{program.Start.ToLocalTime():HH:mm} - {program.Stop.ToLocalTime():HH:mm}";
    }

    public double Left { get; }
    public double Width { get; }
    public string Title { get; }
    public string Description { get; }
    public string TimeRange { get; }

    public bool IsCurrent => _isCurrent;
    public Brush BorderBrushColor => _isCurrent ? CurrentBorder : RegularBorder;
    public Brush BackgroundColor => _isCurrent ? CurrentBackground : RegularBackground;
    public Visibility LiveBadgeVisibility => _isCurrent ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DescriptionVisibility => string.IsNullOrWhiteSpace(Description) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Past blocks are dimmed to 0.55 opacity; current and future blocks stay fully opaque.
    /// </summary>
    public double BlockOpacity => _isPast ? 0.55 : 1.0;
    public string ToolTipText => string.IsNullOrWhiteSpace(Description)
        ? $"{TimeRange}\n{Title}"
        : $"{TimeRange}\n{Title}\n\n{Description}";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Recomputes current/past state; raises change notifications only when
    /// either one actually flips, so it stays cheap and silent when nothing
    /// changed.
    /// </summary>
    public void UpdateNow(DateTimeOffset now)
    {
        // The interval is half-open, so a 20:00–21:00 program is current at 20:00 but past at
        // exactly 21:00; a future block has both flags false.
        var isCurrent = _start <= now && _stop > now;
        var isPast = _stop <= now;
        if (isCurrent == _isCurrent && isPast == _isPast)
        {
            return;
        }

        _isCurrent = isCurrent;
        _isPast = isPast;
        // Description, ToolTipText and DescriptionVisibility are not raised because they never
        // depend on the time.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCurrent)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BorderBrushColor)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BackgroundColor)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LiveBadgeVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BlockOpacity)));
    }

    /// <summary>
    /// Returns the same brush after freezing it, so it can be used directly in a static field
    /// initializer.
    /// </summary>
    private static Brush Freeze(SolidColorBrush brush)
    {
        brush.Freeze();
        return brush;
    }
}
