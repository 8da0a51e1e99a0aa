/*
 * Runs the window's login flow, section navigation, keyboard shortcuts, display keep-awake during
 * playback, emergency persistence, crash context and teardown. AttemptLoginAsync loads settings,
 * resolves a DNS list, logs in, and on success saves settings and credentials, shows the shell
 * with Home, and starts secondary loads after a short delay. Navigation stops playback, then asks
 * _sectionCoordinator to show a section through the visibility callbacks that RegisterMainSections
 * gives it. Dispose cancels _windowLifetimeCts first, so in-flight login and post-login work can
 * stop, and then stops timers and releases services.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MimeLix.Windows.Controls;
using MimeLix.Windows.Services;

namespace MimeLix.Windows;

public partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Each flush goes through TryEmergencyStep, so a failing step is logged and the later steps
    /// still run. The performance log is flushed last, so any failure lines written by the earlier
    /// steps are included.
    /// </summary>
    internal void PersistEmergencyState()
    {
        TryEmergencyStep("playback-progress", () => PersistPlaybackProgress(true));
        TryEmergencyStep("continuity", _continuity.Flush);
        TryEmergencyStep("settings", AppSettingsStore.Flush);
        TryEmergencyStep("performance-log", PerformanceLog.Flush);
    }

    /// <summary>
    /// Builds one "key=value; " line for a crash report, preferring the catalog item over the live
    /// item. positionMs is -1 when reading the position threw, and 0 when there is no media.
    /// </summary>
    internal string BuildCrashContext()
    {
        var item = _currentCatalogPlaybackItem ?? _currentLiveItem;
        var image = CachedImage.GetMemoryCacheSnapshot();
        long position;
        try
        {
            // Negative engine positions are clamped, so -250 is reported as 0.
            position = _playbackEngine.HasMedia ? Math.Max(0, _playbackEngine.Position()) : 0;
        }
        catch
        {
            position = -1;
        }

        return
            $"windowState={WindowState}; " +
            $"windowStyle={WindowStyle}; " +
            $"playbackState={_playbackEngine.PlaybackState}; " +
            $"hasMedia={_playbackEngine.HasMedia}; " +
            $"isPlaying={_playbackEngine.IsPlaying}; " +
            $"recoveryAttempts={_playbackEngine.RecoveryAttempts}; " +
            $"imageCacheBytes={image.TotalBytes}; " +
            $"imageCacheBudgetBytes={image.BudgetBytes}; " +
            $"activeHost={_activePlaybackHost?.GetType().Name ?? "none"}; " +
            $"catalogFullscreen={_isCatalogFullscreen}; " +
            $"liveFullscreen={_isLiveFullscreen}; " +
            $"itemKind={item?.Kind.ToString() ?? "none"}; " +
            $"itemId={item?.Id ?? 0}; " +
            $"positionMs={position}";
    }

    /// <summary>
    /// Exceptions are never rethrown, only logged with the step name, so the caller always proceeds
    /// to its next step.
    /// </summary>
    private static void TryEmergencyStep(string step, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            PerformanceLog.Write(
                $"Emergency persistence failed step={step} " +
                $"error={ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// The login button stays disabled for the whole attempt, which blocks a second concurrent
    /// attempt from the UI. The finally block re-enables it on every path, including the early
    /// return and cancellation.
    /// </summary>
    private async Task AttemptLoginAsync(
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        LoginErrorTextBlock.Visibility = Visibility.Collapsed;
        LoginButton.IsEnabled = false;
        LoginButton.Content = "Entrando...";

        try
        {
            var settings = AppSettingsStore.Load();
            // With no saved list, a one-item list holding LastWorkingDns is used as the hint.
            var hintedList = settings.SavedDnsList.Count > 0
                ? settings.SavedDnsList
                : new List<string> { settings.LastWorkingDns };
            var dnsList = await XtreamLogin.GetDnsListAsync(hintedList, cancellationToken);

            var result = await XtreamLogin.LoginAsync(dnsList.Dns, username, password, cancellationToken);
            // Failures are reported only when no server answered. A rejection from a server that
            // did reply is not sent to ErrorReports.
            if (!result.Ok && !result.ServerReplied)
                ErrorReports.Report("login", result.Error ?? "Login falhou em todos os DNS");
            // These settings changes are written only by the Save call in the success branch
            // below. Because this block also requires Ok, they are always persisted once applied.
            if (result.Ok && !string.IsNullOrEmpty(result.Upstream))
            {
                _apiClient.UseXtreamAccount(username, password, result.Upstream);
                ErrorReports.SetAccount(username, password);
                settings.LastWorkingDns = result.Upstream;
                settings.SavedDnsList = XtreamLogin.WithWinnerFirst(result.Upstream, dnsList.Dns).ToList();
            }

            if (result.Ok)
            {
                // Comparing against false treats an indeterminate (null) checkbox as checked. Only
                // an explicit false clears the stored credentials.
                var keepConnected = KeepConnectedCheckBox.IsChecked != false;
                settings.KeepConnected = keepConnected;
                AppSettingsStore.Save(settings);

                if (keepConnected)
                    _credentialStore.Save(username, password);
                else
                    _credentialStore.Clear();

                // The username returned by the server wins over the typed one when present.
                var account = result.Username ?? username;
                AccountUsernameTextBlock.Text = account;
                SettingsAccountTextBlock.Text = $"Conectado como {account}";
                LoginView.Visibility = Visibility.Collapsed;
                ShellView.Visibility = Visibility.Visible;
                _homeVisualsLoaded = false;
                try
                {
                    // Home é sempre a primeira tela após login.
                    ShowHome();
                }
                catch (Exception ex)
                {
                    // If Home fails to open, the UI returns to the login view, but the settings
                    // and credentials saved above stay saved. The return also skips the post-login
                    // load.
                    PerformanceLog.Write($"ShowHome after login failed: {ex.GetType().Name}: {ex.Message}");
                    ShowLoginError("Entrou, mas a Home falhou ao abrir. Tente de novo.");
                    LoginView.Visibility = Visibility.Visible;
                    ShellView.Visibility = Visibility.Collapsed;
                    return;
                }

                // Conteúdo secundário o usuário não vê de cara — sem delay visível no login.
                TaskObserver.Forget(LoadPostLoginDataAsync(_windowLifetimeCts.Token), "post-login-data");
            }
            else if (!result.ServerReplied)
            {
                // No server answered, so the stored credentials are left in place and a later
                // auto-login can try them again.
                ShowLoginError(result.Error ?? "Nenhum servidor respondeu. Verifique sua conexao.");
            }
            else
            {
                // A server answered but refused the login, so the stored credentials are cleared
                // and auto-login will not repeat them.
                _credentialStore.Clear();
                ShowLoginError(result.Error ?? "Usuario ou senha invalidos.");
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Fechou a janela durante o login — nada é exibido nem mutado; Dispose cuida do resto.
        }
        catch (Exception ex)
        {
            // This also catches an OperationCanceledException whose cause was not this method's
            // token, because the filter above lets it through. That case then shows the generic
            // unavailable message.
            PerformanceLog.Write($"AttemptLogin fatal: {ex.GetType().Name}: {ex.Message}");
            ShowLoginError("Servidor indisponivel no momento.");
        }
        finally
        {
            LoginButton.IsEnabled = true;
            LoginButton.Content = "Entrar";
        }
    }
    /// <summary>Dados que não aparecem em tela de imediato — adiados para a entrada visual terminar.</summary>
    private async Task LoadPostLoginDataAsync(CancellationToken cancellationToken)
    {
        // A cancellation during the 900 ms delay throws here, before either load starts. The
        // thrown exception goes to the TaskObserver that wraps this task.
        await Task.Delay(TimeSpan.FromMilliseconds(900), cancellationToken);
        // Catches a cancellation that lands right as the delay completes.
        cancellationToken.ThrowIfCancellationRequested();
        // Both loads start without being awaited and run side by side. EnsureEpgLoadedAsync is not
        // passed the token.
        TaskObserver.Forget(LoadHomeSummaryAsync(cancellationToken), "home-summary-post-login");
        TaskObserver.Forget(EnsureEpgLoadedAsync(false), "epg-post-login");
    }
    /// <summary>
    /// Auto-login runs only when KeepConnected is set and stored credentials load. The fields are
    /// filled first, so a failed attempt leaves them on screen for a manual retry.
    /// </summary>
    private async Task TryAutoLoginAsync(CancellationToken cancellationToken)
    {
        var settings = AppSettingsStore.Load();
        if (!settings.KeepConnected || !_credentialStore.TryLoad(out var saved))
            return;

        UsernameTextBox.Text = saved.Username;
        PasswordBox.Password = saved.Password;
        KeepConnectedCheckBox.IsChecked = true;
        await AttemptLoginAsync(saved.Username, saved.Password, cancellationToken);
    }

    /// <summary>
    /// Clears the stored credentials, the API session and the error-report account, and resets
    /// cross-search state before returning to the login view. The cross-search token is cancelled
    /// here but not disposed.
    /// </summary>
    private void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        _credentialStore.Clear();
        _apiClient.ClearSession();
        ErrorReports.SetAccount(string.Empty, string.Empty);
        _catalogCrossSearchItems = Array.Empty<StreamItem>();
        _catalogCrossSearchKind = CatalogKind.Live;
        _catalogCrossSearchCts?.Cancel();
        StopAllPlayback();
        PasswordBox.Clear();
        LoginErrorTextBlock.Visibility = Visibility.Collapsed;
        ShellView.Visibility = Visibility.Collapsed;
        LoginView.Visibility = Visibility.Visible;
        UsernameTextBox.Focus();
    }

    /// <summary>
    /// Marks one button with Tag "active" and clears the Tag on the rest. Passing null clears all
    /// six buttons.
    /// </summary>
    private void SetActiveNavButton(Button? activeButton)
    {
        foreach (var nav in new[] { HomeNavButton, LiveNavButton, MoviesNavButton, SeriesNavButton, FavoritesNavButton, SettingsNavButton })
            nav.Tag = nav == activeButton ? "active" : null;
    }

    /// <summary>
    /// Registers one visibility callback per AppSection. Each callback maps a true/false request to
    /// Visible or Collapsed on its panel.
    /// </summary>
    private void RegisterMainSections()
    {
        _sectionCoordinator.Register(
            AppSection.Home,
            visible => HomePanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed);
        _sectionCoordinator.Register(
            AppSection.Live,
            visible => LivePanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed);
        _sectionCoordinator.Register(
            AppSection.Catalog,
            visible => CatalogPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed);
        _sectionCoordinator.Register(
            AppSection.Favorites,
            visible => FavoritesPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed);
        _sectionCoordinator.Register(
            AppSection.Settings,
            visible => SettingsPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed);
        _sectionCoordinator.Register(
            AppSection.Placeholder,
            visible => PlaceholderPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed);
    }

    /// <summary>
    /// List retries and playback stop before the section switch, so nothing from the old section
    /// keeps running behind the new one.
    /// </summary>
    private void NavigateToMainSection(AppSection section, Button activeButton, string title)
    {
        CancelListRetry(true);
        StopAllPlayback();
        SetActiveNavButton(activeButton);
        SectionTitleTextBlock.Text = title;
        _sectionCoordinator.Show(section);
        AnimateSectionEntrance(GetMainSectionElement(section));
    }

    /// <summary>Painel principal da seção — seções via Visibility aparecem de vez.</summary>
    private FrameworkElement? GetMainSectionElement(AppSection section) => section switch
    {
        AppSection.Home => HomePanel,
        AppSection.Live => LivePanel,
        AppSection.Catalog => CatalogPanel,
        AppSection.Favorites => FavoritesPanel,
        AppSection.Settings => SettingsPanel,
        AppSection.Placeholder => PlaceholderPanel,
        _ => null,
    };

    /// <summary>Entrada por fade + subida leve, 1 animação por vez.</summary>
    private static void AnimateSectionEntrance(FrameworkElement? section)
    {
        // Exits when the section has no panel mapping (the null default arm) or when Windows
        // client-area animations are off.
        if (section == null || !SystemParameters.ClientAreaAnimation)
            return;

        // An existing TranslateTransform is reused. Any other RenderTransform, or none, is
        // replaced by a new TranslateTransform.
        var transform = section.RenderTransform as TranslateTransform;
        if (transform == null)
        {
            transform = new TranslateTransform();
            section.RenderTransform = transform;
        }

        // Retoma de onde as aberturas de painel (slide) pararam antes de animar
        // a opacidade — senão o fade começa 0 → 1 visível. BeginAnimation sem
        // HoldEnd reseta a propriedade base ao terminar, igual nos overlays.
        section.Opacity = 1;

        var ease = new QuarticEase { EasingMode = EasingMode.EaseOut };
        var duration = TimeSpan.FromMilliseconds(190);

        // Opacity runs from 0.94 to 1 and Y from 8 to 0 over 190 ms with a quartic ease-out.
        // FillBehavior.Stop drops both animations at the end, so the properties return to their
        // base values: opacity 1, and Y 0 for a new transform.
        section.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.94, 1, duration)
        {
            EasingFunction = ease,
            FillBehavior = FillBehavior.Stop,
        });
        transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, 0, duration)
        {
            EasingFunction = ease,
            FillBehavior = FillBehavior.Stop,
        });
    }
    /// <summary>
    /// The button's Tag is the format value, with "auto" used when the Tag is null. The choice is
    /// then restyled, saved, and applied to the live stream if one is visible.
    /// </summary>
    private void StreamFormatOption_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
            return;

        _selectedStreamFormat = button.Tag?.ToString() ?? "auto";
        UpdateSettingsSelectionStyles();
        SaveCurrentSettings();
        ReplayCurrentLiveIfVisible();
    }

    /// <summary>
    /// Tags are compared without regard to case, so a Tag of "HLS" is selected for a value of
    /// "hls". Every other button gets the default style.
    /// </summary>
    private void SetSelectedOption(string selectedValue, params Button[] buttons)
    {
        var defaultStyle = (Style)FindResource("OptionButtonStyle");
        var selectedStyle = (Style)FindResource("SelectedOptionButtonStyle");

        foreach (var button in buttons)
            button.Style = string.Equals(button.Tag?.ToString(), selectedValue, StringComparison.OrdinalIgnoreCase)
                ? selectedStyle
                : defaultStyle;
    }

    private long GetMediaDurationMilliseconds(StreamItem item) =>
        _continuity.GetDurationMilliseconds(item);

    private static long ParseDurationMilliseconds(string? value) =>
        PlaybackSession.ParseDurationMilliseconds(value);

    /// <summary>
    /// While focus is in a text, password or combo box, Space and F11 are left to that control, but
    /// Escape is still handled.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        var typing = e.OriginalSource is TextBox || e.OriginalSource is PasswordBox || e.OriginalSource is ComboBox;
        if (!typing && e.Key == Key.Space)
        {
            // Space toggles play/pause only when a catalog or live item is current. Otherwise the
            // key passes through unhandled.
            if (_selectedCatalogItem != null || _currentLiveItem != null)
            {
                NativePlayPause_Click(sender, e);
                e.Handled = true;
                return;
            }
        }

        if (!typing && e.Key == Key.F11 && _currentLiveItem != null)
        {
            if (_isLiveFullscreen)
                ExitLiveFullscreen();
            else
                LiveFullscreen_Click(sender, e);
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Escape)
            return;

        // Escape undoes one layer per press, in this priority: live fullscreen, catalog fullscreen
        // (returning to the detail view), detail panel, then overlay player.
        if (_isLiveFullscreen)
        {
            ExitLiveFullscreen();
            e.Handled = true;
        }
        else if (_isCatalogFullscreen)
        {
            ExitCatalogFullscreen(showDetail: true);
            e.Handled = true;
        }
        else if (CatalogDetailPanel.Visibility == Visibility.Visible)
        {
            CloseCatalogDetail();
            e.Handled = true;
        }
        else if (GlobalPlayerOverlay.Visibility == Visibility.Visible)
        {
            CloseOverlayPlayer();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Only the first inner exception is included. For example, an outer HttpRequestException with
    /// an inner IOException gives "HttpRequestException: msg (IOException: inner msg)".
    /// </summary>
    private static string DescribeException(Exception ex)
    {
        if (ex.InnerException != null)
            return $"{ex.GetType().Name}: {ex.Message} ({ex.InnerException.GetType().Name}: {ex.InnerException.Message})";
        return ex.GetType().Name + ": " + ex.Message;
    }

    /// <summary>
    /// The cast assumes the string converts to a solid-color brush. Freezing makes the brush
    /// read-only and usable from any thread.
    /// </summary>
    private static Brush CreateFrozenBrush(string color)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// After trimming, "Lancamentos" (in any case) maps to "FILME". Anything longer than 8
    /// characters is cut, so "  Documentarios " becomes "Document".
    /// </summary>
    private static string ShortLogoText(string value)
    {
        var text = value.Trim();
        if (text.Equals("Lancamentos", StringComparison.OrdinalIgnoreCase))
            return "FILME";

        return text.Length <= 8 ? text : text[..8];
    }

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, trimmed. Returns an empty
    /// string when none qualify.
    /// </summary>
    private static string FirstFilled(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return string.Empty;
    }

    /// <summary>Erro do login: vai para a caixinha vermelha e some do rodapé.</summary>
    private void ShowLoginError(string message)
    {
        LoginErrorTextBlock.Text = message;
        LoginErrorTextBlock.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Tries the power request first and falls back to SetThreadExecutionState. The flag is set
    /// only if one of them succeeds, where a nonzero return from the Win32 call means success.
    /// </summary>
    private void KeepDisplayAwake()
    {
        if (_displayKeepAwakeActive)
            return;

        if (_playbackPowerRequest.TryActivate())
        {
            _displayKeepAwakeActive = true;
            return;
        }

        _displayKeepAwakeActive = SetThreadExecutionState(EsContinuous | EsSystemRequired | EsDisplayRequired) != 0;
    }

    /// <summary>
    /// Both mechanisms are released whichever one took effect. Calling SetThreadExecutionState with
    /// ES_CONTINUOUS alone clears the earlier system and display requirements.
    /// </summary>
    private void ReleaseDisplayKeepAwake()
    {
        if (!_displayKeepAwakeActive)
            return;

        _playbackPowerRequest.Deactivate();
        SetThreadExecutionState(EsContinuous);
        _displayKeepAwakeActive = false;
    }

    private void SyncDisplayKeepAwakeWithPlayback()
    {
        // Keep-awake is held only while media is loaded and actually playing. Pausing or stopping
        // releases it.
        if (_playbackEngine.HasMedia && _playbackEngine.IsPlaying)
            KeepDisplayAwake();
        else
            ReleaseDisplayKeepAwake();
    }

    /// <summary>
    /// Closing the window runs the same teardown as an explicit Dispose.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Guarded by _isDisposed, which is set only after every step has finished.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
            return;

        // Cancelled first, so login, post-login and other lifetime-bound work see the cancellation
        // before the services they use are disposed.
        _windowLifetimeCts.Cancel();

        // Each timer is stopped and its Tick handler removed, so no tick reaches the window after
        // teardown.
        _playbackRenderTimer.Stop();
        _playbackRenderTimer.Tick -= PlaybackRenderTimer_Tick;
        _playbackRecoveryTimer.Stop();
        _playbackRecoveryTimer.Tick -= PlaybackRecoveryTimer_Tick;
        _playerChromeHideTimer.Stop();
        _playerChromeHideTimer.Tick -= PlayerChromeHideTimer_Tick;
        _playerPointerPollTimer.Stop();
        _playerPointerPollTimer.Tick -= PlayerPointerPollTimer_Tick;
        _playerProgressTimer.Stop();
        _playerProgressTimer.Tick -= PlayerProgressTimer_Tick;
        _searchDebounceTimer.Stop();
        _searchDebounceTimer.Tick -= SearchDebounceTimer_Tick;
        _homeRefreshTimer.Stop();
        _homeRefreshTimer.Tick -= HomeRefreshTimer_Tick;
        _updateTimer.Stop();
        _updateTimer.Tick -= UpdateTimer_Tick;

        CancelPendingListLoads();
        CancelCatalogDetailLoad();
        CancelCatalogPageHydration();
        _catalogSession.CancelPlayRequest();
        _epgLoadCts?.Cancel();
        _epgLoadCts?.Dispose();
        CancelLiveEpgHydration();
        _livePlaybackPriority.Cancel();
        _homeVisualCts?.Cancel();
        _homeVisualCts?.Dispose();
        _catalogCrossSearchCts?.Cancel();
        _catalogCrossSearchCts?.Dispose();
        _catalogSession.Dispose();
        _liveTimelineCts?.Cancel();
        _liveTimelineCts?.Dispose();
        _liveTimelineNowTimer?.Stop();

        ReleaseDisplayKeepAwake();
        _playbackPowerRequest.Dispose();
        _networkMonitor.Dispose();
        // The handler is removed before the engine is disposed, so disposal cannot raise state
        // changes into a torn-down window.
        _playbackEngine.PlaybackStateChanged -= PlaybackStateChanged;
        _playbackEngine.Dispose();
        _playbackPlayer.Dispose();
        _epgService.Dispose();
        // Disposed only after every cancellation above has used it.
        _windowLifetimeCts.Dispose();
        PerformanceLog.Flush();
        _isDisposed = true;
    }
}
