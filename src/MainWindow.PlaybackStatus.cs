using System.Windows;
using System.Windows.Controls;
using MimeLix.Windows.Controls;
using MimeLix.Windows.Services;

namespace MimeLix.Windows;

public partial class MainWindow
{
    private (StreamItem? Item, bool IsCatalog) GetPlaybackRecoveryContext()
    {
        // The catalog host is checked before the live host, so the catalog wins if both conditions
        // hold. When neither is active the item is null and callers must handle it.
        if (_isCatalogFullscreen || ReferenceEquals(_activePlaybackHost, CatalogVideoView))
        {
            // Falls back to the selected catalog item when no catalog playback item has been
            // recorded yet.
            return (_currentCatalogPlaybackItem ?? _selectedCatalogItem, true);
        }

        if (_isLiveFullscreen || ReferenceEquals(_activePlaybackHost, LiveVideoView))
        {
            return (_currentLiveItem, false);
        }

        return (null, false);
    }

    private void ShowPlaybackRecoveryStatus(StreamItem item, bool isCatalog)
    {
        _playbackEngine.ShowRecoveryStatus();
        // Clamped to at least 1 so the first reconnect message never reads as attempt 0, even
        // before the engine has counted an attempt.
        SpeakPlaybackStatus(item, isCatalog, PlaybackStatusCopy.Reconnecting(item, Math.Max(1, _playbackEngine.RecoveryAttempts), _networkMonitor.IsAvailable));
    }

    private void ShowPlaybackRecoveryFailure(StreamItem item, bool isCatalog, string detail)
    {
        // A report is sent only after recovery is exhausted, so failures that retries may still
        // fix produce no error report.
        if (_playbackEngine.RecoveryExhausted)
        {
            var kind = item.Kind == CatalogKind.Live
                ? "live"
                : item.Kind == CatalogKind.Series
                    ? "series"
                    : "movie";
            ErrorReports.Report("reproducao", $"O player nao conseguiu abrir ({detail})", null, _apiClient.Upstream, $"{kind}:{item.Id}");
        }

        _playbackEngine.ClearRecoveryStatus();
        SpeakPlaybackStatus(item, isCatalog, PlaybackStatusCopy.Unavailable(item, _networkMonitor.IsAvailable));
    }

    private void SpeakPlaybackStatus(StreamItem item, bool isCatalog, UserPlaybackStatus status)
    {
        if (isCatalog)
        {
            SpeakCatalogPlaybackStatus(status);
            return;
        }

        // Only a status that offers retry and is not busy switches live to the unavailable view.
        // Every other status, including busy retries, keeps the loading view.
        if (status.ShowRetry && !status.IsBusy)
        {
            ShowLiveUnavailablePresentation(status.Title, status.Detail);
            return;
        }

        ShowLiveLoadingPresentation(status.Title, status.Detail);
    }

    private void SpeakCatalogPlaybackStatus(UserPlaybackStatus status)
    {
        try
        {
            CatalogDetailPlayerStateTextBlock.Text = status.Title.ToUpperInvariant();
        }
        catch
        {
            // Best effort UI update
        }

        CatalogPlayerStatusTextBlock.Text = string.IsNullOrWhiteSpace(status.Detail)
            ? status.Title
            : $"{status.Title} · {status.Detail}";

        var host = CatalogVideoView;
        // Read before any change below, so the overlay decision uses the host's visibility as it
        // was on entry.
        var videoVisible = host.Visibility == Visibility.Visible;
        if (status.ShowRetry && !status.IsBusy)
        {
            CatalogPlayerStatus.Visibility = Visibility.Visible;
            // Hidden rather than Collapsed, so the video host keeps its layout space while the
            // failure overlay shows.
            host.Visibility = Visibility.Hidden;
            return;
        }

        // The status overlay covers the player only while the video itself is not visible.
        CatalogPlayerStatus.Visibility = videoVisible ? Visibility.Hidden : Visibility.Visible;
    }
}
