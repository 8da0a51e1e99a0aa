/*
 * Builds the live EPG timeline, keeps the favorites list, resumes the last watched item and
 * scrolls the home rows. Timeline data passes through CleanEpgDescription and
 * NormalizeTimelineTitleKey, so that EnrichTimelineDescriptions can fill empty descriptions from a
 * second program list. BuildLiveTimeline then turns the programs into pixel-positioned block and
 * tick view models on an hour-aligned axis that UpdateTimelineNowIndicator and ScrollTimelineToNow
 * read. Favorites live in _favoriteItems, keyed by kind plus id, loaded from a JSON file and
 * written back on a background task. Playback progress and resume positions are delegated to
 * _continuity.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MimeLix.Windows.Services;
using FormsApplication = System.Windows.Forms.Application;
using FormsScreen = System.Windows.Forms.Screen;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfButton = System.Windows.Controls.Button;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfPoint = System.Windows.Point;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfVisibility = System.Windows.Visibility;

namespace MimeLix.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Returns a list parallel to schedule in which each program keeps its own cleaned description
    /// if it has one, otherwise takes one from descriptionSource matched by normalized title, first
    /// exactly and then by substring. An empty schedule is returned as is.
    /// </summary>
    private static IReadOnlyList<EpgProgram> EnrichTimelineDescriptions(
        IReadOnlyList<EpgProgram> schedule,
        IReadOnlyList<EpgProgram> descriptionSource)
    {
        if (schedule.Count == 0)
            return schedule;

        // Maps each normalized title in descriptionSource to the longest cleaned description seen
        // for it. If "Jornal" appears twice with descriptions of 40 and 120 characters, the
        // 120-character one is kept.
        var byTitle = new Dictionary<string, string>(StringComparer.Ordinal);
        if (descriptionSource.Count > 0)
        {
            foreach (var program in descriptionSource)
            {
                var cleaned = CleanEpgDescription(program.Description);
                if (cleaned.Length == 0)
                    continue;
                var titleKey = NormalizeTimelineTitleKey(program.Title);
                if (titleKey.Length == 0)
                    continue;
                if (!byTitle.TryGetValue(titleKey, out var existing) || cleaned.Length > existing.Length)
                    byTitle[titleKey] = cleaned;
            }
        }

        var enriched = new List<EpgProgram>(schedule.Count);
        var matched = 0;
        foreach (var program in schedule)
        {
            var direct = CleanEpgDescription(program.Description);
            if (direct.Length > 0)
            {
                // When trimming changed nothing, the original record is reused; otherwise a copy
                // carries the trimmed text.
                enriched.Add(direct == program.Description ? program : program with { Description = direct });
                continue;
            }

            var titleKey = NormalizeTimelineTitleKey(program.Title);
            if (titleKey.Length > 0 && byTitle.TryGetValue(titleKey, out var matchedDescription))
            {
                matched++;
                enriched.Add(program with { Description = matchedDescription });
                continue;
            }

            // Substring fallback, used only for keys of six or more characters so that short keys
            // like "news" do not match unrelated titles. Key "jornal" matches an entry keyed
            // "jornalnacional", and the reverse also holds. The first hit in dictionary
            // enumeration order wins, not the best one.
            string? containing = null;
            if (titleKey.Length >= 6)
            {
                foreach (var candidate in byTitle)
                {
                    if (candidate.Key.Contains(titleKey, StringComparison.Ordinal)
                        || titleKey.Contains(candidate.Key, StringComparison.Ordinal))
                    {
                        containing = candidate.Value;
                        break;
                    }
                }
            }

            if (containing is not null)
            {
                matched++;
                enriched.Add(program with { Description = containing });
            }
            else
            {
                // Unmatched programs whose description was only placeholder text get an empty
                // description instead of keeping the placeholder.
                enriched.Add(direct.Length == 0 && program.Description.Length > 0
                    ? program with { Description = string.Empty }
                    : program);
            }
        }

        PerformanceLog.Write(
            $"EPG timeline desc enrich schedule={schedule.Count} panel={descriptionSource.Count} matched={matched}");
        return enriched;
    }

    /// <summary>
    /// Applies CleanEpgDescription to every program. When no description changes, the input list
    /// itself is returned, which avoids a copy.
    /// </summary>
    private static IReadOnlyList<EpgProgram> SanitizeTimelineDescriptions(IReadOnlyList<EpgProgram> programs)
    {
        var changed = false;
        var sanitized = new List<EpgProgram>(programs.Count);
        foreach (var program in programs)
        {
            var cleaned = CleanEpgDescription(program.Description);
            if (cleaned == program.Description)
            {
                sanitized.Add(program);
            }
            else
            {
                changed = true;
                sanitized.Add(program with { Description = cleaned });
            }
        }

        return changed ? sanitized : programs;
    }

    /// <summary>
    /// Returns the trimmed description, or an empty string for null, blank or placeholder text. The
    /// checked phrases are grabber credit lines and the Portuguese "synopsis not available" notice
    /// in accented and unaccented spelling, matched case-insensitively anywhere in the text.
    /// </summary>
    private static string CleanEpgDescription(string? description)
    {
        if (string.IsNullOrWhiteSpace(description))
            return string.Empty;

        var trimmed = description.Trim();
        if (trimmed.Contains("WebGrab", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("TVguide Grabber", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("Sinopse não disponível", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("Sinopse nao disponivel", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return trimmed;
    }

    /// <summary>
    /// Builds a comparison key by decomposing to FormD, dropping non-spacing marks, keeping only
    /// letters and digits and lowercasing them. For example, "Ação 2!" becomes "acao2". Titles
    /// differing only in accents, case, spaces or punctuation therefore share a key.
    /// </summary>
    private static string NormalizeTimelineTitleKey(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
            return string.Empty;

        var decomposed = title.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(title.Length);
        foreach (var character in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) ==
                System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(character))
                builder.Append(char.ToLowerInvariant(character));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Without overrides the visible window runs from 12 hours before now to 48 hours after. Only
    /// programs overlapping that window are kept, sorted by start. Both view-model collections are
    /// cleared before rebuilding, so a call fully replaces the previous timeline.
    /// </summary>
    private void BuildLiveTimeline(
        IReadOnlyList<EpgProgram> programs,
        DateTimeOffset? windowStartOverride = null,
        DateTimeOffset? windowEndOverride = null)
    {
        var now = DateTimeOffset.Now;
        var windowStart = windowStartOverride ?? now.AddHours(-12);
        var windowEnd = windowEndOverride ?? now.AddHours(48);

        var ordered = programs
            .Where(program => program.Stop > windowStart && program.Start < windowEnd)
            .OrderBy(program => program.Start)
            .ToList();

        _liveTimelineBlocks.Clear();
        _liveTimelineTicks.Clear();

        if (ordered.Count == 0)
        {
            // Two messages separate a channel whose programs all fall outside the window from a
            // channel with no programs at all.
            LiveEpgTimelineStatusTextBlock.Text = programs.Count > 0
                ? "Programacao do painel desatualizada para este canal."
                : "Programacao nao disponivel para este canal.";
            LiveEpgTimelineStatusTextBlock.Visibility = WpfVisibility.Visible;
            LiveEpgTimelineScrollViewer.Visibility = WpfVisibility.Collapsed;
            LiveEpgTimelineNowLine.Visibility = WpfVisibility.Collapsed;
            LiveEpgTimelineNowChip.Visibility = WpfVisibility.Collapsed;
            return;
        }

        // Local time, as the blocks show it; the short EPG gives its times in UTC.
        var earliest = ordered[0].Start.ToLocalTime();
        // The axis is stretched to include the current time and then clamped to the window. If
        // programs span 14:20–17:05 and now is 13:40, the axis covers 13:40–17:05 before hour
        // rounding.
        var latest = ordered.Max(program => program.Stop).ToLocalTime();
        if (now < earliest) earliest = now;
        if (now > latest) latest = now;
        if (earliest < windowStart) earliest = windowStart;
        if (latest > windowEnd) latest = windowEnd;

        // Rounded outward to whole hours, so 13:40–17:05 becomes 13:00–18:00 and hour ticks line
        // up with the axis edges.
        _liveTimelineAxisStart = FloorToHour(earliest);
        _liveTimelineAxisEnd = CeilToHour(latest);

        foreach (var program in ordered)
        {
            // Only the start is clipped to the axis. A program beginning before the axis starts at
            // left 0, and its width counts from the axis start. Each block is 3 px narrower than
            // its duration to leave a gap, with a 10 px minimum. For example, a 14:30–15:00
            // program on a 13:00 axis gets left = 90 × TimelinePixelsPerMinute and width = 30 ×
            // TimelinePixelsPerMinute − 3.
            var start = program.Start < _liveTimelineAxisStart ? _liveTimelineAxisStart : program.Start;
            var left = (start - _liveTimelineAxisStart).TotalMinutes * TimelinePixelsPerMinute;
            var width = Math.Max(10, (program.Stop - start).TotalMinutes * TimelinePixelsPerMinute - 3);
            _liveTimelineBlocks.Add(new TimelineBlockVm(program, left, width));
        }

        // One tick per hour from axis start to axis end inclusive, shifted 2 px right of its hour.
        // A midnight tick shows the day label instead of the time and is flagged for separate
        // styling.
        for (var tick = _liveTimelineAxisStart; tick <= _liveTimelineAxisEnd; tick = tick.AddHours(1))
        {
            var left = (tick - _liveTimelineAxisStart).TotalMinutes * TimelinePixelsPerMinute + 2;
            var isMidnight = tick.Hour == 0;
            var label = isMidnight ? FormatTimelineDay(tick) : tick.ToString("HH:mm", TimelineCulture);
            _liveTimelineTicks.Add(new TimelineTickVm(left, label, isMidnight));
        }

        // Canvas width equals the axis length in pixels, which lets the scroll viewer's extent
        // cover the whole axis.
        LiveEpgTimelineCanvasHost.Width = (_liveTimelineAxisEnd - _liveTimelineAxisStart).TotalMinutes * TimelinePixelsPerMinute;
        LiveEpgTimelineStatusTextBlock.Visibility = WpfVisibility.Collapsed;
        LiveEpgTimelineScrollViewer.Visibility = WpfVisibility.Visible;
        UpdateTimelineNowIndicator();
        // Queued at Background priority so it runs after the pending layout pass. That way the
        // scroll viewer just made visible has a real ViewportWidth when the scroll target is
        // computed.
        Dispatcher.BeginInvoke(new Action(ScrollTimelineToNow), DispatcherPriority.Background);
    }

    private void UpdateTimelineNowIndicator()
    {
        // Does nothing while the panel is hidden or no timeline has been built, because the axis
        // fields would then be stale or unset.
        if (LiveEpgTimelinePanel.Visibility != WpfVisibility.Visible || _liveTimelineBlocks.Count == 0)
            return;

        var now = DateTimeOffset.Now;
        var offsetLeft = (now - _liveTimelineAxisStart).TotalMinutes * TimelinePixelsPerMinute;
        // The now line and chip appear only while the current time lies within the axis. For
        // example, after the axis end passes they are collapsed until the timeline is rebuilt.
        var inAxis = offsetLeft >= 0 && now <= _liveTimelineAxisEnd;
        if (inAxis)
        {
            LiveEpgTimelineNowLine.Margin = new Thickness(offsetLeft, 0, 0, 0);
            LiveEpgTimelineNowLine.Visibility = WpfVisibility.Visible;

            LiveEpgTimelineNowChipTextBlock.Text = now.ToString("HH:mm", TimelineCulture);
            // The chip sits 17 px left of the line, but never left of the canvas edge.
            LiveEpgTimelineNowChip.Margin = new Thickness(Math.Max(0, offsetLeft - 17), 0, 0, 0);
            LiveEpgTimelineNowChip.Visibility = WpfVisibility.Visible;
        }
        else
        {
            LiveEpgTimelineNowLine.Visibility = WpfVisibility.Collapsed;
            LiveEpgTimelineNowChip.Visibility = WpfVisibility.Collapsed;
        }

        LiveEpgTimelineDayTextBlock.Text = FormatTimelineDay(now);

        // Each block recomputes its own now-related state from the same timestamp used for the
        // line.
        foreach (var block in _liveTimelineBlocks)
            block.UpdateNow(now);
    }

    private void ScrollTimelineToNow()
    {
        if (LiveEpgTimelineScrollViewer.Visibility != WpfVisibility.Visible)
            return;
        // Scrolls so that the current time sits a quarter of the viewport from the left edge. With
        // an 800 px viewport, now ends up 200 px in, leaving more room for upcoming programs.
        // Offsets before the axis start clamp to 0.
        var nowOffset = (DateTimeOffset.Now - _liveTimelineAxisStart).TotalMinutes * TimelinePixelsPerMinute;
        var target = Math.Max(0, nowOffset - LiveEpgTimelineScrollViewer.ViewportWidth * 0.25);
        LiveEpgTimelineScrollViewer.ScrollToHorizontalOffset(target);
    }

    private void LiveEpgTimelineNow_Click(object sender, RoutedEventArgs e)
    {
        ScrollTimelineToNow();
    }

    private void LiveEpgTimelineToggle_Click(object sender, RoutedEventArgs e)
    {
        _liveTimelineCollapsed = !_liveTimelineCollapsed;
        LiveEpgTimelineRibbonHost.Visibility = _liveTimelineCollapsed ? WpfVisibility.Collapsed : WpfVisibility.Visible;
        LiveEpgTimelineToggleIcon.Text = _liveTimelineCollapsed ? "\uE70E" : "\uE70D"; // ChevronUp / ChevronDown
    }

    /// <summary>
    /// Day label such as the abbreviated weekday, day number and month, uppercased in
    /// TimelineCulture.
    /// </summary>
    private static string FormatTimelineDay(DateTimeOffset moment) =>
        moment.ToString("ddd., d MMM.", TimelineCulture).ToUpper(TimelineCulture);

    /// <summary>
    /// Drops minutes, seconds and fractions while keeping the offset, so the result is the same
    /// wall-clock hour in the same zone.
    /// </summary>
    private static DateTimeOffset FloorToHour(DateTimeOffset moment) =>
        new(moment.Year, moment.Month, moment.Day, moment.Hour, 0, 0, moment.Offset);

    /// <summary>
    /// Moves any time past the hour to the next hour. 15:00:00 exactly stays 15:00, while 15:00:30
    /// becomes 16:00.
    /// </summary>
    private static DateTimeOffset CeilToHour(DateTimeOffset moment)
    {
        var floored = FloorToHour(moment);
        return floored == moment ? floored : floored.AddHours(1);
    }

    private void FavoritesNav_Click(object sender, RoutedEventArgs e)
    {
        ShowFavorites();
    }

    private void ShowFavorites()
    {
        NavigateToMainSection(AppSection.Favorites, FavoritesNavButton, "Favoritos");
        RefreshFavoritesPanel();
    }

    /// <summary>
    /// Live items switch to the live section and play directly. For movies and series, the resume
    /// position is read before the catalog shell opens and stored in _pendingResumeSeekMs, and then
    /// the detail is shown and playback started.
    /// </summary>
    private async Task ResumeLastWatchedAsync()
    {
        if (_lastWatchedItem is null) return;
        var item = _lastWatchedItem;
        if (item.Kind == CatalogKind.Live)
        {
            await ShowLiveAsync();
            await PlayLiveChannelAsync(item);
            return;
        }

        var resumeMs = _continuity.GetResumeSeekMs(item);
        var navLabel = item.Kind == CatalogKind.Series ? "Series" : "Filmes";
        var heading = item.Kind == CatalogKind.Series ? "SERIES" : "FILMES";
        OpenCatalogShellFast(item.Kind, navLabel, heading);
        _pendingResumeSeekMs = resumeMs;
        PerformanceLog.Write(
            $"ResumeLastWatched id={item.Id} pendingMs={resumeMs} " +
            $"diskPos={_lastWatchedPositionMs} diskDur={_lastWatchedDurationMs}");
        ShowCatalogDetail(item, fromFavorites: true);
        await PlayCatalogDetailAsync(item, fromFavorites: true);
    }

    private void SetLastWatched(StreamItem item)
    {
        _continuity.SetLastWatched(item);
        UpdateHomeContinueCard();
    }

    /// <summary>
    /// Does nothing without a current catalog item. Finishing forces a save just like force does.
    /// The home card and detail actions refresh only when the continuity store reports that
    /// something was saved.
    /// </summary>
    private void PersistPlaybackProgress(bool force = false, bool finished = false)
    {
        var item = _currentCatalogPlaybackItem;
        if (item is null) return;
        var result = _continuity.PersistProgress(item, force || finished, finished);
        if (!result.Saved)
            return;
        // Episode cards are updated by id only when the episode's stored progress changed.
        if (result.EpisodeProgressChanged)
            UpdateVisibleEpisodeCardProgress(item.Id);
        try
        {
            UpdateHomeContinueCard();
            if (CatalogDetailPanel.Visibility == WpfVisibility.Visible && _selectedCatalogItem is not null)
                UpdateCatalogDetailPlaybackActions(_selectedCatalogItem);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs only when the continuity store reports that a pending resume seek was applied for the
    /// current item. It then marks a frame as rendered, restarts the render and progress timers and
    /// shows the player controls, so the UI reflects the new position.
    /// </summary>
    private void TryApplyPendingResumeSeek()
    {
        if (!_continuity.TryApplyPendingResume(
                _currentCatalogPlaybackItem,
                _playbackStartedAt,
                _playbackEngine.LastFrameAt,
                out _))
            return;
        _playbackEngine.NoteFrameRendered();
        EnsurePlaybackRenderTimerRunning();
        EnsurePlayerProgressTimerRunning();
        UpdateNativePlayerControls();
        ShowPlayerChrome();
    }

    /// <summary>
    /// A missing file leaves the list untouched. A file that fails to read or parse leaves it
    /// empty. Entries whose kind and id repeat an earlier one are dropped, so the first occurrence
    /// wins.
    /// </summary>
    private void LoadFavorites()
    {
        try
        {
            if (!File.Exists(_favoritesFilePath))
                return;
            var stored = JsonSerializer.Deserialize<List<StoredFavorite>>(File.ReadAllText(_favoritesFilePath), JsonOptions.Default)
                         ?? new List<StoredFavorite>();
            _favoriteItems.Clear();
            foreach (var favorite in stored)
            {
                var item = favorite.ToStreamItem();
                if (_favoriteItems.All(existing => FavoriteKey(existing) != FavoriteKey(item)))
                    _favoriteItems.Add(item);
            }
        }
        catch
        {
            _favoriteItems.Clear();
        }
    }

    /// <summary>
    /// Serializes a snapshot of the list on the calling thread, then writes it on a background
    /// task. If serialization fails, nothing is written.
    /// </summary>
    private void SaveFavorites()
    {
        string json;
        try
        {
            var stored = _favoriteItems.Select(StoredFavorite.FromStreamItem).ToList();
            json = JsonSerializer.Serialize(stored, new JsonSerializerOptions(JsonOptions.Default) { WriteIndented = true });
        }
        catch
        {
            return;
        }

        // Each call takes a new version number. A queued write whose version is no longer the
        // latest skips itself once it gets the lock, so three quick toggles may write only the
        // last snapshot. The semaphore keeps writes to the file from overlapping.
        var version = Interlocked.Increment(ref _favoritesWriteVersion);
        var path = _favoritesFilePath;
        TaskObserver.Forget(Task.Run(async () =>
        {
            await _favoritesWriteLock.WaitAsync();
            try
            {
                if (version != Volatile.Read(in _favoritesWriteVersion))
                    return;
                // The folder is created on demand, so the first save works even before the
                // settings directory exists.
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);
                await File.WriteAllTextAsync(path, json);
            }
            catch (Exception ex)
            {
                PerformanceLog.Write($"Favorites save failed error={ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                _favoritesWriteLock.Release();
            }
        }), "favorites-save");
    }

    /// <summary>
    /// Adds the item if no favorite shares its key, otherwise removes the first match. The file
    /// save, the panel refresh and the visual refresh follow either way.
    /// </summary>
    private void ToggleFavorite(StreamItem item)
    {
        var key = FavoriteKey(item);
        var index = _favoriteItems.FindIndex(candidate => FavoriteKey(candidate) == key);
        if (index >= 0)
            _favoriteItems.RemoveAt(index);
        else
            _favoriteItems.Add(item);
        SaveFavorites();
        RefreshFavoritesPanelIfVisible();
        RefreshFavoriteVisuals(item);
    }

    /// <summary>
    /// Unlike ToggleFavorite, this removes every entry with the key and never adds one.
    /// </summary>
    private void RemoveFavorite(StreamItem item)
    {
        var key = FavoriteKey(item);
        _favoriteItems.RemoveAll(candidate => FavoriteKey(candidate) == key);
        SaveFavorites();
        RefreshFavoritesPanelIfVisible();
        RefreshFavoriteVisuals(item);
    }

    private void RefreshFavoritesPanelIfVisible()
    {
        if (FavoritesPanel.Visibility == Visibility.Visible)
            RefreshFavoritesPanel();
    }

    /// <summary>
    /// Applies the global search query and sorts by kind enum order, then name. The count text uses
    /// the singular only for exactly one item, and the empty state replaces the list when nothing
    /// matches.
    /// </summary>
    private void RefreshFavoritesPanel()
    {
        var items = FilterStreamItems(_favoriteItems, _globalSearchQuery)
            .OrderBy(item => item.Kind)
            .ThenBy(item => item.Name)
            .ToList();
        FavoritesCountTextBlock.Text = items.Count == 1 ? "1 item" : $"{items.Count} itens";
        FavoritesEmptyState.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        FavoritesItemsControl.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        FavoritesItemsControl.ItemsSource = null;
        FavoritesItemsControl.ItemsSource = items;
    }

    /// <summary>
    /// Only favorite buttons currently in the live list and catalog visual trees are updated.
    /// Buttons created later get their state from FavoriteButton_Loaded.
    /// </summary>
    private void RefreshFavoriteVisuals(StreamItem changed)
    {
        var changedKey = FavoriteKey(changed);
        UpdateFavoriteButtonsIn(LiveChannelListBox, changedKey);
        UpdateFavoriteButtonsIn(CatalogItemsControl, changedKey);
        if (_selectedCatalogItem is not null)
            UpdateCatalogFavoriteButton(_selectedCatalogItem);
    }

    /// <summary>
    /// Walks the visual tree depth first. A favorite button is recognized by its "favorite" tag and
    /// StreamItem data context, and the walk does not descend into it. Buttons whose item has a
    /// different key are left unchanged.
    /// </summary>
    private void UpdateFavoriteButtonsIn(DependencyObject root, string key)
    {
        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < childCount; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is System.Windows.Controls.Button button
                && button.Tag as string == "favorite"
                && button.DataContext is StreamItem item)
            {
                if (FavoriteKey(item) == key)
                    UpdateFavoriteButtonVisual(button);
            }
            else
            {
                UpdateFavoriteButtonsIn(child, key);
            }
        }
    }

    private bool IsFavorite(StreamItem item)
    {
        var key = FavoriteKey(item);
        return _favoriteItems.Any(candidate => FavoriteKey(candidate) == key);
    }

    /// <summary>
    /// Key format is kind and id joined by a colon, so the same id under live and series counts as
    /// two different favorites.
    /// </summary>
    private static string FavoriteKey(StreamItem item) => $"{item.Kind}:{item.Id}";

    private bool IsEpisodeWatched(SeriesEpisode episode) => _continuity.IsEpisodeWatched(episode);

    private double GetEpisodeProgressPercent(SeriesEpisode episode) => _continuity.GetEpisodeProgressPercent(episode);

    private void FavoriteButton_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button button)
            UpdateFavoriteButtonVisual(button);
    }

    /// <summary>
    /// The click is marked handled even when the data context is not a StreamItem, so it never
    /// bubbles on to ancestors.
    /// </summary>
    private void ToggleFavorite_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is StreamItem item)
        {
            ToggleFavorite(item);
            if (sender is System.Windows.Controls.Button button)
                UpdateFavoriteButtonVisual(button);
        }

        e.Handled = true;
    }

    private void RemoveFavorite_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is StreamItem item)
            RemoveFavorite(item);
        e.Handled = true;
    }

    /// <summary>
    /// Live favorites switch to the live section and start playing. Movies and series open their
    /// catalog section and show the detail panel without starting playback.
    /// </summary>
    private async void FavoriteItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: StreamItem item })
            return;

        if (item.Kind == CatalogKind.Live)
        {
            await ShowLiveAsync();
            await PlayLiveChannelAsync(item);
            return;
        }

        var navLabel = item.Kind == CatalogKind.Series ? "Series" : "Filmes";
        var heading = item.Kind == CatalogKind.Series ? "SERIES" : "FILMES";
        await ShowCatalogAsync(item.Kind, navLabel, heading);
        ShowCatalogDetail(item);
    }

    private void CatalogFavorite_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedCatalogItem is null)
            return;
        ToggleFavorite(_selectedCatalogItem);
        UpdateCatalogFavoriteButton(_selectedCatalogItem);
    }

    /// <summary>
    /// Skips buttons whose content is not a TextBlock icon. Otherwise it colors the icon and sets
    /// the tooltip from the current favorite state.
    /// </summary>
    private void UpdateFavoriteButtonVisual(System.Windows.Controls.Button button)
    {
        if (button.DataContext is not StreamItem item || button.Content is not WpfTextBlock icon)
            return;
        var isFavorite = IsFavorite(item);
        icon.Foreground = isFavorite ? FavoriteOnBrush : FavoriteOffBrush;
        button.ToolTip = isFavorite ? "Remover dos favoritos" : "Adicionar aos favoritos";
    }

    private void UpdateCatalogFavoriteButton(StreamItem item)
    {
        var isFavorite = IsFavorite(item);
        CatalogFavoriteIconTextBlock.Foreground = isFavorite ? FavoriteOnBrush : FavoriteDetailOffBrush;
        CatalogFavoriteTextBlock.Text = isFavorite ? "Remover dos favoritos" : "Adicionar aos favoritos";
    }

    private void HomeNav_Click(object sender, RoutedEventArgs e)
    {
        ShowHome();
    }

    /// <summary>
    /// Reloads home visuals only while both the home panel and the shell are visible and
    /// _homeVisualCts is null. This keeps timer ticks from starting loads over one another.
    /// </summary>
    private void HomeRefreshTimer_Tick(object? sender, EventArgs e)
    {
        if (HomePanel.Visibility == Visibility.Visible
            && ShellView.Visibility == Visibility.Visible
            && _homeVisualCts is null)
        {
            TaskObserver.Forget(LoadHomeVisualsAsync(), "home-visuals");
        }
    }

    private async void HomeLaunches_Click(object sender, RoutedEventArgs e)
    {
        await ShowCatalogAsync(CatalogKind.Vod, "Filmes", "FILMES",
            "lancamento", "novidade", "cinema");
    }

    private void HomeRowScrollLeft_Click(object sender, RoutedEventArgs e) => ScrollHomeRow(sender, -1);
    private void HomeRowScrollRight_Click(object sender, RoutedEventArgs e) => ScrollHomeRow(sender, 1);

    /// <summary>
    /// Climbs at most eight parents from the clicked arrow, looking for a Grid. The first
    /// ScrollViewer child of that Grid is scrolled and the method returns. A Grid without a
    /// ScrollViewer child is passed over and the climb continues.
    /// </summary>
    private void ScrollHomeRow(object sender, int direction)
    {
        if (sender is not DependencyObject source)
            return;
        var parent = source;
        for (var i = 0; i < 8 && parent is not null; i++)
        {
            parent = VisualTreeHelper.GetParent(parent);
            if (parent is not System.Windows.Controls.Grid grid)
                continue;
            foreach (var child in grid.Children)
            {
                if (child is not System.Windows.Controls.ScrollViewer viewer)
                    continue;
                // Layout is forced first so extent and viewport reflect the current content. Rows
                // with at most 1 px of scroll range are left alone.
                viewer.UpdateLayout();
                var extent = viewer.ExtentWidth;
                var viewport = viewer.ViewportWidth;
                var maxOffset = Math.Max(0, extent - viewport);
                if (maxOffset <= 1)
                    return;

                // Continue rows move by whole tiles of 270 px plus a 16 px gap. With a 1000 px
                // viewport that is floor(1000 / 286) = 3 tiles, or 858 px. Other rows move by 90%
                // of the viewport but at least 480 px: 900 px for a 1000 px viewport, 480 px for a
                // 400 px one.
                var continueRow = viewer.Name is "HomeContinueMoviesScrollViewer" or "HomeContinueSeriesScrollViewer";
                var tileStep = 270d + 16d;
                var columns = Math.Max(1, (int)Math.Floor(viewport / tileStep));
                var step = continueRow
                    ? columns * tileStep
                    : Math.Max(viewport * 0.9, 480);
                // The target is clamped to the scroll range. Continue rows jump straight to it,
                // while other rows animate there.
                var target = Math.Clamp(viewer.HorizontalOffset + direction * step, 0, maxOffset);
                if (continueRow)
                    viewer.ScrollToHorizontalOffset(target);
                else
                    AnimateHomeRowScroll(viewer, target);
                return;
            }
        }
    }
}
