using MimeLix.Windows.Services;

namespace MimeLix.Windows;

public partial class MainWindow
{
    private sealed partial record HomeContinueCard;

    private sealed record HomeContentRow(string Title, IReadOnlyList<HomeContentCard> Items);

    private sealed record LiveQualityOption(StreamItem Channel, string Label, string Quality);

    /// <summary>
    /// Position and duration are in milliseconds.
    /// </summary>
    private readonly record struct PlayerProgress(bool CanSeek, long PositionMs, long DurationMs);
}
