
namespace MimeLix.Windows.Services;

/// <summary>
/// Browse channel list and current playback are independent: a URL/info request
/// without category context must never erase a populated left-panel grid.
/// </summary>
public sealed class LiveSession
{
    public IReadOnlyList<StreamItem> Channels { get; set; } = Array.Empty<StreamItem>();
    public string? SourceCategoryId { get; set; }
    public StreamItem? CurrentItem { get; set; }
    public PlayResponse? CurrentPlay { get; set; }

    /// <summary>
    /// Leaves Channels and SourceCategoryId intact, so stopping playback never empties the browse
    /// grid.
    /// </summary>
    public void ClearPlayback()
    {
        CurrentPlay = null;
        CurrentItem = null;
    }

    /// <summary>
    /// Only this method clears the browse list as well as playback.
    /// </summary>
    public void ResetBrowse()
    {
        Channels = Array.Empty<StreamItem>();
        SourceCategoryId = null;
        ClearPlayback();
    }
}
