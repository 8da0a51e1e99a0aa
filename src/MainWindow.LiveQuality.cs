/*
 * Manages live channel quality choices. It finds the other live channels that share the current
 * channel's group key and turns their variants into options. The options go to the docked and
 * fullscreen combo boxes and to the live overlay, and choosing one switches the channel. It also
 * connects overlay button, seek, quality and volume events to playback, and it finds the overlay
 * for the active video host so pointer hits can be tested against it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MimeLix.Windows.Controls;
using MimeLix.Windows.Services;

namespace MimeLix.Windows;

public partial class MainWindow
{
    private async Task SwitchLiveQualityAsync(LiveQualityOption option)
    {
        // Choosing the variant that is already playing does nothing, so the stored setting is not
        // written and playback does not restart.
        if (_currentLiveItem?.Id == option.Channel.Id)
        {
            return;
        }

        // Only a non-empty quality becomes the saved preference, and the store is written only
        // when the value actually changes.
        if (option.Quality.Length > 0)
        {
            AppSettings settings = AppSettingsStore.Load();
            if (!string.Equals(settings.PreferredQuality, option.Quality, StringComparison.Ordinal))
            {
                settings.PreferredQuality = option.Quality;
                AppSettingsStore.Save(settings);
            }
        }

        _currentLiveItem = option.Channel;
        // With grouping off, a list selection that differs is moved to the new channel and the
        // method returns without calling PlayLiveChannelAsync. Playback is started here only when
        // the list already shows that channel.
        if (!IsLiveGroupingEnabled())
        {
            StreamItem? selected = LiveChannelListBox.SelectedItem as StreamItem;
            if (selected is null || selected.Id != option.Channel.Id)
            {
                LiveChannelListBox.SelectedItem = option.Channel;
                return;
            }
        }

        await PlayLiveChannelAsync(option.Channel);
    }

    private void UpdateLiveQualityOptions(StreamItem? channel)
    {
        // The flag stays raised while both combo boxes get a new ItemsSource and SelectedItem. It
        // drops only after both are set.
        _updatingLiveQualityOptions = true;

        IReadOnlyList<LiveQualityOption> options = BuildLiveQualityOptions(channel);
        LiveQualityComboBox.ItemsSource = options;
        FullscreenQualityComboBox.ItemsSource = options;

        // A null channel yields no options, so selected is null and the overlay gets index -1. An
        // unmatched channel falls back to the first option.
        LiveQualityOption? selected = options.FirstOrDefault(option => channel is not null && option.Channel.Id == channel.Id)
            ?? options.FirstOrDefault();
        LiveQualityComboBox.SelectedItem = selected;
        FullscreenQualityComboBox.SelectedItem = selected;
        // A single option disables both combo boxes and sends the overlay an empty label list.
        LiveQualityComboBox.IsEnabled = options.Count > 1;
        FullscreenQualityComboBox.IsEnabled = options.Count > 1;

        _updatingLiveQualityOptions = false;
        _liveQualityOptions = options;

        LivePlayerControlsOverlay.SetQualities(
            options.Count > 1 ? options.Select(option => option.Label).ToList() : new List<string>(),
            selected is null ? -1 : options.ToList().IndexOf(selected));
    }

    private IReadOnlyList<LiveQualityOption> BuildLiveQualityOptions(StreamItem? channel)
    {
        if (channel is null)
        {
            return Array.Empty<LiveQualityOption>();
        }

        string key = ChannelGroups.KeyOf(channel.Name);
        // DistinctBy keeps duplicate ids out of the variants, and only the first returned group is
        // used.
        ChannelGroup? group = ChannelGroups.Group(
            _currentLiveChannels.Where(item => item.Kind == CatalogKind.Live && ChannelGroups.KeyOf(item.Name) == key)
                .DistinctBy(item => item.Id)).FirstOrDefault();

        // Without a group that holds this channel, the only option is the channel's own variant.
        // An empty label shows as "Padrao".
        if (group is null || !group.Contains(channel.Id))
        {
            ChannelVariant variant = ChannelGroups.VariantOf(channel);
            return new[] { new LiveQualityOption(channel, variant.Label.Length > 0 ? variant.Label : "Padrao", variant.Quality) };
        }

        return group.Variants.Select(variant => new LiveQualityOption(
            variant.Item,
            variant.Label.Length > 0 ? variant.Label : "Padrao",
            variant.Quality)).ToList();
    }

    /// <summary>
    /// Only "hls" maps to m3u8. "ts" and any other value give ts.
    /// </summary>
    private string PreferredLiveExtension() => _selectedStreamFormat switch
    {
        "ts" => "ts",
        "hls" => "m3u8",
        _ => "ts"
    };

    private void RegisterPlayerOverlay(PlayerControlOverlay overlay)
    {
        overlay.PlayPauseRequested += (_, _) => TaskObserver.Forget(ToggleNativePlaybackAsync(), "player-overlay-toggle");
        overlay.StopRequested += (_, _) => StopNativePlayback();
        overlay.FullscreenRequested += (_, _) => TogglePlayerFullscreen();
        overlay.PointerActivity += (_, _) => RegisterPlayerPointerActivity();
        overlay.SeekRequested += (_, positionMs) => SeekNativePlayback(positionMs);
        overlay.QualityRequested += (_, index) => TaskObserver.Forget(SelectLiveQualityAsync(index), "player-overlay-quality");
        overlay.VolumeChanged += (_, volume) =>
        {
            // The volume is clamped, so 130 becomes 100. It is then applied to the engine,
            // mirrored to the sliders and saved.
            _nativeVolume = Math.Clamp(volume, 0, 100);
            _playbackEngine.SetVolume(_nativeVolume);
            SyncNativeVolumeSliders(_nativeVolume);
            SaveCurrentSettings();
            ShowPlayerChrome();
        };
    }

    private PlayerControlOverlay? GetActivePlayerControlOverlay()
    {
        // The live checks come first, so live fullscreen wins over a catalog host. With neither
        // live nor catalog active, the result is null.
        if (_isLiveFullscreen || ReferenceEquals(_activePlaybackHost, LiveVideoView))
        {
            return LivePlayerControlsOverlay;
        }

        if (_isCatalogFullscreen || ReferenceEquals(_activePlaybackHost, CatalogVideoView))
        {
            return CatalogPlayerControlsOverlay;
        }

        return null;
    }

    private bool IsPointerOverActivePlayerOverlay()
    {
        // The pointer comes from the WinForms mouse position in screen coordinates, and these go
        // unchanged to the chrome hit test.
        System.Drawing.Point pointer = System.Windows.Forms.Control.MousePosition;
        PlayerControlOverlay? overlay = GetActivePlayerControlOverlay();
        return _playerChrome.ContainsPointer(overlay, pointer.X, pointer.Y);
    }
}
