/*
 * Private data shapes for home rows, live-stream quality choices and player position.
 */
using MimeLix.Windows.Services;

namespace MimeLix.Windows;

public partial class MainWindow
{
    private sealed record HomeContentRow(string Title, IReadOnlyList<HomeContentCard> Items, string Kind = "", params string[] Query);

    private sealed record LiveQualityOption(StreamItem Channel, string Label, string Quality);

    /// <summary>
    /// Position and duration are in milliseconds.
    /// </summary>
    private readonly record struct PlayerProgress(bool CanSeek, long PositionMs, long DurationMs);
}
