/*
 * Puts an owner-drawn WinForms control strip for a media player inside a WPF layout and re-raises
 * the strip's input events to WPF code. The owner pushes playback state through SetState and
 * SetQualities. The inner panel normalises that state, works out its hit rectangles from the
 * current size and mode, paints itself, and turns mouse presses and drags into play, seek, volume,
 * fullscreen and quality events. There are two layouts: a seekable one with a progress bar, skip
 * buttons and a time readout, and a live one with a larger play button, a status label and quality
 * pills. Hovering the progress bar shows a separate topmost time popup, which a polling timer
 * hides again.
 */
using System.Windows;
using System.Windows.Forms.Integration;

namespace MimeLix.Windows.Controls;

/// <summary>
/// The outer host shows nothing of its own; it sizes itself and passes calls through to the single
/// panel it owns.
/// </summary>
public sealed class PlayerControlOverlay : WindowsFormsHost
{
    /// <summary>
    /// Created once with the host and never replaced, so the event wiring in the constructor stays
    /// valid for the host's lifetime.
    /// </summary>
    private readonly PlayerControlPanel _panel = new();

    public PlayerControlOverlay()
    {
        // Setting Child puts the panel inside the host's window; ContainsScreenPoint reads it back
        // through Child.
        Child = _panel;
        // Each forwarder swaps in the host as sender so WPF subscribers never see the inner panel;
        // payloads pass through unchanged (quality index, volume 0–100, seek position in
        // milliseconds).
        _panel.QualityRequested += (_, index) => QualityRequested?.Invoke(this, index);
        _panel.PlayPauseRequested += (_, _) => PlayPauseRequested?.Invoke(this, EventArgs.Empty);
        _panel.StopRequested += (_, _) => StopRequested?.Invoke(this, EventArgs.Empty);
        _panel.FullscreenRequested += (_, _) => FullscreenRequested?.Invoke(this, EventArgs.Empty);
        _panel.PointerActivity += (_, _) => PointerActivity?.Invoke(this, EventArgs.Empty);
        _panel.VolumeChanged += (_, value) => VolumeChanged?.Invoke(this, value);
        _panel.SeekRequested += (_, positionMs) => SeekRequested?.Invoke(this, positionMs);
    }

    public event EventHandler? PlayPauseRequested;
    public event EventHandler? StopRequested;
    public event EventHandler? FullscreenRequested;
    public event EventHandler? PointerActivity;
    /// <summary>
    /// Volume values come from SetVolumeFromPoint and are always rounded into 0..100.
    /// </summary>
    public event EventHandler<int>? VolumeChanged;
    /// <summary>
    /// Seek positions are in milliseconds and come from a drag release, a skip button (current
    /// position ±10 000) or the stop button in seekable mode (0).
    /// </summary>
    public event EventHandler<long>? SeekRequested;
    /// <summary>
    /// The index refers to the labels last passed to SetQualities and is raised only for a pill
    /// other than the selected one.
    /// </summary>
    public event EventHandler<int>? QualityRequested;

    /// <summary>
    /// Fixes the host's height and margins, picks a width cap for the mode, then hands the state to
    /// the panel, which clamps and stores it. Defaults describe a live stream: the "AO VIVO" label,
    /// no seeking and zero position and duration.
    /// </summary>
    public void SetState(
        string title,
        bool isPlaying,
        bool hasMedia,
        bool isFullscreen,
        int volume,
        string playingLabel = "AO VIVO",
        bool canSeek = false,
        long positionMs = 0,
        long durationMs = 0)
    {
        // 86 px is the height the panel's layout math is built around; for example, the live play
        // button's top is (86 − 56) / 2 = 15.
        const double height = 86;
        // Caps are 700 for seekable media, 960 for live with quality pills and 760 otherwise.
        // HasQualities still reflects the panel's previous canSeek here, because the panel is
        // updated only at the end of this method.
        var maxWidth = canSeek ? 700d : _panel.HasQualities ? 960d : 760d;
        var margin = new Thickness(24, 0, 24, 24);
        // Assigns only when the value is unset (NaN) or off by more than 0.1, so repeated calls
        // with an unchanged state leave the host's layout properties alone.
        if (double.IsNaN(Height) || Math.Abs(Height - height) > 0.1)
        {
            Height = height;
        }

        if (double.IsNaN(MaxWidth) || Math.Abs(MaxWidth - maxWidth) > 0.1)
        {
            MaxWidth = maxWidth;
        }

        // Thickness compares by value, so an equal margin is not reassigned on every state push.
        if (!Margin.Equals(margin))
        {
            Margin = margin;
        }
        _panel.SetState(title, isPlaying, hasMedia, isFullscreen, volume, playingLabel, canSeek, positionMs, durationMs);
    }

    /// <summary>
    /// Widens or narrows the host only when the pills appear or disappear: 960 while they show, 760
    /// otherwise.
    /// </summary>
    public void SetQualities(IReadOnlyList<string> labels, int selectedIndex)
    {
        // Read before the update so the method can tell whether visibility flipped.
        var wasVisible = _panel.HasQualities;
        _panel.SetQualities(labels, selectedIndex);
        if (wasVisible != _panel.HasQualities)
        {
            MaxWidth = _panel.HasQualities ? 960d : 760d;
        }
    }

    /// <summary>
    /// Reports whether a screen-coordinate point falls inside the hosted panel. The point is
    /// converted to panel client coordinates before it is tested. For example, with the panel at
    /// screen (100, 500), the point (150, 520) becomes (50, 20) and is inside a 700×86 panel.
    /// </summary>
    public bool ContainsScreenPoint(int x, int y)
    {
        var panel = Child;
        // PointToClient needs a live window handle, so a missing, disposed or not-yet-created
        // panel simply reports false.
        if (panel is null || panel.IsDisposed || !panel.IsHandleCreated)
        {
            return false;
        }

        var point = panel.PointToClient(new System.Drawing.Point(x, y));
        return panel.ClientRectangle.Contains(point);
    }

    /// <summary>
    /// The panel keeps the playback state that SetState and SetQualities deliver, and a set of
    /// rectangles shared by hit testing and painting. LayoutChromeRects recomputes the rectangles
    /// from the size and mode before each use. The two knob rectangles are the exception, because
    /// the draw methods write them.
    /// </summary>
    private sealed class PlayerControlPanel : System.Windows.Forms.Control
    {
        private string _title = "Ao vivo";
        /// <summary>
        /// Each rectangle is rebuilt by LayoutChromeRects; Rectangle.Empty marks a control that is
        /// absent in the current mode or width, and an empty rectangle never contains a point.
        /// </summary>
        private System.Drawing.Rectangle _playRect;
        private System.Drawing.Rectangle _stopRect;
        private System.Drawing.Rectangle _rewindRect;
        private System.Drawing.Rectangle _forwardRect;
        private System.Drawing.Rectangle _fullscreenRect;
        private System.Drawing.Rectangle _progressTrackRect;
        private System.Drawing.Rectangle _progressHitRect;
        /// <summary>
        /// Reset to Empty by every layout pass and filled in by DrawProgress only while painting
        /// with a known duration.
        /// </summary>
        private System.Drawing.Rectangle _progressKnobRect;
        private System.Drawing.Rectangle _volumeTrackRect;
        /// <summary>
        /// Written only by DrawVolume and not reset by layout, so hit tests use the position from
        /// the last paint.
        /// </summary>
        private System.Drawing.Rectangle _volumeKnobRect;
        /// <summary>
        /// Set on mouse down and cleared on mouse up; while the progress drag flag is set, SetState
        /// leaves _positionMs to the pointer.
        /// </summary>
        private bool _isDraggingVolume;
        private bool _isDraggingProgress;
        /// <summary>
        /// Tracks the element under the pointer for highlighting and the hand cursor; quality pills
        /// are tracked separately through _hotQuality.
        /// </summary>
        private HotControl _hotControl;
        private bool _isPlaying;
        private bool _hasMedia;
        private bool _isFullscreen;
        private bool _canSeek;
        private long _positionMs;
        private long _durationMs;
        private int _volume = 100;
        private string _playingLabel = "AO VIVO";
        /// <summary>
        /// −1 in both fields means no hover preview; otherwise they hold the time under the pointer
        /// and the clamped client x where it was taken.
        /// </summary>
        private long _hoverPreviewMs = -1;
        private int _hoverPreviewX = -1;
        /// <summary>
        /// These two must agree: the millisecond value is the seek step, and the seconds value is
        /// the number drawn inside the skip icons.
        /// </summary>
        private const int SkipStepMs = 10_000;
        private const int SkipStepSeconds = 10;
        /// <summary>
        /// The watchdog clears the preview after 900 ms without activity only when the pointer
        /// position cannot be read; otherwise it decides from where the pointer is.
        /// </summary>
        private static readonly TimeSpan HoverAutoHide = TimeSpan.FromMilliseconds(900);
        /// <summary>
        /// Created on the first ShowScrubPopup and disposed when the panel's handle is destroyed.
        /// </summary>
        private ScrubTimePopup? _scrubPopup;
        /// <summary>
        /// A private copy of the labels; _qualityRects is rebuilt in the same order, so index i of
        /// both refers to the same pill.
        /// </summary>
        private IReadOnlyList<string> _qualities = Array.Empty<string>();
        /// <summary>
        /// −1 means no pill is drawn as selected.
        /// </summary>
        private int _selectedQuality = -1;
        private readonly List<System.Drawing.Rectangle> _qualityRects = new();
        private int _hotQuality = -1;
        /// <summary>
        /// Polls every 80 ms while a preview is shown, so the popup goes away once the pointer is
        /// off the progress area even if no mouse message tells the panel.
        /// </summary>
        private readonly System.Windows.Forms.Timer _hoverWatchdog = new()
        {
            Interval = 80
        };
        /// <summary>
        /// Time of the last preview show or refresh; stays at MinValue until the first arm.
        /// </summary>
        private DateTime _hoverLastActiveUtc = DateTime.MinValue;

        public event EventHandler? PlayPauseRequested;
        public event EventHandler? StopRequested;
        public event EventHandler? FullscreenRequested;
        public event EventHandler? PointerActivity;
        public event EventHandler<int>? VolumeChanged;
        public event EventHandler<long>? SeekRequested;
        public event EventHandler<int>? QualityRequested;

        /// <summary>
        /// Owner drawing with double buffering and redraw on resize, so every size change repaints
        /// with a fresh layout. UserMouse makes the control handle mouse input itself. Turning off
        /// Selectable stops clicks from moving keyboard focus into the strip.
        /// </summary>
        public PlayerControlPanel()
        {
            SetStyle(System.Windows.Forms.ControlStyles.AllPaintingInWmPaint |
                     System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer |
                     System.Windows.Forms.ControlStyles.ResizeRedraw |
                     System.Windows.Forms.ControlStyles.UserPaint |
                     System.Windows.Forms.ControlStyles.UserMouse, true);
            Cursor = System.Windows.Forms.Cursors.Default;
            // Same colour as the bottom of the painted gradient, so any unpainted area blends in.
            BackColor = DeckInk;
            // The name string is kept as it stands; the toolbar role groups the buttons for
            // accessibility tools.
            AccessibleName = "Controles do player";
            AccessibleRole = System.Windows.Forms.AccessibleRole.ToolBar;
            SetStyle(System.Windows.Forms.ControlStyles.Selectable, false);
        }

        /// <summary>
        /// Pills appear only in the live layout and only with more than one label. For example,
        /// ["720p", "1080p"] gives true with seeking off, while ["Auto"] gives false.
        /// </summary>
        public bool HasQualities => !_canSeek && _qualities.Count > 1;

        /// <summary>
        /// Does nothing when both the selection and the labels, in order, are unchanged. Otherwise
        /// it stores a copy, clears the hover highlight and repaints; the pill rectangles are
        /// rebuilt on the next layout. The labels must not be null, because SequenceEqual and
        /// ToList throw on null.
        /// </summary>
        public void SetQualities(IReadOnlyList<string> labels, int selectedIndex)
        {
            if (_selectedQuality == selectedIndex && _qualities.SequenceEqual(labels))
            {
                return;
            }

            _qualities = labels.ToList();
            _selectedQuality = selectedIndex;
            _hotQuality = -1;
            Invalidate();
        }

        /// <summary>
        /// Normalises the input first. A blank title becomes "Ao vivo", volume is clamped to
        /// 0..100, a blank label becomes "PLAY" and a negative duration becomes 0. The position is
        /// clamped into [0, duration] when the duration is known, and otherwise only kept
        /// non-negative. For example, position 130 000 with duration 120 000 becomes 120 000.
        /// </summary>
        public void SetState(string title, bool isPlaying, bool hasMedia, bool isFullscreen, int volume, string playingLabel, bool canSeek, long positionMs, long durationMs)
        {
            var nextTitle = string.IsNullOrWhiteSpace(title) ? "Ao vivo" : title;
            var nextVolume = Math.Clamp(volume, 0, 100);
            var nextLabel = string.IsNullOrWhiteSpace(playingLabel) ? "PLAY" : playingLabel;
            var nextDuration = Math.Max(0L, durationMs);
            var nextCanSeek = canSeek;
            var nextPosition = nextDuration > 0 ? Math.Clamp(positionMs, 0, nextDuration) : Math.Max(0L, positionMs);
            // While a hover preview is active and only the position differs, only the position is
            // taken, and only if no drag is running and it moved by at least 500 ms. The method
            // then returns without a full update, since every other field already matches.
            if (_hoverPreviewMs >= 0 &&
                _title == nextTitle &&
                _isPlaying == isPlaying &&
                _hasMedia == hasMedia &&
                _isFullscreen == isFullscreen &&
                _volume == nextVolume &&
                _playingLabel == nextLabel &&
                _canSeek == nextCanSeek &&
                _durationMs == nextDuration)
            {
                if (!_isDraggingProgress && Math.Abs(_positionMs - nextPosition) >= 500)
                {
                    _positionMs = nextPosition;
                    Invalidate();
                }

                return;
            }

            // Skips the repaint when nothing visible changed. The position counts as unchanged
            // while dragging or when it moved by less than 500 ms: a move from 10 000 to 10 400 is
            // ignored, while 10 000 to 10 500 repaints.
            if (_title == nextTitle &&
                _isPlaying == isPlaying &&
                _hasMedia == hasMedia &&
                _isFullscreen == isFullscreen &&
                _volume == nextVolume &&
                _playingLabel == nextLabel &&
                _canSeek == nextCanSeek &&
                _durationMs == nextDuration &&
                (_isDraggingProgress || Math.Abs(_positionMs - nextPosition) < 500))
            {
                return;
            }

            _title = nextTitle;
            _isPlaying = isPlaying;
            _hasMedia = hasMedia;
            _isFullscreen = isFullscreen;
            _volume = nextVolume;
            _playingLabel = nextLabel;
            _canSeek = nextCanSeek;
            _durationMs = nextDuration;
            // During a drag the knob follows the pointer, so position reports from the player must
            // not pull it back.
            if (!_isDraggingProgress)
            {
                _positionMs = nextPosition;
            }

            Invalidate();
        }

        /// <summary>
        /// The timer's handler is attached with each handle, so a recreated handle has it again.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Paired with the removal in OnHandleDestroyed; without that removal, a recreated
            // handle would add a second handler and each tick would run twice.
            _hoverWatchdog.Tick += HoverWatchdog_Tick;
        }

        /// <summary>
        /// Stops polling and hides and disposes the popup before the base call, so the timer never
        /// ticks against a panel whose window is gone. A later hover creates a fresh popup.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            _hoverWatchdog.Stop();
            _hoverWatchdog.Tick -= HoverWatchdog_Tick;
            HideScrubPopup();
            if (_scrubPopup is not null)
            {
                _scrubPopup.Dispose();
                _scrubPopup = null;
            }

            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// Signals activity, refreshes the layout and the highlight, then drives the progress drag
        /// or hover preview and finally the volume drag.
        /// </summary>
        protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            PointerActivity?.Invoke(this, EventArgs.Empty);
            // The mode can change through SetState without a resize, so rectangles are recomputed
            // before hit testing rather than trusting the last paint.
            LayoutChromeRects();
            var overProgress = IsOverProgress(e.Location);
            var nextHot = HitTestControl(e.Location, overProgress);
            var nextHotQuality = HitTestQuality(e.Location);
            // Repaints only when the highlighted element or pill changes, not on every pixel of
            // movement.
            if (_hotControl != nextHot || _hotQuality != nextHotQuality)
            {
                _hotControl = nextHot;
                _hotQuality = nextHotQuality;
                Invalidate();
            }

            Cursor = nextHot is not HotControl.None || nextHotQuality >= 0
                ? System.Windows.Forms.Cursors.Hand
                : System.Windows.Forms.Cursors.Default;
            // Mouse capture keeps moves coming during a drag, so the position follows the pointer
            // even outside the bar; the forced preview repaints on each move.
            if (_isDraggingProgress)
            {
                SetProgressFromPoint(e.X);
                UpdateHoverPreview(e.X, force: true);
            }
            else if (overProgress && !IsOverActionButton(e.Location))
            {
                UpdateHoverPreview(e.X);
            }
            else if (_hoverPreviewMs >= 0 || IsHoverPopupVisible())
            {
                ClearHoverPreview();
            }

            // Handled separately from the progress branch, since only one drag flag is set per
            // press.
            if (_isDraggingVolume)
            {
                SetVolumeFromPoint(e.X);
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // During a drag, capture still routes mouse messages here, so the highlight stays
            // until the button is released.
            if (!_isDraggingProgress && !_isDraggingVolume && (_hotControl != HotControl.None || _hotQuality >= 0))
            {
                _hotControl = HotControl.None;
                _hotQuality = -1;
                Invalidate();
            }

            if (_isDraggingProgress)
            {
                return;
            }

            // keep the preview while the pointer is still over the progress bar
            try
            {
                // MousePosition is in screen coordinates; converting it puts it in the same space
                // as the rectangles. Any exception is swallowed and falls through to clearing the
                // preview.
                var pt = PointToClient(System.Windows.Forms.Control.MousePosition);
                if (IsOverProgress(pt))
                {
                    return;
                }
            }
            catch
            {
            }

            ClearHoverPreview();
        }

        /// <summary>
        /// Returns the first match in a fixed order: play, stop, rewind, forward, fullscreen,
        /// progress, volume. Buttons therefore win over the overlapping progress area. The caller
        /// passes overProgress in so the layout is not computed again.
        /// </summary>
        private HotControl HitTestControl(System.Drawing.Point location, bool overProgress)
        {
            if (_playRect.Contains(location))
            {
                return HotControl.Play;
            }

            if (_stopRect.Contains(location))
            {
                return HotControl.Stop;
            }

            if (!_rewindRect.IsEmpty && _rewindRect.Contains(location))
            {
                return HotControl.Rewind;
            }

            if (!_forwardRect.IsEmpty && _forwardRect.Contains(location))
            {
                return HotControl.Forward;
            }

            if (_fullscreenRect.Contains(location))
            {
                return HotControl.Fullscreen;
            }

            if (overProgress)
            {
                return HotControl.Progress;
            }

            // The knob counts as well, because it is 12 px tall and reaches past the 5 px track.
            if (!_volumeTrackRect.IsEmpty && (_volumeTrackRect.Contains(location) || _volumeKnobRect.Contains(location)))
            {
                return HotControl.Volume;
            }

            return HotControl.None;
        }

        /// <summary>
        /// Uses the same priority as HitTestControl, and each press triggers at most one action. No
        /// check is made on which mouse button was pressed.
        /// </summary>
        protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
        {
            base.OnMouseDown(e);
            PointerActivity?.Invoke(this, EventArgs.Empty);
            // Relayout first so a press right after a mode change tests the rectangles of the new
            // mode.
            LayoutChromeRects();
            if (_playRect.Contains(e.Location))
            {
                PlayPauseRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            if (_stopRect.Contains(e.Location))
            {
                // In seekable mode this button means "restart" and seeks to 0; in live mode it
                // raises StopRequested.
                if (_canSeek)
                {
                    SeekRequested?.Invoke(this, 0);
                }
                else
                {
                    StopRequested?.Invoke(this, EventArgs.Empty);
                }
                return;
            }

            if (_canSeek && _rewindRect.Contains(e.Location))
            {
                // Clamped at zero: from 4 000 the request is 0, from 25 000 it is 15 000.
                SeekRequested?.Invoke(this, Math.Max(0, _positionMs - SkipStepMs));
                return;
            }

            if (_canSeek && _forwardRect.Contains(e.Location))
            {
                SeekRequested?.Invoke(this, _positionMs + SkipStepMs);
                return;
            }

            if (_fullscreenRect.Contains(e.Location))
            {
                FullscreenRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Clicking the already selected pill is swallowed. The panel does not change its own
            // selection; it waits for the owner to call SetQualities.
            var qualityHit = HitTestQuality(e.Location);
            if (qualityHit >= 0)
            {
                if (qualityHit != _selectedQuality)
                {
                    QualityRequested?.Invoke(this, qualityHit);
                }
                return;
            }

            // Starts a drag. Capture keeps moves and the release coming even outside the control,
            // and the knob moves at once, but SeekRequested is raised only on release.
            if (_canSeek && IsOverProgress(e.Location))
            {
                _isDraggingProgress = true;
                Capture = true;
                SetProgressFromPoint(e.X);
                UpdateHoverPreview(e.X, force: true);
                return;
            }

            // Volume has no deferred commit: VolumeChanged fires on the press and again on each
            // move while dragging.
            if (_volumeTrackRect.Contains(e.Location) || _volumeKnobRect.Contains(e.Location))
            {
                _isDraggingVolume = true;
                Capture = true;
                SetVolumeFromPoint(e.X);
            }
        }

        /// <summary>
        /// Commits a progress drag with one seek, forcing the event even if the pointer did not
        /// move. It then ends both drags, releases capture and drops the preview unless the release
        /// happened over the bar.
        /// </summary>
        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_isDraggingProgress)
            {
                SetProgressFromPoint(e.X, raiseSeek: true);
            }

            _isDraggingProgress = false;
            _isDraggingVolume = false;
            Capture = false;
            LayoutChromeRects();
            if (!IsOverProgress(e.Location))
            {
                ClearHoverPreview();
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Drops and disposes any clipping region so the control paints its full rectangle at
            // the new size.
            if (Region is not null)
            {
                var oldRegion = Region;
                Region = null;
                oldRegion.Dispose();
            }

            LayoutChromeRects();
        }

        /// <summary>
        /// Paints a vertical gradient and a rounded border, then the elements. The progress bar
        /// goes first so the other elements paint over it. DrawProgress and DrawVolume also record
        /// the knob rectangles used by later hit tests.
        /// </summary>
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            base.OnPaint(e);

            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Sizes are kept at 1 px or more so the clip and the gradient brush always get a
            // non-empty rectangle, even while the control is collapsed.
            g.SetClip(new System.Drawing.Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height)));

            var frame = new System.Drawing.Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height));
            using var surface = new System.Drawing.Drawing2D.LinearGradientBrush(frame, ChromeSurfaceTop, ChromeSurfaceBottom, System.Drawing.Drawing2D.LinearGradientMode.Vertical);
            g.FillRectangle(surface, frame);
            using var borderPen = new System.Drawing.Pen(ChromeBorder, 1f);
            // Inset by one pixel and shrunk by three, so a 1 px pen stays fully inside the right
            // and bottom edges.
            DrawRoundRect(g, borderPen, new System.Drawing.Rectangle(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3)), 8);

            LayoutChromeRects();
            DrawProgress(g);
            DrawPlayButton(g);
            DrawStopButton(g);
            DrawSkipButtons(g);
            DrawTitle(g);
            DrawQualities(g);
            DrawVolume(g);
            DrawFullscreenButton(g);
        }

        /// <summary>
        /// Returns early at 1 px or less, leaving the previous rectangles in place. Seekable
        /// example at 700×86: track (74, 68, 542, 4), hit area (66, 54, 568, 28), play (14, 19, 48,
        /// 48), rewind (74, 21, 42, 44), forward (118, 21, 42, 44), fullscreen (648, 23, 38, 40)
        /// and volume (504, 40, 100, 5).
        /// </summary>
        private void LayoutChromeRects()
        {
            if (Width <= 1 || Height <= 1)
            {
                return;
            }

            if (_canSeek)
            {
                _progressTrackRect = new System.Drawing.Rectangle(74, Math.Max(1, Height - 18), Math.Max(1, Width - 158), 4);
                _progressHitRect = new System.Drawing.Rectangle(66, Math.Max(0, Height - 32), Math.Max(1, Width - 132), 28);
                _progressKnobRect = System.Drawing.Rectangle.Empty;
                var vodControlY = Math.Max(10, (Height - 48) / 2);
                _playRect = new System.Drawing.Rectangle(14, vodControlY, 48, 48);
                // The skip buttons appear from 560 px wide and the volume slider from 520 px;
                // below those widths their rectangles stay empty.
                var showNetflixSkips = Width >= 560;
                _stopRect = System.Drawing.Rectangle.Empty;
                _rewindRect = showNetflixSkips
                    ? new System.Drawing.Rectangle(74, vodControlY + 2, 42, 44)
                    : System.Drawing.Rectangle.Empty;
                _forwardRect = showNetflixSkips
                    ? new System.Drawing.Rectangle(118, vodControlY + 2, 42, 44)
                    : System.Drawing.Rectangle.Empty;
                _fullscreenRect = new System.Drawing.Rectangle(Math.Max(Width - 52, 0), vodControlY + 4, 38, 40);
                _volumeTrackRect = Width >= 520
                    ? new System.Drawing.Rectangle(Math.Max(Width - 196, 0), vodControlY + 21, 100, 5)
                    : System.Drawing.Rectangle.Empty;
            }
            else
            {
                _progressTrackRect = System.Drawing.Rectangle.Empty;
                _progressHitRect = System.Drawing.Rectangle.Empty;
                _progressKnobRect = System.Drawing.Rectangle.Empty;
                _stopRect = System.Drawing.Rectangle.Empty;
                _rewindRect = System.Drawing.Rectangle.Empty;
                _forwardRect = System.Drawing.Rectangle.Empty;
                // Live example at 760×86: the control row starts at y 15, play is (14, 15, 56,
                // 56), fullscreen is (708, 23, 38, 40) and volume is (504, 40, 168, 5).
                var liveControlY = Math.Max(8, (Height - 56) / 2);
                _playRect = new System.Drawing.Rectangle(14, liveControlY, 56, 56);
                _fullscreenRect = new System.Drawing.Rectangle(Math.Max(Width - 52, 0), liveControlY + 8, 38, 40);
                _volumeTrackRect = Width >= 520
                    ? new System.Drawing.Rectangle(Math.Max(Width - 256, 0), liveControlY + 25, 168, 5)
                    : System.Drawing.Rectangle.Empty;
            }

            // Runs last because the pills are placed relative to the volume and fullscreen
            // rectangles just computed.
            LayoutQualityRects();
        }

        /// <summary>
        /// Right-aligns the pills so they end 44 px left of the volume track, which leaves room for
        /// the speaker icon, or 14 px left of fullscreen. Width is estimated as 18 + 8 px per
        /// character, with 6 px gaps, and height is 26. Example at 960 wide with "720p" and
        /// "1080p": right = 704 − 44 = 660, widths 50 and 58, total 114, giving (546, 30, 50, 26)
        /// and (602, 30, 58, 26).
        /// </summary>
        private void LayoutQualityRects()
        {
            _qualityRects.Clear();
            if (!HasQualities)
            {
                return;
            }

            var right = !_volumeTrackRect.IsEmpty ? _volumeTrackRect.Left - 44 : _fullscreenRect.Left - 14;
            var y = Math.Max(8, (Height - 26) / 2);
            var widths = _qualities.Select(label => 18 + label.Length * 8).ToList();
            var totalWidth = widths.Sum() + 6 * (widths.Count - 1);
            var x = right - totalWidth;
            foreach (var width in widths)
            {
                _qualityRects.Add(new System.Drawing.Rectangle(x, y, width, 26));
                x += width + 6;
            }
        }

        /// <summary>
        /// Returns the index of the first pill containing the point, or −1; indices match
        /// _qualities.
        /// </summary>
        private int HitTestQuality(System.Drawing.Point location)
        {
            for (var i = 0; i < _qualityRects.Count; i++)
            {
                if (_qualityRects[i].Contains(location))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// The selected pill is red with no outline. A hovered pill is lighter grey with a stronger
        /// outline, and the others are dark grey. The loop bounds on both lists keep labels and
        /// rectangles in step.
        /// </summary>
        private void DrawQualities(System.Drawing.Graphics g)
        {
            if (_qualityRects.Count == 0)
            {
                return;
            }

            using var font = new System.Drawing.Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Bold);

            for (var i = 0; i < _qualityRects.Count && i < _qualities.Count; i++)
            {
                var rect = _qualityRects[i];
                var isSelected = i == _selectedQuality;
                var isHot = i == _hotQuality;
                using (var pill = new System.Drawing.SolidBrush(isSelected ? ChromeRed : (isHot ? System.Drawing.Color.FromArgb(70, 70, 70) : System.Drawing.Color.FromArgb(38, 38, 38))))
                {
                    FillRoundRect(g, pill, rect, 6);
                }
                if (!isSelected)
                {
                    using var border = new System.Drawing.Pen(System.Drawing.Color.FromArgb(isHot ? 160 : 90, 255, 255, 255), 1f);
                    DrawRoundRect(g, border, rect, 6);
                }
                using var textBrush = new System.Drawing.SolidBrush(isSelected || isHot ? System.Drawing.Color.White : DeckMuted);
                g.DrawString(_qualities[i], font, textBrush, rect, CenterText());
            }
        }

        /// <summary>
        /// Covers only the push buttons; volume and pills are left out because they do not overlap
        /// the progress area.
        /// </summary>
        private bool IsOverActionButton(System.Drawing.Point location)
        {
            return _playRect.Contains(location) ||
                   _stopRect.Contains(location) ||
                   _rewindRect.Contains(location) ||
                   _forwardRect.Contains(location) ||
                   _fullscreenRect.Contains(location);
        }

        /// <summary>
        /// The circle turns pure white when hovered. The pause glyph is two 5×20 bars 10 px apart,
        /// centred as a 15 px block: in the live layout the bars start at x 34, y 33. The play
        /// triangle runs from 7 px left of centre to 10 px right of it.
        /// </summary>
        private void DrawPlayButton(System.Drawing.Graphics g)
        {
            using var buttonBrush = new System.Drawing.SolidBrush(_hotControl == HotControl.Play ? System.Drawing.Color.White : DeckText);
            g.FillEllipse(buttonBrush, _playRect);
            using var glyphBrush = new System.Drawing.SolidBrush(DeckInk);
            if (_isPlaying)
            {
                var y = _playRect.Top + (_playRect.Height - 20) / 2;
                var x = _playRect.Left + (_playRect.Width - 15) / 2;
                g.FillRectangle(glyphBrush, x, y, 5, 20);
                g.FillRectangle(glyphBrush, x + 10, y, 5, 20);
            }
            else
            {
                var x = _playRect.Left + _playRect.Width / 2;
                System.Drawing.Point[] points =
                [
                    new System.Drawing.Point(x - 7, _playRect.Top + 14),
                    new System.Drawing.Point(x - 7, _playRect.Bottom - 14),
                    new System.Drawing.Point(x + 10, _playRect.Top + _playRect.Height / 2)
                ];
                g.FillPolygon(glyphBrush, points);
            }
        }

        /// <summary>
        /// Draws only in seekable mode and only when the stop rectangle is not empty: a vertical
        /// bar with a left-pointing triangle outline, in a ghost background when hovered.
        /// </summary>
        private void DrawStopButton(System.Drawing.Graphics g)
        {
            if (_stopRect.IsEmpty)
            {
                return;
            }

            if (_canSeek)
            {
                DrawChromeGhostButton(g, _stopRect, _hotControl == HotControl.Stop);
                using var replayIcon = new System.Drawing.Pen(_hotControl == HotControl.Stop ? DeckText : ChromeMuted, 1.6f);
                var cy = _stopRect.Top + _stopRect.Height / 2;
                var arrowX = _stopRect.Left + 9;
                g.DrawLine(replayIcon, arrowX, cy - 8, arrowX, cy + 8);
                System.Drawing.Point[] points =
                [
                    new System.Drawing.Point(arrowX + 2, cy),
                    new System.Drawing.Point(arrowX + 14, cy - 9),
                    new System.Drawing.Point(arrowX + 14, cy + 9)
                ];
                g.DrawPolygon(replayIcon, points);
            }
        }

        /// <summary>
        /// Seekable media gets the pill, time and title stack; live media gets the dot, status and
        /// title.
        /// </summary>
        private void DrawTitle(System.Drawing.Graphics g)
        {
            if (_canSeek)
            {
                DrawVodTitle(g);
                return;
            }

            DrawLiveTitle(g);
        }

        /// <summary>
        /// The text starts at x 146 from 640 px wide, otherwise at 86. It ends before the first
        /// pill, else before the volume icon, else before fullscreen, and is never narrower than 80
        /// px. The status reads "PARADO" without media, the playing label in red while playing and
        /// "PAUSADO" in muted grey when paused.
        /// </summary>
        private void DrawLiveTitle(System.Drawing.Graphics g)
        {
            var labelX = Width >= 640 ? 146 : 86;
            var textRight = _qualityRects.Count > 0 ? _qualityRects[0].Left - 12 : (!_volumeTrackRect.IsEmpty ? _volumeTrackRect.Left - 38 : _fullscreenRect.Left - 14);
            var textWidth = Math.Max(80, textRight - labelX);
            var label = !_hasMedia ? "PARADO" : (_isPlaying ? _playingLabel : "PAUSADO");
            var labelColor = !_hasMedia
                ? ChromeMuted
                : (_isPlaying ? ChromeRed : DeckMuted);
            var labelY = Math.Max(8, _playRect.Top + 3);
            using var labelPill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(52, labelColor));
            g.FillEllipse(labelPill, new System.Drawing.Rectangle(labelX - 4, labelY - 1, 17, 17));
            using var liveDot = new System.Drawing.SolidBrush(labelColor);
            g.FillEllipse(liveDot, new System.Drawing.Rectangle(labelX, labelY + 3, 9, 9));
            using var labelFont = new System.Drawing.Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Bold);
            using var labelBrush = new System.Drawing.SolidBrush(labelColor);
            g.DrawString(label, labelFont, labelBrush, new System.Drawing.PointF(labelX + 18, labelY - 2));

            using var font = new System.Drawing.Font("Segoe UI", 12.5f, System.Drawing.FontStyle.Bold);
            using var brush = new System.Drawing.SolidBrush(DeckText);
            var textRect = new System.Drawing.Rectangle(labelX, labelY + 20, textWidth, 25);
            // The title is trimmed with an ellipsis on one line instead of wrapping into the
            // controls.
            g.DrawString(_title, font, brush, textRect, EllipsisText());
        }

        /// <summary>
        /// Starts at x 168 when the skip buttons are shown, otherwise at 74, just right of the play
        /// button. The status pill is sized to the measured label plus 12 px, at least 34 px. The
        /// time follows it, and the title sits 16 px below.
        /// </summary>
        private void DrawVodTitle(System.Drawing.Graphics g)
        {
            var labelX = !_rewindRect.IsEmpty ? 168 : 74;
            var textRight = !_volumeTrackRect.IsEmpty ? _volumeTrackRect.Left - 38 : _fullscreenRect.Left - 14;
            var textWidth = Math.Max(80, textRight - labelX);
            var label = !_hasMedia ? "PARADO" : _playingLabel;
            var labelColor = _hasMedia ? ChromeRed : DeckMuted;
            var labelY = Math.Max(8, _playRect.Top + 1);
            using var labelFont = new System.Drawing.Font("Segoe UI", 7.5f, System.Drawing.FontStyle.Bold);
            var labelWidth = (int)Math.Ceiling(g.MeasureString(label, labelFont).Width);
            var pillRect = new System.Drawing.Rectangle(labelX, labelY, Math.Max(34, labelWidth + 12), 14);
            using var labelPill = new System.Drawing.SolidBrush(labelColor);
            FillRoundRect(g, labelPill, pillRect, 4);
            using var labelBrush = new System.Drawing.SolidBrush(System.Drawing.Color.White);
            g.DrawString(label, labelFont, labelBrush, pillRect, CenterText());

            using var timeFont = new System.Drawing.Font("Segoe UI", 7.5f,System.Drawing.FontStyle.Regular);
            using var timeBrush = new System.Drawing.SolidBrush(ChromeMuted);
            // Shows "position / duration" once a duration is known; with duration 0 only the
            // position is shown.
            var time = _durationMs > 0
                ? $"{FormatTime(_positionMs)}  /  {FormatTime(_durationMs)}"
                : FormatTime(_positionMs);
            var timeRect = new System.Drawing.Rectangle(pillRect.Right + 7, labelY - 1, Math.Max(40, textRight - pillRect.Right - 7), 16);
            g.DrawString(time, timeFont, timeBrush, timeRect, EllipsisText());

            using var font = new System.Drawing.Font("Segoe UI", 12.5f, System.Drawing.FontStyle.Bold);
            using var brush = new System.Drawing.SolidBrush(DeckText);
            var textRect = new System.Drawing.Rectangle(labelX, labelY + 16, textWidth, 24);
            g.DrawString(_title, font, brush, textRect, EllipsisText());
        }

        /// <summary>
        /// Drawn only in seekable mode; an empty rectangle makes DrawNetflixSkipIcon return early,
        /// so narrow layouts draw nothing.
        /// </summary>
        private void DrawSkipButtons(System.Drawing.Graphics g)
        {
            if (!_canSeek)
            {
                return;
            }

            DrawNetflixSkipIcon(g, _rewindRect, forward: false, isHot: _hotControl == HotControl.Rewind);
            DrawNetflixSkipIcon(g, _forwardRect, forward: true, isHot: _hotControl == HotControl.Forward);
        }

        /// <summary>
        /// Saves the graphics state so the PixelOffsetMode change does not leak into later drawing.
        /// The radius is 0.34 of the smaller side: 42×44 gives about 14.3 px.
        /// </summary>
        private void DrawNetflixSkipIcon(System.Drawing.Graphics g, System.Drawing.Rectangle rect, bool forward, bool isHot)
        {
            if (rect.IsEmpty)
            {
                return;
            }

            DrawChromeGhostButton(g, rect, isHot);
            var iconColor = isHot ? DeckText : ChromeMuted;
            var state = g.Save();
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            // Netflix-style replay/skip glyph: ~300° arc like a rotary arrow +
            // an inner "10" typography instead of a detached icon.
            float cx = rect.Left + rect.Width / 2f;
            float cy = rect.Top + rect.Height / 2f + 0.5f;
            float radius = Math.Min(rect.Width, rect.Height) * 0.34f;
            var box = new System.Drawing.RectangleF(cx - radius, cy - radius, radius * 2, radius * 2);

            using var arcPen = new System.Drawing.Pen(iconColor, 2.1f);
            arcPen.StartCap = System.Drawing.Drawing2D.LineCap.Flat;
            arcPen.EndCap = System.Drawing.Drawing2D.LineCap.Flat;
            arcPen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;

            // GDI+ measures angles clockwise from the positive x axis. The forward arc runs from
            // 330° through 300° and ends at 270°, the top, leaving its gap at the upper right. The
            // backward arc starts at 270° and ends at 210°, leaving the gap at the upper left.
            // Both arrowheads sit at the top and point into their gap.
            if (forward)
            {
                g.DrawArc(arcPen, box, 330f, 300f);
                DrawNetflixArrowHead(g, iconColor, cx, cy, radius, 270f, pointRight: true);
            }
            else
            {
                g.DrawArc(arcPen, box, 270f, 300f);
                DrawNetflixArrowHead(g, iconColor, cx, cy, radius, 270f, pointRight: false);
            }

            using var labelFont = new System.Drawing.Font("Segoe UI", 8.6f, System.Drawing.FontStyle.Bold);
            using var labelBrush = new System.Drawing.SolidBrush(iconColor);
            // Invariant culture keeps the digits the same whatever the system locale.
            var digits = SkipStepSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var labelRect = new System.Drawing.RectangleF(cx - 12, cy - 5.5f, 24, 16);
            g.DrawString(digits, labelFont, labelBrush, labelRect, CenterText());
            g.Restore(state);
        }

        /// <summary>
        /// Finds the point on the circle at the given angle; at 270° that is (cx, cy − radius). It
        /// then fills a triangle whose tip lies 5.5 px sideways in the chosen direction and whose
        /// base lies 5 px behind, ±3.8 px vertically. The offsets are axis-aligned, so the head
        /// lies flat only near the top or bottom of the circle.
        /// </summary>
        private static void DrawNetflixArrowHead(System.Drawing.Graphics g, System.Drawing.Color color, float cx, float cy, float radius, float tipAngleDeg, bool pointRight)
        {
            double tipAngle = tipAngleDeg * Math.PI / 180d;
            float tipX = cx + radius * (float)Math.Cos(tipAngle);
            float tipY = cy + radius * (float)Math.Sin(tipAngle);
            float dx = pointRight ? 1f : -1f;
            var tip = new System.Drawing.PointF(tipX + dx * 5.5f, tipY - 0.5f);
            var trailing = new System.Drawing.PointF(tipX - dx * 5.0f, tipY - 3.8f);
            var leading = new System.Drawing.PointF(tipX - dx * 5.0f, tipY + 3.8f);
            using var brush = new System.Drawing.SolidBrush(color);
            g.FillPolygon(brush, new[] { tip, trailing, leading });
        }

        /// <summary>
        /// Paints a translucent white rounded backdrop only while the button is hovered; otherwise
        /// nothing is drawn.
        /// </summary>
        private static void DrawChromeGhostButton(System.Drawing.Graphics g, System.Drawing.Rectangle rect, bool isHot)
        {
            if (rect.IsEmpty || !isHot)
            {
                return;
            }

            using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(44, 255, 255, 255));
            FillRoundRect(g, brush, rect, 8);
        }

        /// <summary>
        /// The track grows from 4 to 6 px tall downward while hovered. The red fill is proportional
        /// to position over duration. For example, with a 542 px track, 30 000 of 120 000 gives
        /// 135.5, which rounds to 136, so the knob centre sits at x 210.
        /// </summary>
        private void DrawProgress(System.Drawing.Graphics g)
        {
            if (!_canSeek || _progressTrackRect.Width <= 0)
            {
                return;
            }

            var trackHeight = _hotControl == HotControl.Progress ? 6 : _progressTrackRect.Height;
            var trackRect = new System.Drawing.Rectangle(
                _progressTrackRect.Left,
                _progressTrackRect.Top,
                _progressTrackRect.Width,
                trackHeight);

            using var trackBrush = new System.Drawing.SolidBrush(ChromeTrack);
            using var fillBrush = new System.Drawing.SolidBrush(ChromeRed);
            FillRoundRect(g, trackBrush, trackRect, Math.Max(2, trackRect.Height / 2));
            // Cleared before the duration check, so with an unknown duration there is no knob to
            // hit or draw.
            _progressKnobRect = System.Drawing.Rectangle.Empty;

            if (_durationMs <= 0)
            {
                return;
            }

            var ratio = Math.Clamp((double)_positionMs / _durationMs, 0d, 1d);
            var fillWidth = (int)Math.Round(_progressTrackRect.Width * ratio);
            if (fillWidth > 0)
            {
                FillRoundRect(g, fillBrush, new System.Drawing.Rectangle(trackRect.Left, trackRect.Top, fillWidth, trackRect.Height), Math.Max(2, trackRect.Height / 2));
            }

            // A thin vertical line marks the previewed time and reaches 7 px below the track.
            if (_hoverPreviewMs >= 0 && _hoverPreviewX >= 0)
            {
                var previewX = Math.Clamp(_hoverPreviewX, _progressTrackRect.Left, _progressTrackRect.Right);
                using var previewPen = new System.Drawing.Pen(DeckText, 1.5f);
                g.DrawLine(previewPen, previewX, trackRect.Top, previewX, trackRect.Bottom + 7);
            }

            var knobX = Math.Clamp(_progressTrackRect.Left + fillWidth, _progressTrackRect.Left, _progressTrackRect.Right);
            var centerY = trackRect.Top + trackRect.Height / 2;
            // The knob is 14 px, centred on the fill end; the glow around it is 10 px larger.
            _progressKnobRect = new System.Drawing.Rectangle(knobX - 7, centerY - 7, 14, 14);
            using var knobGlowBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(58, ChromeRed));
            g.FillEllipse(knobGlowBrush, new System.Drawing.Rectangle(_progressKnobRect.Left - 5, _progressKnobRect.Top - 5, _progressKnobRect.Width + 10, _progressKnobRect.Height + 10));
            using var knobBrush = new System.Drawing.SolidBrush(ChromeRed);
            g.FillEllipse(knobBrush, _progressKnobRect);
        }

        private void DrawHoverTimeTooltip(System.Drawing.Graphics g)
        {
            if (!_canSeek || _hoverPreviewMs < 0 || _durationMs <= 0)
            {
                return;
            }

            var label = FormatScrubTime(_hoverPreviewMs);
            using var font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold);
            var size = g.MeasureString(label, font);
            var width = Math.Max(48, (int)Math.Ceiling(size.Width + 22));
            var height = Math.Max(26, (int)Math.Ceiling(size.Height + 10));
            var previewX = _hoverPreviewX >= 0
                ? _hoverPreviewX
                : _progressTrackRect.Left + (int)(_progressTrackRect.Width * Math.Clamp(_hoverPreviewMs / (double)_durationMs, 0d, 1d));
            var x = Math.Clamp(previewX - width / 2, 6, Math.Max(6, Width - width - 6));
            var y = Math.Max(2, _progressTrackRect.Top - height - 6);
            var rect = new System.Drawing.Rectangle(x, y, width, height);

            using var shadow = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(100, 0, 0, 0));
            FillRoundRect(g, shadow, new System.Drawing.Rectangle(rect.X + 1, rect.Y + 2, rect.Width, rect.Height), 12);
            using var background = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(250, 12, 12, 12));
            using var border = new System.Drawing.Pen(System.Drawing.Color.FromArgb(160, 160, 160), 1.2f);
            FillRoundRect(g, background, rect, 12);
            DrawRoundRect(g, border, rect, 12);
            using var textBrush = new System.Drawing.SolidBrush(System.Drawing.Color.White);
            g.DrawString(label, font, textBrush, rect, CenterText());
        }

        /// <summary>
        /// Clears the knob rectangle when the slider is hidden, so stale knob hits cannot occur.
        /// Otherwise it draws a speaker icon 30 px left of the track, a fill proportional to volume
        /// and a 12 px knob at the fill end. For example, a 168 px track at volume 50 fills 84 px.
        /// </summary>
        private void DrawVolume(System.Drawing.Graphics g)
        {
            if (_volumeTrackRect.IsEmpty)
            {
                _volumeKnobRect = System.Drawing.Rectangle.Empty;
                return;
            }

            var iconX = _volumeTrackRect.Left - 30;
            var iconY = _volumeTrackRect.Top + _volumeTrackRect.Height / 2;
            var iconColor = _hotControl == HotControl.Volume ? DeckText : ChromeMuted;
            using var iconPen = new System.Drawing.Pen(iconColor, 1.8f);
            using var iconBrush = new System.Drawing.SolidBrush(iconColor);
            System.Drawing.Point[] speaker =
            [
                new System.Drawing.Point(iconX, iconY - 5),
                new System.Drawing.Point(iconX + 7, iconY - 5),
                new System.Drawing.Point(iconX + 15, iconY - 12),
                new System.Drawing.Point(iconX + 15, iconY + 12),
                new System.Drawing.Point(iconX + 7, iconY + 5),
                new System.Drawing.Point(iconX, iconY + 5)
            ];
            g.FillPolygon(iconBrush, speaker);
            g.DrawArc(iconPen, iconX + 13, iconY - 8, 14, 16, -45, 90);

            using var trackBrush = new System.Drawing.SolidBrush(ChromeTrack);
            using var fillBrush = new System.Drawing.SolidBrush(DeckText);
            FillRoundRect(g, trackBrush, _volumeTrackRect, 3);
            var fillWidth = (int)Math.Round(_volumeTrackRect.Width * (_volume / 100d));
            if (fillWidth > 0)
            {
                FillRoundRect(g, fillBrush, new System.Drawing.Rectangle(_volumeTrackRect.Left, _volumeTrackRect.Top, fillWidth, _volumeTrackRect.Height), 3);
            }

            var knobX = _volumeTrackRect.Left + fillWidth;
            // Stored for HitTestControl and OnMouseDown, which accept presses on the knob as well
            // as on the track.
            _volumeKnobRect = new System.Drawing.Rectangle(knobX - 6, iconY - 6, 12, 12);
            using var knobBrush = new System.Drawing.SolidBrush(DeckText);
            g.FillEllipse(knobBrush, _volumeKnobRect);
        }

        /// <summary>
        /// Draws within an 18 px square around the button centre. In fullscreen, four diagonals
        /// point inward to a 6 px inner square with corner ticks there. Otherwise the diagonals
        /// point outward, with ticks at the outer corners.
        /// </summary>
        private void DrawFullscreenButton(System.Drawing.Graphics g)
        {
            DrawChromeGhostButton(g, _fullscreenRect, _hotControl == HotControl.Fullscreen);
            using var pen = new System.Drawing.Pen(_hotControl == HotControl.Fullscreen ? DeckText : ChromeMuted, 1.6f)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round,
                LineJoin = System.Drawing.Drawing2D.LineJoin.Round
            };
            var cx = _fullscreenRect.Left + _fullscreenRect.Width / 2;
            var cy = _fullscreenRect.Top + _fullscreenRect.Height / 2;
            var left = cx - 9;
            var right = cx + 9;
            var top = cy - 9;
            var bottom = cy + 9;
            var innerLeft = cx - 3;
            var innerRight = cx + 3;
            var innerTop = cy - 3;
            var innerBottom = cy + 3;
            if (_isFullscreen)
            {
                g.DrawLine(pen, left, top, innerLeft, innerTop);
                g.DrawLine(pen, innerLeft, innerTop, innerLeft - 5, innerTop);
                g.DrawLine(pen, innerLeft, innerTop, innerLeft, innerTop - 5);
                g.DrawLine(pen, right, top, innerRight, innerTop);
                g.DrawLine(pen, innerRight, innerTop, innerRight + 5, innerTop);
                g.DrawLine(pen, innerRight, innerTop, innerRight, innerTop - 5);
                g.DrawLine(pen, left, bottom, innerLeft, innerBottom);
                g.DrawLine(pen, innerLeft, innerBottom, innerLeft - 5, innerBottom);
                g.DrawLine(pen, innerLeft, innerBottom, innerLeft, innerBottom + 5);
                g.DrawLine(pen, right, bottom, innerRight, innerBottom);
                g.DrawLine(pen, innerRight, innerBottom, innerRight + 5, innerBottom);
                g.DrawLine(pen, innerRight, innerBottom, innerRight, innerBottom + 5);
            }
            else
            {
                g.DrawLine(pen, innerLeft, innerTop, left, top);
                g.DrawLine(pen, left, top, left + 5, top);
                g.DrawLine(pen, left, top, left, top + 5);
                g.DrawLine(pen, innerRight, innerTop, right, top);
                g.DrawLine(pen, right, top, right - 5, top);
                g.DrawLine(pen, right, top, right, top + 5);
                g.DrawLine(pen, innerLeft, innerBottom, left, bottom);
                g.DrawLine(pen, left, bottom, left + 5, bottom);
                g.DrawLine(pen, left, bottom, left, bottom - 5);
                g.DrawLine(pen, innerRight, innerBottom, right, bottom);
                g.DrawLine(pen, right, bottom, right - 5, bottom);
                g.DrawLine(pen, right, bottom, right, bottom - 5);
            }
        }

        /// <summary>
        /// Maps x along the track to 0..100. For example, with the track at Left 504 and width 168,
        /// x 546 gives 42 / 168 = 0.25, so volume 25. The event is raised only when the rounded
        /// value changes, so small moves within one step stay silent.
        /// </summary>
        private void SetVolumeFromPoint(int x)
        {
            var raw = (x - _volumeTrackRect.Left) / (double)Math.Max(1, _volumeTrackRect.Width);
            var next = (int)Math.Round(Math.Clamp(raw, 0d, 1d) * 100);
            if (next == _volume) return;
            _volume = next;
            VolumeChanged?.Invoke(this, _volume);
            Invalidate();
        }

        /// <summary>
        /// Always false in live mode. Otherwise it relayouts and tests the 28 px hit area, which at
        /// height 86 fully contains the 4 px track, then the track and the knob.
        /// </summary>
        private bool IsOverProgress(System.Drawing.Point location)
        {
            if (!_canSeek)
            {
                return false;
            }

            LayoutChromeRects();
            return (!_progressHitRect.IsEmpty && _progressHitRect.Contains(location)) ||
                   (!_progressTrackRect.IsEmpty && _progressTrackRect.Contains(location)) ||
                   (!_progressKnobRect.IsEmpty && _progressKnobRect.Contains(location));
        }

        /// <summary>
        /// Converts x into a time along the track. For example, with a 600 000 ms duration and the
        /// track at Left 74 and width 542, x 345 gives 271 / 542 = 0.5, so 300 000. The preview is
        /// cleared when seeking is off, the duration is unknown or the track has no width.
        /// </summary>
        private void UpdateHoverPreview(int x, bool force = false)
        {
            if (!_canSeek || _durationMs <= 0)
            {
                ClearHoverPreview();
                return;
            }

            LayoutChromeRects();
            if (_progressTrackRect.Width <= 0)
            {
                ClearHoverPreview();
                return;
            }

            var clampedX = Math.Clamp(x, _progressTrackRect.Left, _progressTrackRect.Right);
            var ratio = Math.Clamp((clampedX - _progressTrackRect.Left) / (double)Math.Max(1, _progressTrackRect.Width), 0d, 1d);
            var nextMs = (long)Math.Round(_durationMs * ratio);
            // Armed on every update so the watchdog sees recent activity before deciding to hide
            // anything.
            ArmHoverWatchdog();
            // Unless forced, a change under 200 ms and 2 px only moves the popup and skips the
            // repaint of the panel; drags pass force so every move repaints.
            if (!force && _hoverPreviewMs >= 0 && Math.Abs(_hoverPreviewMs - nextMs) < 200 && Math.Abs(_hoverPreviewX - clampedX) < 2)
            {
                ShowScrubPopup(clampedX, FormatScrubTime(nextMs));
                return;
            }

            _hoverPreviewMs = nextMs;
            _hoverPreviewX = clampedX;
            ShowScrubPopup(clampedX, FormatScrubTime(nextMs));
            Invalidate();
        }

        /// <summary>
        /// Stops the watchdog, forgets the preview and hides the popup; the panel repaints only if
        /// something was actually shown.
        /// </summary>
        private void ClearHoverPreview()
        {
            _hoverWatchdog.Stop();
            var hadPreview = _hoverPreviewMs >= 0 || _hoverPreviewX >= 0 || IsHoverPopupVisible();
            _hoverPreviewMs = -1;
            _hoverPreviewX = -1;
            HideScrubPopup();
            if (hadPreview)
            {
                Invalidate();
            }
        }

        /// <summary>
        /// Records the time and starts the timer if it is not already running; the watchdog re-arms
        /// itself this way while the pointer stays on the bar.
        /// </summary>
        private void ArmHoverWatchdog()
        {
            _hoverLastActiveUtc = DateTime.UtcNow;
            if (!_hoverWatchdog.Enabled)
            {
                _hoverWatchdog.Start();
            }
        }

        /// <summary>
        /// Keeps polling throughout a drag and stops itself once nothing is shown. With a live
        /// handle, it keeps the preview while the cursor is over the bar and clears it otherwise,
        /// returning in both cases. The 900 ms timeout below is reached only when there is no
        /// handle or reading the cursor position throws.
        /// </summary>
        private void HoverWatchdog_Tick(object? sender, EventArgs e)
        {
            if (_isDraggingProgress)
            {
                ArmHoverWatchdog();
                return;
            }

            if (_hoverPreviewMs < 0 && !IsHoverPopupVisible())
            {
                _hoverWatchdog.Stop();
                return;
            }

            try
            {
                if (IsHandleCreated && !IsDisposed)
                {
                    var client = PointToClient(System.Windows.Forms.Control.MousePosition);
                    if (IsOverProgress(client))
                    {
                        ArmHoverWatchdog();
                        return;
                    }

                    ClearHoverPreview();
                    return;
                }
            }
            catch
            {
            }

            if (DateTime.UtcNow - _hoverLastActiveUtc >= HoverAutoHide)
            {
                ClearHoverPreview();
            }
        }

        /// <summary>
        /// Treats any exception from reading the popup as not visible.
        /// </summary>
        private bool IsHoverPopupVisible()
        {
            try
            {
                return _scrubPopup != null && _scrubPopup.Visible && !_scrubPopup.IsDisposed;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the popup on first use and centres it horizontally 10 px above the track top, in
        /// screen coordinates. It then clamps the popup 4 px inside the working area of the screen
        /// at that point. For example, a track top at screen y 600 with a 30 px popup gives y 560.
        /// Exceptions are swallowed, so a popup failure never interrupts mouse handling.
        /// </summary>
        private void ShowScrubPopup(int clientX, string text)
        {
            try
            {
                if (!IsHandleCreated || IsDisposed)
                {
                    return;
                }

                if (_scrubPopup is null)
                {
                    _scrubPopup = new ScrubTimePopup();
                }

                // The text is set before positioning because SetText changes the popup width that
                // the centring uses.
                _scrubPopup.SetText(text);
                LayoutChromeRects();

                var screenTrack = PointToScreen(new System.Drawing.Point(
                    Math.Clamp(clientX, _progressTrackRect.Left, _progressTrackRect.Right),
                    _progressTrackRect.Top));

                var popupX = screenTrack.X - _scrubPopup.Width / 2;
                var popupY = screenTrack.Y - _scrubPopup.Height - 10;

                var screenBounds = System.Windows.Forms.Screen.FromPoint(screenTrack).WorkingArea;
                popupX = Math.Clamp(popupX, screenBounds.Left + 4, screenBounds.Right - _scrubPopup.Width - 4);
                popupY = Math.Clamp(popupY, screenBounds.Top + 4, screenBounds.Bottom - _scrubPopup.Height - 4);

                _scrubPopup.Location = new System.Drawing.Point(popupX, popupY);

                // Shown only when hidden, so repeated updates just move the window.
                if (!_scrubPopup.Visible)
                {
                    _scrubPopup.ShowInactive();
                }

                ArmHoverWatchdog();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only hides the popup; the same instance is reused until OnHandleDestroyed disposes it.
        /// </summary>
        private void HideScrubPopup()
        {
            try
            {
                if (_scrubPopup is not null && !_scrubPopup.IsDisposed && _scrubPopup.Visible)
                {
                    _scrubPopup.Hide();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps x along the track to milliseconds. For example, with a 120 000 ms duration and the
        /// track at Left 74 and width 542, x 345 gives 60 000. The local position changes only on a
        /// move of 50 ms or more, or on release, and only the release raises SeekRequested.
        /// </summary>
        private void SetProgressFromPoint(int x, bool raiseSeek = false)
        {
            if (!_canSeek || _durationMs <= 0)
            {
                return;
            }

            LayoutChromeRects();
            if (_progressTrackRect.Width <= 0)
            {
                return;
            }

            var raw = (x - _progressTrackRect.Left) / (double)Math.Max(1, _progressTrackRect.Width);
            var nextMs = (long)Math.Round(_durationMs * Math.Clamp(raw, 0d, 1d));
            if (Math.Abs(_positionMs - nextMs) >= 50 || raiseSeek)
            {
                _positionMs = nextMs;
                Invalidate();
            }

            if (raiseSeek)
            {
                SeekRequested?.Invoke(this, nextMs);
            }
        }

        /// <summary>
        /// Gives hours without padding once at least one hour is reached, and zero-padded minutes
        /// below that: 65 000 gives "01:05", and 3 725 000 gives "1:02:05".
        /// </summary>
        private static string FormatTime(long milliseconds)
        {
            var time = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds));
            if (time.TotalHours >= 1)
            {
                return $"{(int)time.TotalHours:0}:{time.Minutes:00}:{time.Seconds:00}";
            }

            return $"{time.Minutes:00}:{time.Seconds:00}";
        }

        /// <summary>
        /// Like FormatTime, but minutes are unpadded below one hour: 65 000 gives "1:05", and 3 725
        /// 000 gives "1:02:05".
        /// </summary>
        private static string FormatScrubTime(long milliseconds)
        {
            var time = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds));
            if (time.TotalHours >= 1)
            {
                return $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}";
            }

            return $"{(int)time.TotalMinutes}:{time.Seconds:00}";
        }

        // Paints run on the UI thread, so each format is made once and shared rather than left to
        // the finalizer after every paint.
        private static System.Drawing.StringFormat? _centerText;
        private static System.Drawing.StringFormat? _ellipsisText;

        /// <summary>
        /// Built on first use and shared by every paint; callers must not change or dispose the
        /// returned object.
        /// </summary>
        private static System.Drawing.StringFormat CenterText()
        {
            return _centerText ??= new System.Drawing.StringFormat
            {
                Alignment = System.Drawing.StringAlignment.Center,
                LineAlignment = System.Drawing.StringAlignment.Center
            };
        }

        /// <summary>
        /// Single-line layout with an ellipsis at the cut, used for titles and the time readout.
        /// </summary>
        private static System.Drawing.StringFormat EllipsisText()
        {
            return _ellipsisText ??= new System.Drawing.StringFormat
            {
                Trimming = System.Drawing.StringTrimming.EllipsisCharacter,
                FormatFlags = System.Drawing.StringFormatFlags.NoWrap
            };
        }

        /// <summary>
        /// Builds a fresh path for each call and disposes it after filling.
        /// </summary>
        private static void FillRoundRect(System.Drawing.Graphics g, System.Drawing.Brush brush, System.Drawing.Rectangle rect, int radius)
        {
            using var path = RoundRect(rect, radius);
            g.FillPath(brush, path);
        }

        private static void DrawRoundRect(System.Drawing.Graphics g, System.Drawing.Pen pen, System.Drawing.Rectangle rect, int radius)
        {
            using var path = RoundRect(rect, radius);
            g.DrawPath(pen, path);
        }

        /// <summary>
        /// The corner radius is limited to half the shorter side and is at least 1, then doubled
        /// into an arc diameter. For example, a 50×26 pill with radius 6 gets a diameter of 12,
        /// while radius 12 on a 10 px tall rectangle drops to 5, giving 10. The four 90° arcs go
        /// clockwise from the top-left corner.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath RoundRect(System.Drawing.Rectangle rect, int radius)
        {
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            var diameter = Math.Max(1, Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2)) * 2;
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Deck colours serve the base text and ink; DeckMuted and ChromeMuted share the same
        /// value.
        /// </summary>
        private static readonly System.Drawing.Color DeckInk = System.Drawing.Color.FromArgb(10, 10, 10);
        private static readonly System.Drawing.Color DeckText = System.Drawing.Color.FromArgb(245, 245, 245);
        private static readonly System.Drawing.Color DeckMuted = System.Drawing.Color.FromArgb(163, 163, 163);

        // Netflix web player: almost black canvas, white type, red accents.
        private static readonly System.Drawing.Color ChromeSurfaceTop = System.Drawing.Color.FromArgb(28, 28, 28);
        private static readonly System.Drawing.Color ChromeSurfaceBottom = System.Drawing.Color.FromArgb(10, 10, 10);
        private static readonly System.Drawing.Color ChromeBorder = System.Drawing.Color.FromArgb(92, 255, 255, 255);
        private static readonly System.Drawing.Color ChromeMuted = System.Drawing.Color.FromArgb(163, 163, 163);
        private static readonly System.Drawing.Color ChromeTrack = System.Drawing.Color.FromArgb(58, 58, 58);
        private static readonly System.Drawing.Color ChromeRed = System.Drawing.Color.FromArgb(229, 9, 20);

        /// <summary>
        /// One value per hoverable element; None clears both the highlight and the hand cursor
        /// unless a quality pill is hovered.
        /// </summary>
        private enum HotControl
        {
            None,
            Play,
            Stop,
            Rewind,
            Forward,
            Fullscreen,
            Progress,
            Volume
        }
    }

    /// <summary>
    /// Tooltip compacto (mm:ss) estilo Netflix: pílula preta com borda sutil,
    /// sem barra de escurecimento acima da barra de progresso.
    /// </summary>
    private sealed class ScrubTimePopup : System.Windows.Forms.Form
    {
        /// <summary>
        /// Matches the fallback in SetText, so an empty popup still shows a plausible time.
        /// </summary>
        private string _text = "0:00";

        /// <summary>
        /// A borderless, topmost window that is hidden from the taskbar and placed by hand; SetText
        /// replaces the initial size before the popup is first shown.
        /// </summary>
        public ScrubTimePopup()
        {
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            TopMost = true;
            BackColor = System.Drawing.Color.FromArgb(20, 20, 20);
            Size = new System.Drawing.Size(64, 30);
            DoubleBuffered = true;
            SetStyle(
                System.Windows.Forms.ControlStyles.AllPaintingInWmPaint |
                System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer |
                System.Windows.Forms.ControlStyles.UserPaint,
                true);
        }

        /// <summary>
        /// Showing the popup does not take activation away from the window under it.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override System.Windows.Forms.CreateParams CreateParams
        {
            get
            {
                // Extended styles apply when the handle is created, so they are in place from the
                // first ShowInactive.
                var cp = base.CreateParams;
                // NOACTIVATE | TOOLWINDOW | TRANSPARENT (clique passa direto) | TOPMOST
                cp.ExStyle |= 0x08000000 | 0x00000080 | 0x00000020 | 0x00000008;
                return cp;
            }
        }

        /// <summary>Atualiza o texto e dimensiona a pílula compacta.</summary>
        public void SetText(string text)
        {
            _text = string.IsNullOrWhiteSpace(text) ? "0:00" : text;
            // Measured with the same font OnPaint uses; the width is the text plus 20 px, at least
            // 52, and the height stays 30.
            using var font = new System.Drawing.Font("Segoe UI", 11f, System.Drawing.FontStyle.Bold);
            var measured = System.Windows.Forms.TextRenderer.MeasureText(_text, font);
            Size = new System.Drawing.Size(Math.Max(52, measured.Width + 20), 30);
            // Before a handle exists there is nothing to invalidate; the first show paints anyway.
            if (IsHandleCreated)
            {
                Invalidate();
            }
        }

        /// <summary>
        /// Creates the handle if needed and shows the window; ShowWithoutActivation keeps focus
        /// where it was.
        /// </summary>
        public void ShowInactive()
        {
            if (!IsHandleCreated)
            {
                CreateControl();
            }

            Show();
        }

        /// <summary>
        /// The outline rectangle is one pixel smaller than the client, so the 1.2 px border stays
        /// inside. Fill and border share radius 14, and the text is centred over the whole client
        /// area.
        /// </summary>
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            var rect = new System.Drawing.Rectangle(0, 0, Width - 1, Height - 1);
            using (var bg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(245, 18, 18, 18)))
            using (var path = RoundRectPath(rect, 14))
            {
                g.FillPath(bg, path);
            }

            using (var border = new System.Drawing.Pen(System.Drawing.Color.FromArgb(200, 200, 200), 1.2f))
            using (var path = RoundRectPath(rect, 14))
            {
                g.DrawPath(border, path);
            }

            using (var font = new System.Drawing.Font("Segoe UI", 11f, System.Drawing.FontStyle.Bold))
            using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.White))
            using (var format = new System.Drawing.StringFormat
            {
                Alignment = System.Drawing.StringAlignment.Center,
                LineAlignment = System.Drawing.StringAlignment.Center
            })
            {
                g.DrawString(_text, font, brush, new System.Drawing.RectangleF(0, 0, Width, Height), format);
            }
        }

        /// <summary>
        /// Same corner math as the panel's RoundRect, but at least 2 before doubling. At 64×30 the
        /// drawn rectangle is 63×29, so the radius stays 14 and the diameter is 28.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath RoundRectPath(System.Drawing.Rectangle rect, int radius)
        {
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            var diameter = Math.Max(2, Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2)) * 2;
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
