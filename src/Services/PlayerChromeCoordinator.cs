using System.Windows;
using System.Windows.Controls;
using MimeLix.Windows.Controls;

namespace MimeLix.Windows.Services;

/// <summary>What the player controls show; the fullscreen flag comes from each surface.</summary>
public sealed record PlayerChromeState(
    string Title,
    bool IsPlaying,
    bool HasMedia,
    int Volume,
    string KindLabel,
    bool CanSeek,
    long PositionMs,
    long DurationMs);

/// <summary>What to do with the controls when the hide timeout fires.</summary>
public enum PlayerChromeIdleAction
{
    KeepVisible,
    RestartTimeout,
    Hide,
}

/// <summary>
/// Owns the player control overlays: at most one is visible, and every one gets the latest state.
/// </summary>
public sealed class PlayerChromeCoordinator
{
    private readonly Dictionary<PlayerControlOverlay, bool> _overlays = new();
    private PlayerControlOverlay? _shown;
    private DateTimeOffset _lastActivityAt = DateTimeOffset.MinValue;

    public bool IsVisible => _shown is { Visibility: Visibility.Visible };

    /// <summary>
    /// An always-on-top overlay is the fullscreen surface: it is drawn above its siblings and its
    /// controls always read as fullscreen.
    /// </summary>
    public void RegisterOverlay(PlayerControlOverlay overlay, bool alwaysOnTop = false)
    {
        _overlays[overlay] = alwaysOnTop;
        if (alwaysOnTop)
            Panel.SetZIndex(overlay, int.MaxValue);
    }

    public void Show(PlayerControlOverlay overlay)
    {
        foreach (var registered in _overlays.Keys)
        {
            if (!ReferenceEquals(registered, overlay))
                registered.Visibility = Visibility.Collapsed;
        }

        overlay.Visibility = Visibility.Visible;
        _shown = overlay;
    }

    public void Hide()
    {
        foreach (var registered in _overlays.Keys)
            registered.Visibility = Visibility.Collapsed;
        _shown = null;
    }

    public void PushState(PlayerChromeState state)
    {
        foreach (var (overlay, alwaysOnTop) in _overlays)
            Apply(overlay, alwaysOnTop, state);
    }

    public bool ContainsPointer(PlayerControlOverlay? overlay, int x, int y) =>
        overlay is { IsVisible: true } && overlay.ContainsScreenPoint(x, y);

    /// <summary>
    /// Activity always counts while the controls are hidden. While they show, activity within the
    /// throttle of the last counted one is ignored.
    /// </summary>
    public bool TryRegisterActivity(DateTimeOffset now, bool chromeVisible, TimeSpan throttle)
    {
        if (chromeVisible && now - _lastActivityAt < throttle)
            return false;

        _lastActivityAt = now;
        return true;
    }

    /// <summary>
    /// A paused player keeps its controls. While playing, a pointer resting on the controls
    /// restarts the timeout; otherwise the controls hide.
    /// </summary>
    public static PlayerChromeIdleAction EvaluateIdle(bool isPlaying, bool pointerOverOverlay)
    {
        if (!isPlaying)
            return PlayerChromeIdleAction.KeepVisible;
        return pointerOverOverlay ? PlayerChromeIdleAction.RestartTimeout : PlayerChromeIdleAction.Hide;
    }

    /// <summary>A surface reads as fullscreen when its window is borderless and maximised.</summary>
    private static void Apply(PlayerControlOverlay overlay, bool alwaysOnTop, PlayerChromeState state)
    {
        var isFullscreen = alwaysOnTop ||
                           Window.GetWindow(overlay) is { WindowStyle: WindowStyle.None, WindowState: WindowState.Maximized };
        overlay.SetState(
            state.Title, state.IsPlaying, state.HasMedia, isFullscreen, state.Volume,
            state.KindLabel, state.CanSeek, state.PositionMs, state.DurationMs);
    }
}
