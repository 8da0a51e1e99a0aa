/*
 * Builds and wires the main window: it creates the playback player, engine and continuity store,
 * registers the video hosts and player overlays, sets up the dispatcher timers, restores
 * favorites, progress and settings, then starts auto-login once the window loads. Most of the
 * underscore-named members are properties that forward to session objects (catalog, live, home,
 * continuity, engine), so the state lives in those objects and not in this class. The file also
 * runs the background update check and install flow, and the failover that moves a signed-in
 * session to another saved server after repeated list-load failures. A closing handler flushes
 * progress, settings and the log.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MimeLix.Windows.Controls;
using MimeLix.Windows.Services;

namespace MimeLix.Windows
{
    public partial class MainWindow : Window, IDisposable
    {
        /// <summary>
        /// Read-only view of the engine's start time; nothing in this class can set it.
        /// </summary>
        private System.DateTimeOffset _playbackStartedAt
        {
            get => _playbackEngine.PlayStartedAt;
        }

        /// <summary>
        /// The catalog state below is stored in _catalogSession, so anything else holding that
        /// session sees the same values as this window.
        /// </summary>
        private IReadOnlyList<StreamItem> _catalogItems
        {
            get => _catalogSession.Items;
            set => _catalogSession.Items = value;
        }

        private string _catalogPageTitle
        {
            get => _catalogSession.PageTitle;
            set => _catalogSession.PageTitle = value;
        }

        private int _catalogPageIndex
        {
            get => _catalogSession.PageIndex;
            set => _catalogSession.PageIndex = value;
        }

        private int _catalogPageSize
        {
            get => _catalogSession.PageSize;
            set => _catalogSession.PageSize = value;
        }

        /// <summary>
        /// Live channel state is kept in _liveSession, separate from the catalog session.
        /// </summary>
        private IReadOnlyList<StreamItem> _currentLiveChannels
        {
            get => _liveSession.Channels;
            set => _liveSession.Channels = value;
        }

        private CatalogKind _currentCatalogKind
        {
            get => _catalogSession.Kind;
            set => _catalogSession.Kind = value;
        }

        private StreamItem? _selectedCatalogItem
        {
            get => _catalogSession.SelectedItem;
            set => _catalogSession.SelectedItem = value;
        }

        private StreamItem? _currentCatalogPlaybackItem
        {
            get => _catalogSession.PlaybackItem;
            set => _catalogSession.PlaybackItem = value;
        }

        private SeriesDetail? _selectedSeriesDetail
        {
            get => _catalogSession.SelectedSeriesDetail;
            set => _catalogSession.SelectedSeriesDetail = value;
        }

        private SeriesSeason? _selectedSeriesSeason
        {
            get => _catalogSession.SelectedSeriesSeason;
            set => _catalogSession.SelectedSeriesSeason = value;
        }

        private SeriesDetail? _seriesPlaybackContext
        {
            get => _catalogSession.SeriesPlaybackContext;
            set => _catalogSession.SeriesPlaybackContext = value;
        }

        private StreamItem? _currentLiveItem
        {
            get => _liveSession.CurrentItem;
            set => _liveSession.CurrentItem = value;
        }

        private PlayResponse? _catalogCurrentPlay
        {
            get => _catalogSession.CurrentPlay;
            set => _catalogSession.CurrentPlay = value;
        }

        private PlayResponse? _currentLivePlay
        {
            get => _liveSession.CurrentPlay;
            set => _liveSession.CurrentPlay = value;
        }

        /// <summary>
        /// The last-watched values are read-only here because _continuity owns and updates them.
        /// </summary>
        private StreamItem? _lastWatchedItem
        {
            get => _continuity.LastItem;
        }

        private long _lastWatchedPositionMs
        {
            get => _continuity.LastPositionMs;
        }

        private long _lastWatchedDurationMs
        {
            get => _continuity.LastDurationMs;
        }

        /// <summary>
        /// Settable so the window can queue a seek that continuity applies once playback can take
        /// it.
        /// </summary>
        private long _pendingResumeSeekMs
        {
            get => _continuity.PendingResumeSeekMs;
            set => _continuity.PendingResumeSeekMs = value;
        }

        private long _seekFeedbackTargetMs
        {
            get => _continuity.SeekFeedbackTargetMs;
        }

        private IReadOnlyList<StreamItem> _catalogSourceItems
        {
            get => _catalogSession.SourceItems;
            set => _catalogSession.SourceItems = value;
        }

        private string? _catalogSourceCategoryId
        {
            get => _catalogSession.SourceCategoryId;
            set => _catalogSession.SourceCategoryId = value;
        }

        private string? _liveSourceCategoryId
        {
            get => _liveSession.SourceCategoryId;
            set => _liveSession.SourceCategoryId = value;
        }

        /// <summary>
        /// The getter casts with "as", so it yields null both when no host is active and when the
        /// engine's active host is some other kind of host.
        /// </summary>
        private MpvVideoHost? _activePlaybackHost
        {
            get => _playbackEngine.ActiveHost as MpvVideoHost;
            // Assigning null clears the engine's active host, and any other value activates that
            // host; the engine holds the real state.
            set
            {
                if (value == null)
                {
                    _playbackEngine.ClearActiveHost();
                    return;
                }
                _playbackEngine.ActivateHost(value);
            }
        }

        private bool _homeVisualsLoaded
        {
            get => _homeSession.VisualsLoaded;
            set => _homeSession.VisualsLoaded = value;
        }

        private IReadOnlyList<StreamItem> _homeHeroItems
        {
            get => _homeSession.HeroItems;
            set => _homeSession.HeroItems = value;
        }

        private int _homeHeroImageOffset
        {
            get => _homeSession.HeroImageOffset;
            set => _homeSession.HeroImageOffset = value;
        }

        /// <summary>
        /// These collections are created once and kept, so bound item controls see changes without
        /// being rebound.
        /// </summary>
        private readonly ObservableCollection<StreamItem> _catalogPageCollection = new();
        private readonly ObservableCollection<TimelineBlockVm> _liveTimelineBlocks = new();
        private readonly ObservableCollection<TimelineTickVm> _liveTimelineTicks = new();
        /// <summary>
        /// A one-slot semaphore, so only one favorites write runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _favoritesWriteLock = new(1, 1);
        /// <summary>
        /// One scroll timer for each home row's ScrollViewer, looked up by the viewer itself.
        /// </summary>
        private readonly Dictionary<ScrollViewer, DispatcherTimer> _homeRowScrollTimers = new();
        /// <summary>
        /// MinValue means no catalog warm-up has run yet, so any time comparison treats it as long
        /// overdue.
        /// </summary>
        private DateTimeOffset _catalogWarmupAt = DateTimeOffset.MinValue;
        private IReadOnlyList<LiveQualityOption> _liveQualityOptions = Array.Empty<LiveQualityOption>();
        private IReadOnlyList<StreamItem> _catalogCrossSearchItems = Array.Empty<StreamItem>();
        private ObservableCollection<StreamItem> _liveChannelCollection = new();

        // Auto-update
        private readonly DispatcherTimer _updateTimer = new DispatcherTimer(DispatcherPriority.Background);

        /// <summary>
        /// Each of these helpers is created once per window and lives for the whole window.
        /// </summary>
        private readonly MimeLixApiClient _apiClient = new();
        private readonly AuthCredentialStore _credentialStore = new();
        private readonly EpgService _epgService = new();
        private readonly PlaybackPowerRequest _playbackPowerRequest = new();
        private readonly PlayerChromeCoordinator _playerChrome = new();
        private readonly CatalogSession _catalogSession = new();
        private readonly LiveSession _liveSession = new();
        private readonly HomeSession _homeSession = new();
        private readonly SectionCoordinator _sectionCoordinator = new();
        private readonly LivePlaybackPriorityCoordinator _livePlaybackPriority = new();
        private readonly DispatcherTimer _playbackRenderTimer = new(DispatcherPriority.Background);
        private readonly DispatcherTimer _playbackRecoveryTimer = new(DispatcherPriority.Background);
        private readonly DispatcherTimer _playerChromeHideTimer = new(DispatcherPriority.Normal);
        private readonly DispatcherTimer _playerPointerPollTimer = new(DispatcherPriority.Input);
        private readonly DispatcherTimer _playerProgressTimer = new(DispatcherPriority.Background);
        private readonly DispatcherTimer _searchDebounceTimer = new(DispatcherPriority.Background);
        private readonly DispatcherTimer _homeRefreshTimer = new(DispatcherPriority.Background);
        /// <summary>
        /// Two semaphores that each let up to two home visual lookups or catalog requests run at
        /// once.
        /// </summary>
        private readonly SemaphoreSlim _homeVisualLookupThrottle = new(2);
        private readonly SemaphoreSlim _homeCatalogRequestThrottle = new(2);
        private readonly List<StreamItem> _favoriteItems = new();
        /// <summary>
        /// Favorites are stored as JSON in the same per-user local application data folder that
        /// InitializeUpdates uses for downloads.
        /// </summary>
        private readonly string _favoritesFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MimeLix TV",
            "favorites.json");

        /// <summary>
        /// Defaults that stay in effect when LoadPersistedSettings fails before it overwrites them.
        /// </summary>
        private string _selectedStreamFormat = "auto";
        private List<SeriesEpisodeCard> _selectedSeasonEpisodeCards = new();

        private string _globalSearchQuery = string.Empty;
        private int _nativeVolume = 100;
        private bool _hidePlayerCursorWhenIdle = true;
        /// <summary>
        /// Its token is passed to auto-login, manual login, the update check and install, and
        /// failover, so all of them can be cancelled as one.
        /// </summary>
        private readonly CancellationTokenSource _windowLifetimeCts = new();

        public MainWindow()
        {
            // Must run first because every named element used below (video views, overlays, text
            // boxes) is created here.
            InitializeComponent();
            _liveEpg = new LiveEpgCoordinator(_apiClient, _epgService);
            RegisterMainSections();
            FitInitialWindowToWorkingArea();
            // The player has to exist before continuity and the engine, since both are given it.
            _playbackPlayer = new MpvPlayer();
            _continuity = new PlaybackContinuity(_playbackPlayer, null);
            // The engine gets a synchronization context tied to this window's dispatcher.
            _playbackEngine = new PlaybackEngine(_playbackPlayer, null, new DispatcherSynchronizationContext(Dispatcher));
            _playbackEngine.PlaybackStateChanged += PlaybackStateChanged;
            // The monitor's callback is posted to the dispatcher at Background priority, so
            // OnNetworkAvailabilityChanged runs on the UI thread whichever thread raised it.
            _networkMonitor = new NetworkAvailabilityMonitor(available =>
            {
                Dispatcher.BeginInvoke(new Action(() => OnNetworkAvailabilityChanged(available)), DispatcherPriority.Background);
            });
            // The render timer is stopped during a surface change only when the player draws
            // through its own presenter.
            _playbackEngine.SurfaceTransitionStarting += (_, _) =>
            {
                if (!_playbackPlayer.UsesExternalPresenter)
                    StopPlaybackRenderTimer();
            };
            // Once the surface change is done, the render, recovery and pointer-poll timers are
            // brought back.
            _playbackEngine.SurfaceTransitionCompleted += (_, _) =>
            {
                EnsurePlaybackRenderTimerRunning();
                EnsurePlaybackRecoveryTimerRunning();
                EnsurePlayerPointerPollTimerRunning();
            };
            RegisterPlaybackHost(LiveVideoView);
            RegisterPlaybackHost(CatalogVideoView);
            RegisterPlaybackHost(OverlayVideoView);
            RegisterPlaybackHost(FullscreenVideoView);
            RegisterPlayerOverlay(LivePlayerControlsOverlay);
            RegisterPlayerOverlay(CatalogPlayerControlsOverlay);
            RegisterPlayerOverlay(FullscreenPlayerControlsOverlay);
            RegisterPlayerChromeSurfaces();
            // The title bar theme needs a window handle, which exists only after
            // SourceInitialized, so it is applied from that event.
            SourceInitialized += (_, _) => ApplyWindowTitleBarTheme();
            // With an external presenter the timer only needs to tick every 250 ms; otherwise it
            // uses the fallback render interval.
            _playbackRenderTimer.Interval = _playbackPlayer.UsesExternalPresenter
                ? TimeSpan.FromMilliseconds(250)
                : PlaybackFallbackRenderInterval;
            _playbackRenderTimer.Tick += PlaybackRenderTimer_Tick;
            _playbackRecoveryTimer.Interval = TimeSpan.FromSeconds(2);
            _playbackRecoveryTimer.Tick += PlaybackRecoveryTimer_Tick;
            _playerChromeHideTimer.Interval = TimeSpan.FromSeconds(3);
            _playerChromeHideTimer.Tick += PlayerChromeHideTimer_Tick;
            _playerPointerPollTimer.Interval = TimeSpan.FromMilliseconds(110);
            _playerPointerPollTimer.Tick += PlayerPointerPollTimer_Tick;
            _playerProgressTimer.Interval = TimeSpan.FromMilliseconds(500);
            _playerProgressTimer.Tick += PlayerProgressTimer_Tick;
            _searchDebounceTimer.Interval = TimeSpan.FromMilliseconds(300);
            _searchDebounceTimer.Tick += SearchDebounceTimer_Tick;
            // Of the timers set up here, only the home refresh timer is started in the
            // constructor; the playback and search timers are left stopped.
            _homeRefreshTimer.Interval = TimeSpan.FromMinutes(1);
            _homeRefreshTimer.Tick += HomeRefreshTimer_Tick;
            _homeRefreshTimer.Start();
            // Favorites, continuity and settings are loaded before the panels and continue card
            // are drawn, so those draw from loaded data.
            LoadFavorites();
            _continuity.Load();
            // This has to come after the engine is built, because it sets the engine's volume.
            LoadPersistedSettings();
            UpdateSettingsSelectionStyles();
            RefreshFavoritesPanel();
            UpdateHomeContinueCard();
            // The home rows start empty until the home data loads.
            HomeRowsItemsControl.ItemsSource = Array.Empty<HomeContentRow>();
            UsernameTextBox.Focus();
            SettingsVersionTextBlock.Text = $"MimeLix TV {AppVersion}";
            // Any failure while setting the login version text is swallowed, so it cannot stop
            // construction.
            try
            {
                LoginVersionTextBlock.Text = AppVersion;
            }
            catch
            {
            }
            // Auto-login waits for Loaded, so the window is on screen first; TaskObserver.Forget
            // takes the task under the label "auto-login".
            Loaded += (_, _) => TaskObserver.Forget(TryAutoLoginAsync(_windowLifetimeCts.Token), "auto-login");

            // Both update setup and failover setup catch or avoid their own failures, so neither
            // can stop the window from opening.
            InitializeUpdates();
            InitializeUpstreamFailover();

            Closing += (_, e) =>
            {
                try
                {
                    // Progress is saved with force first, and then each store is flushed, so
                    // pending writes reach disk before the window goes.
                    PersistPlaybackProgress(force: true);
                    _continuity.Flush();
                    AppSettingsStore.Flush();
                    PerformanceLog.Flush();
                }
                catch (Exception ex)
                {
                    // Only the exception's type name is logged, and closing goes on.
                    PerformanceLog.Write($"Closing persist failed: {ex.GetType().Name}");
                }
            };
        }

        /// <summary>
        /// Only shrinks the window, never grows it, and keeps a 64-pixel margin. For example, with
        /// a 1366×728 work area, a 1600-wide window becomes max(MinWidth, 1302) = 1302 wide. If the
        /// work area minus 64 is below MinWidth, MinWidth is used.
        /// </summary>
        private void FitInitialWindowToWorkingArea()
        {
            var workArea = SystemParameters.WorkArea;
            var maxWidth = Math.Max(MinWidth, workArea.Width - 64);
            var maxHeight = Math.Max(MinHeight, workArea.Height - 64);
            Width = Math.Min(Width, maxWidth);
            Height = Math.Min(Height, maxHeight);
        }

        private static string AppVersion =>
            "v" + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0");

        private void ApplyWindowTitleBarTheme()
        {
            // Before the window's source is created the handle is zero, and the method simply does
            // nothing.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero)
                return;
            int dark = 1;
            // Dark mode is requested through both attribute ids the class defines, so whichever
            // one the running Windows understands takes effect.
            DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref dark, Marshal.SizeOf<int>());
            DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkModeBefore20H1, ref dark, Marshal.SizeOf<int>());
            int captionColor = DarkCaptionColorRef;
            // A COLORREF of zero is black, so the border is drawn black.
            int borderColor = 0x000000;
            int textColor = LightTextColorRef;
            DwmSetWindowAttribute(hwnd, DwmwaCaptionColor, ref captionColor, Marshal.SizeOf<int>());
            DwmSetWindowAttribute(hwnd, DwmwaBorderColor, ref borderColor, Marshal.SizeOf<int>());
            DwmSetWindowAttribute(hwnd, DwmwaTextColor, ref textColor, Marshal.SizeOf<int>());
        }

        /// <summary>
        /// Com enabled, DWMWA_BORDER_COLOR = DWMWA_COLOR_NONE (-2) remove a borda da janela;
        /// caso contrário reaplica o tema da barra de título.
        /// </summary>
        private void ApplyBorderlessFullscreenChrome(bool enabled)
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero)
                return;
            // Only the border attribute changes when this is enabled; the caption and text colors
            // stay as they were.
            if (enabled)
            {
                int none = DwmwaColorNone;
                DwmSetWindowAttribute(hwnd, DwmwaBorderColor, ref none, Marshal.SizeOf<int>());
            }
            else
            {
                // Turning it off re-runs the full theme, which sets the border back to black along
                // with every other attribute.
                ApplyWindowTitleBarTheme();
            }
        }

        /// <summary>
        /// Each token is cancelled and then set to null, so the next load of that list creates a
        /// new one and does not reuse a cancelled token.
        /// </summary>
        private void CancelPendingListLoads()
        {
            _homeVisualCts?.Cancel();
            _homeVisualCts = null;
            _catalogSession.CancelBrowseLoad();
            CancelCatalogPageHydration();
            _liveLoadCts?.Cancel();
            _liveLoadCts = null;
        }

        /// <summary>
        /// The username is trimmed but the password is passed exactly as typed.
        /// </summary>
        private async void LoginButton_Click(object sender, RoutedEventArgs e)
            => await AttemptLoginAsync(UsernameTextBox.Text.Trim(), PasswordBox.Password, _windowLifetimeCts.Token);

        /// <summary>
        /// Any exception is swallowed. Values assigned before the failure stay, and the rest keep
        /// their defaults.
        /// </summary>
        private void LoadPersistedSettings()
        {
            try
            {
                var settings = AppSettingsStore.Load();
                _selectedStreamFormat = settings.StreamFormat;
                _hidePlayerCursorWhenIdle = settings.HidePlayerCursorWhenIdle;
                HidePlayerCursorCheckBox.IsChecked = settings.HidePlayerCursorWhenIdle;
                KeepConnectedCheckBox.IsChecked = settings.KeepConnected;
                GroupChannelsCheckBox.IsChecked = settings.GroupChannels;
                SendErrorReportsCheckBox.IsChecked = settings.SendErrorReports;
                if (!string.IsNullOrWhiteSpace(settings.EpgSources))
                    EpgSourceTextBox.Text = settings.EpgSources;
                // The engine receives _nativeVolume rather than settings.Volume, so it uses
                // whatever value the slider sync leaves in that field.
                SyncNativeVolumeSliders(settings.Volume);
                _playbackEngine.SetVolume(_nativeVolume);
            }
            catch
            {
            }
        }

        private void SaveCurrentSettings()
        {
            // The stored settings are loaded first, so fields not written here, such as the saved
            // server list, are kept.
            var settings = AppSettingsStore.Load();
            settings.StreamFormat = _selectedStreamFormat;
            settings.Volume = _nativeVolume;
            settings.HidePlayerCursorWhenIdle = _hidePlayerCursorWhenIdle;
            // A null (indeterminate) checkbox state counts as checked, because only an explicit
            // false is treated as off.
            settings.KeepConnected = KeepConnectedCheckBox.IsChecked != false;
            settings.EpgSources = EpgSourceTextBox.Text ?? string.Empty;
            settings.GroupChannels = GroupChannelsCheckBox.IsChecked != false;
            settings.SendErrorReports = SendErrorReportsCheckBox.IsChecked != false;
            // There is no try/catch here, so a save failure reaches the calling click handler.
            AppSettingsStore.Save(settings);
        }

        private void SendErrorReportsOption_Click(object sender, RoutedEventArgs e)
            => SaveCurrentSettings();

        private void GroupChannelsOption_Click(object sender, RoutedEventArgs e)
        {
            SaveCurrentSettings();
            // With no channels loaded yet, only the setting is saved; the filter is applied on the
            // next load.
            if (_currentLiveChannels.Count > 0)
            {
                ApplyLiveSearchFilter();
                UpdateLiveQualityOptions(_currentLiveItem);
            }
        }

        /// <summary>
        /// Marks whichever of the three stream-format buttons matches the stored format.
        /// </summary>
        private void UpdateSettingsSelectionStyles()
            => SetSelectedOption(_selectedStreamFormat, new[] { StreamAutoButton, StreamTsButton, StreamHlsButton });

        private void InitializeUpdates()
        {
            try
            {
                // The version is cut to three parts, and an absent build number (-1) becomes 0.
                // For example, 1.2 becomes 1.2.0, and a missing version becomes 0.0.0.
                var assemblyVersion = typeof(App).Assembly.GetName().Version ?? new Version(0, 0, 0);
                var currentVersion = new Version(assemblyVersion.Major, assemblyVersion.Minor, Math.Max(0, assemblyVersion.Build));
                var manifestUrl = "https://updates.example/downloads/atualizacao-pc.json";
                var publicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEmd8KlUucnk+Ie/k5KfWTUs1dIdti15Gl9pKJtVvHCQxG+XFyJPY+DX+5Rmuf/jm+tghnEbdfHkNIiAGyNnqlUQ==";
                // Downloads go to a folder under the per-user local application data directory.
                _updateService = new UpdateService(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MimeLix TV", "atualizacao"),
                    currentVersion,
                    publicKey,
                    null,
                    manifestUrl,
                    2_000_000L);
                // Old downloads are cleaned up at every start, before the first check.
                _updateService.CleanupOldDownloads();
                // The first check comes one minute after start, and the tick handler then
                // lengthens the interval.
                _updateTimer.Interval = TimeSpan.FromMinutes(1);
                _updateTimer.Tick += UpdateTimer_Tick;
                _updateTimer.Start();
            }
            catch (Exception ex)
            {
                // If setup fails, the error is logged and the update timer is never started, so no
                // checks run for this window.
                PerformanceLog.Write("Update init failed error=" + ex.GetType().Name);
            }
        }

        private async void UpdateTimer_Tick(object? sender, EventArgs e)
        {
            // The interval is set to six hours before any early return, so every path that leaves
            // it alone falls back to that cadence.
            _updateTimer.Interval = TimeSpan.FromHours(6);
            var service = _updateService;
            // Ticks can arrive while an earlier check is still awaiting, so the flag stops
            // overlapping checks. A ready update also ends all further checking.
            if (service == null || _readyUpdate != null || _updateChecking)
                return;
            // While anything is opening, buffering, playing or paused, the check is put off for 10
            // minutes instead of 6 hours.
            // The engine reports opening as Loading, then Prepared until the first frame, and a long
            // buffering as Stalled.
            if (_playbackEngine.PlaybackState is PlaybackState.Loading or PlaybackState.Prepared or PlaybackState.Buffering or PlaybackState.Stalled or PlaybackState.Playing or PlaybackState.Paused)
            {
                _updateTimer.Interval = TimeSpan.FromMinutes(10);
                return;
            }
            _updateChecking = true;
            try
            {
                var token = _windowLifetimeCts.Token;
                // The check and download run on the thread pool, and the code after the await runs
                // back on the UI thread, where the banner is updated.
                var ready = await Task.Run(() => service.CheckAndDownloadAsync(token), token);
                if (ready != null)
                {
                    _readyUpdate = ready;
                    ShowUpdateBanner();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                PerformanceLog.Write("Update tick failed error=" + ex.GetType().Name);
            }
            finally
            {
                // Reset in finally, so a failed check does not block later ticks.
                _updateChecking = false;
            }
        }

        private void ShowUpdateBanner()
        {
            var ready = _readyUpdate;
            // Once the user has chosen Later, the banner stays hidden for the rest of the window's
            // life.
            if (ready == null || _updateDismissed)
                return;
            UpdateBannerTextBlock.Text = $"Nova versão {ready.Versao} pronta";
            // With no notes, the tooltip is cleared rather than showing just the label.
            UpdateBanner.ToolTip = string.IsNullOrWhiteSpace(ready.Notas) ? null : "O que mudou: " + ready.Notas;
            UpdateBanner.Visibility = Visibility.Visible;
        }

        private async void UpdateNow_Click(object sender, RoutedEventArgs e)
        {
            var ready = _readyUpdate;
            if (ready == null)
                return;
            // Both buttons stay disabled until the finally block, so a second click cannot start
            // the install twice.
            UpdateNowButton.IsEnabled = false;
            UpdateLaterButton.IsEnabled = false;
            FileStream? hold = null;
            try
            {
                // The stream this returns is held open across the installer run and is disposed
                // only in finally.
                hold = await Task.Run(() => UpdateService.OpenIfStillValid(ready));
                // When the download is no longer valid, the ready update is dropped and the timer
                // goes back to one minute, so a new check runs soon.
                if (hold == null)
                {
                    _readyUpdate = null;
                    UpdateBanner.Visibility = Visibility.Collapsed;
                    _updateTimer.Interval = TimeSpan.FromMinutes(1);
                    return;
                }
                PerformanceLog.Write($"Update applying versao={ready.Versao}");
                // Process.Start may return null, and then there is nothing to wait for.
                using var installer = Process.Start(UpdateService.BuildInstallStart(ready.InstallerPath));
                UpdateBannerTextBlock.Text = "Instalando... confirme o aviso do Windows";
                if (installer != null)
                    await installer.WaitForExitAsync(_windowLifetimeCts.Token);
                // Reaching this line means the installer has exited while this process is still
                // running, so the update is treated as cancelled or failed.
                PerformanceLog.Write("Update cancelled or failed (app still running)");
                UpdateBannerTextBlock.Text = "Atualização cancelada. Tente de novo quando quiser.";
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                PerformanceLog.Write("Update start failed error=" + ex.GetType().Name);
                UpdateBannerTextBlock.Text = "Não foi possível atualizar agora";
            }
            finally
            {
                // The held stream is released before the buttons are enabled again, whatever the
                // outcome.
                hold?.Dispose();
                UpdateNowButton.IsEnabled = true;
                UpdateLaterButton.IsEnabled = true;
            }
        }

        private void UpdateLater_Click(object sender, RoutedEventArgs e)
        {
            // This only hides the banner. The ready update stays stored, so the tick handler still
            // skips further checks.
            _updateDismissed = true;
            UpdateBanner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Created by InitializeUpstreamFailover, and reset once a failover succeeds.
        /// </summary>
        private UpstreamHealth? _upstreamHealth;

        /// <summary>
        /// The client hands each server failure of a list load to RecordListFailure, which counts
        /// it; ListLoadSucceeded clears the count. On the third failure in a row, at most once a
        /// minute, FailOverUpstreamAsync moves the session to another saved server.
        /// </summary>
        private void InitializeUpstreamFailover()
        {
            _upstreamHealth = new UpstreamHealth();
            // The handler is attached once here; the client raises the event on each server
            // failure of a list load.
            _apiClient.ListServerFailed += RecordListFailure;
        }

        /// <summary>
        /// Probes the saved servers after the current one, in order, with the signed-in account. The
        /// first that accepts it becomes the session's server and moves to the front of the saved
        /// list, as a login would do. With none answering, the session stays where it is.
        /// </summary>
        private async Task FailOverUpstreamAsync()
        {
            var current = _apiClient.Upstream;
            // The account is read from the login fields at call time, so an empty username skips
            // the failover.
            var username = UsernameTextBox.Text.Trim();
            var password = PasswordBox.Password;
            // The running flag keeps only one failover active; it is set before the first await
            // and cleared in finally.
            if (_upstreamFailoverRunning || string.IsNullOrEmpty(current) || username.Length == 0)
                return;

            _upstreamFailoverRunning = true;
            try
            {
                var cancellationToken = _windowLifetimeCts.Token;
                // The current server is put first and Skip(1) leaves it out, so only the other
                // saved servers are probed.
                var servers = XtreamLogin.WithWinnerFirst(current, AppSettingsStore.Load().SavedDnsList);
                foreach (var server in servers.Skip(1))
                {
                    var probe = await XtreamLogin.ProbeAsync(server, username, password, cancellationToken);
                    // A closed window, a logout or a new login during the probe ends the failover.
                    if (cancellationToken.IsCancellationRequested ||
                        !string.Equals(_apiClient.Upstream, current, StringComparison.OrdinalIgnoreCase))
                        return;
                    if (probe.Kind != XtreamLogin.ProbeKind.Ok)
                        continue;

                    // The session switches only after a probe returns Ok; any other kind of result
                    // moves on to the next server.
                    _apiClient.UseXtreamAccount(username, password, server);
                    _upstreamHealth?.Reset();
                    var settings = AppSettingsStore.Load();
                    settings.LastWorkingDns = server;
                    // The reordered list is built from the list that was probed, which still
                    // contains the old server, so the old server stays saved, just no longer
                    // first.
                    settings.SavedDnsList = XtreamLogin.WithWinnerFirst(server, servers).ToList();
                    AppSettingsStore.Save(settings);
                    // Both servers pass through LogSanitizer before they are logged.
                    PerformanceLog.Write($"Upstream failover from={LogSanitizer.DescribeUrl(current)} to={LogSanitizer.DescribeUrl(server)}");
                    return;
                }

                // Reached only when every other server failed its probe or none were saved.
                PerformanceLog.Write($"Upstream failover found no other server from={LogSanitizer.DescribeUrl(current)}");
            }
            finally
            {
                _upstreamFailoverRunning = false;
            }
        }
    }
}
