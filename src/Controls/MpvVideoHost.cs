/*
 * Hosts a native Win32 "static" child window inside WPF, exposes its handle as a video surface and
 * reports when that surface becomes usable. The window is created in BuildWindowCore, resized from
 * OnRenderSizeChanged through ResizeNativeWindow, and destroyed in DestroyWindowCore. These paths
 * and the Loaded and visibility hooks all go through EnsureReady, which moves _rendererState
 * between Transitioning and Ready; only DestroyWindowCore sets Disposed. The surface counts as
 * ready only when the handle exists, the control is loaded and visible, and its device-pixel size
 * is at least 16 on each side. WndProc paints the background black itself, hides the cursor on
 * request and turns mouse messages into PointerActivity and DoubleClicked events.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using MimeLix.Windows.Services;

namespace MimeLix.Windows.Controls;

public sealed class MpvVideoHost : HwndHost, IRecoverableVideoSurfaceAdapter
{
    private const int WsChild = 0x40000000;
    private const int WsVisible = 0x10000000;
    private const int WsClipChildren = 0x02000000;
    private const int WsClipSiblings = 0x04000000;
    private const int WmEraseBackground = 0x0014;
    private const int WmPaint = 0x000F;
    private const int WmSetCursor = 0x0020;
    private const int WmMouseMove = 0x0200;
    private const int WmLButtonDown = 0x0201;
    private const int WmLButtonDblClk = 0x0203;
    private const int SsNotify = 0x0100;
    private const int SsBlackrect = 0x0004;
    private static readonly nint IdcArrow = new(32512);
    private static readonly nint BlackBrush = new(4); // BLACK_BRUSH
    private const int GclpHbrBackground = -10;
    private const uint Blackness = 0x00000042;
    /// <summary>
    /// Minimum width and height in device pixels. Below it the surface stays Transitioning, so a
    /// 10x400 host is not ready.
    /// </summary>
    private const int MinimumRenderablePixelSize = 16;

    /// <summary>
    /// Matches the Win32 RECT layout so GetWindowRect and GetClientRect can fill it. Right and
    /// Bottom are exclusive edges.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RectInt
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(int dwExStyle, string lpClassName, string lpWindowName, int dwStyle, int x, int y, int nWidth, int nHeight, nint hWndParent, nint hMenu, nint hInstance, nint lpParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyWindow(nint hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool MoveWindow(nint hWnd, int x, int y, int nWidth, int nHeight, bool bRepaint);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hWnd, out RectInt rect);

    [DllImport("user32.dll")]
    private static extern bool ValidateRect(nint hWnd, nint lpRect);

    [DllImport("user32.dll")]
    private static extern nint LoadCursor(nint hInstance, nint lpCursorName);

    [DllImport("user32.dll")]
    private static extern nint SetCursor(nint hCursor);

    [DllImport("user32.dll", EntryPoint = "SetClassLongPtrW", SetLastError = true)]
    private static extern nint SetClassLongPtr(nint hWnd, int nIndex, nint dwNewLong);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hWnd, out RectInt lpRect);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hWnd, nint hDC);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint hdc, nint h);

    [DllImport("gdi32.dll")]
    private static extern bool PatBlt(nint hdc, int x, int y, int w, int h, uint rop);

    public event EventHandler? SurfaceChanging;

    public event EventHandler? SurfaceChanged;

    public event EventHandler<RenderDeviceLostEventArgs>? DeviceLost;

    public event EventHandler? PointerActivity;

    public event EventHandler? DoubleClicked;

    private nint _hwnd;
    private bool _isCursorHidden;
    /// <summary>
    /// Only EnsureReady sets Ready and only DestroyWindowCore sets Disposed. After Disposed,
    /// EnsureReady and ResizeNativeWindow return at once.
    /// </summary>
    private RenderDeviceState _rendererState = RenderDeviceState.Transitioning;

    /// <summary>
    /// Device-pixel size written by UpdatePixelSize, never below 1. The start value of 1 keeps
    /// IsSurfaceReady false until a real measurement.
    /// </summary>
    public int PixelWidth { get; private set; } = 1;

    public int PixelHeight { get; private set; } = 1;

    /// <summary>
    /// Both hooks recheck readiness because the window can be built before the control is loaded or
    /// while it is hidden, and in that case EnsureReady returns without reaching Ready.
    /// </summary>
    public MpvVideoHost()
    {
        Loaded += (_, _) => EnsureReady("Loaded");
        IsVisibleChanged += (_, _) => EnsureReady("IsVisibleChanged");
    }

    public nint SurfaceHandle => _hwnd;

    public nint WindowHandle => _hwnd;

    public nint DeviceContextPtr => nint.Zero;

    public nint RenderTargetPtr => nint.Zero;

    public bool IsSurfaceReady =>
        _rendererState == RenderDeviceState.Ready
        && _hwnd != nint.Zero
        && PixelWidth >= MinimumRenderablePixelSize
        && PixelHeight >= MinimumRenderablePixelSize;

    public RenderDeviceState RendererState => _rendererState;

    /// <summary>
    /// Changing the value calls SetCursor at once if the window exists, and WndProc keeps the
    /// cursor hidden on each WM_SETCURSOR while the flag is set. Setting the same value again does
    /// nothing.
    /// </summary>
    public bool IsCursorHidden
    {
        get => _isCursorHidden;
        set
        {
            if (_isCursorHidden == value)
            {
                return;
            }

            _isCursorHidden = value;
            if (_hwnd != nint.Zero)
            {
                SetCursor(value ? nint.Zero : LoadCursor(nint.Zero, IdcArrow));
            }
        }
    }

    public void ShowSurface()
    {
        Visibility = Visibility.Visible;
        EnsureReady("ShowSurface");
    }

    /// <summary>
    /// Only collapses the control. The IsVisibleChanged hook then calls EnsureReady, which returns
    /// before touching state when the control is not visible, so a Ready surface stays Ready while
    /// hidden.
    /// </summary>
    public void HideSurface()
    {
        Visibility = Visibility.Collapsed;
    }

    public void SetTransientResourceRetention(bool retain)
    {
        PerformanceLog.Write(
            $"MPV host transient retention ignored retain={retain} (no D3D demand path)");
    }

    public void EnsureSurfaceLayout()
    {
        UpdateLayout();
        EnsureReady("EnsureSurfaceLayout");
    }

    public void Present()
    {
    }

    public void RenderPlaceholder()
    {
    }

    /// <summary>
    /// Nothing is rebuilt here. It only reports whether the current surface already meets the
    /// readiness rules.
    /// </summary>
    public bool TryRebuildDevice()
    {
        return IsSurfaceReady;
    }

    public void ReportRenderFailure(string operation, int hResult)
    {
        PerformanceLog.Write($"MPV host report failure operation={operation} hresult=0x{hResult:X8}");
        // The same HRESULT is passed for both code arguments of the event args.
        DeviceLost?.Invoke(this, new RenderDeviceLostEventArgs(operation, hResult, hResult));
    }

    public bool ContainsScreenPoint(int x, int y)
    {
        if (_hwnd == nint.Zero || !GetWindowRect(_hwnd, out var rect))
        {
            return false;
        }

        // Compares against the window rectangle in screen coordinates with exclusive right and
        // bottom edges. For a rectangle spanning 100 to 300, x=300 is outside.
        return x >= rect.Left && x < rect.Right && y >= rect.Top && y < rect.Bottom;
    }

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        UpdatePixelSize();
        // Creates a child window at the current device-pixel size, at least 1x1 if the control has
        // no size yet. SsNotify lets the static control receive mouse clicks, which WndProc turns
        // into events.
        _hwnd = CreateWindowEx(
            0,
            "static",
            string.Empty,
            WsChild | WsVisible | WsClipChildren | WsClipSiblings | SsNotify | SsBlackrect,
            0,
            0,
            Math.Max(1, PixelWidth),
            Math.Max(1, PixelHeight),
            hwndParent.Handle,
            nint.Zero,
            nint.Zero,
            nint.Zero);

        // Reset so that EnsureReady treats this as a fresh surface and raises SurfaceChanged when
        // it reaches Ready.
        _rendererState = RenderDeviceState.Transitioning;
        EnsureReady("BuildWindowCore");

        return new HandleRef(this, _hwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        // Raised before DestroyWindow, so listeners can stop using the handle while it is still
        // valid.
        SurfaceChanging?.Invoke(this, EventArgs.Empty);

        if (hwnd.Handle != nint.Zero)
        {
            DestroyWindow(hwnd.Handle);
        }

        _hwnd = nint.Zero;
        _rendererState = RenderDeviceState.Disposed;
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        ResizeNativeWindow();
    }

    protected override nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Fills the client area with the stock black brush through PatBlt, then restores the
        // previous brush and releases the DC. Returning 1 tells Windows the background was erased.
        if (msg == WmEraseBackground)
        {
            if (GetClientRect(hwnd, out var rc))
            {
                var hdc = GetDC(hwnd);
                if (hdc != nint.Zero)
                {
                    var oldBrush = SelectObject(hdc, BlackBrush);
                    PatBlt(hdc, 0, 0, rc.Right - rc.Left, rc.Bottom - rc.Top, Blackness);
                    if (oldBrush != nint.Zero)
                    {
                        SelectObject(hdc, oldBrush);
                    }

                    ReleaseDC(hwnd, hdc);
                }
            }

            handled = true;
            return new nint(1);
        }

        // Validating without drawing clears the pending paint, so Windows stops resending
        // WM_PAINT. The window content is not painted here.
        if (msg == WmPaint)
        {
            ValidateRect(hwnd, nint.Zero);
            handled = true;
            return nint.Zero;
        }

        // Returning 1 keeps default processing from setting the class cursor back.
        if (msg == WmSetCursor && _isCursorHidden)
        {
            SetCursor(nint.Zero);
            handled = true;
            return new nint(1);
        }

        // These events are raised and the message still falls through to base.WndProc.
        if (msg is WmMouseMove or WmLButtonDown)
        {
            PointerActivity?.Invoke(this, EventArgs.Empty);
        }

        if (msg == WmLButtonDblClk)
        {
            DoubleClicked?.Invoke(this, EventArgs.Empty);
        }

        return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
    }

    private void ResizeNativeWindow()
    {
        // The old size is captured before measuring, so an unchanged size skips MoveWindow and
        // EnsureReady. PixelWidth and PixelHeight are updated even when no window exists.
        var previousWidth = PixelWidth;
        var previousHeight = PixelHeight;
        UpdatePixelSize();

        if (_hwnd == nint.Zero || _rendererState == RenderDeviceState.Disposed)
        {
            return;
        }

        if (PixelWidth == previousWidth && PixelHeight == previousHeight)
        {
            return;
        }

        // Moves the window to 0,0 in the parent without repainting. A failure is only logged, and
        // readiness is still re-evaluated.
        if (!MoveWindow(_hwnd, 0, 0, Math.Max(1, PixelWidth), Math.Max(1, PixelHeight), false))
        {
            PerformanceLog.Write(
                $"MPV host MoveWindow failed win32={Marshal.GetLastWin32Error()} " +
                $"size={PixelWidth}x{PixelHeight}");
        }

        // True when the old size was under the minimum, for example 1x1 before the first layout.
        var wasTransient = previousWidth < MinimumRenderablePixelSize || previousHeight < MinimumRenderablePixelSize;
        // EnsureReady raises SurfaceChanged itself on a move into Ready, so this raises it only
        // for a surface that was already Ready.
        var wasReady = _rendererState == RenderDeviceState.Ready;
        EnsureReady("Resize");
        if (wasTransient && wasReady && IsSurfaceReady)
        {
            SurfaceChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Checks run in this order: the handle exists and is not disposed, then the size is measured,
    /// then the control must be visible and loaded, then the size must meet the minimum. A hidden
    /// or unloaded control keeps its state, a too-small one drops to Transitioning, and
    /// SurfaceChanged fires only on the change into Ready, so repeated calls at a good size raise
    /// nothing.
    /// </summary>
    private void EnsureReady(string reason)
    {
        if (_hwnd == nint.Zero || _rendererState == RenderDeviceState.Disposed)
        {
            return;
        }

        UpdatePixelSize();
        if (!IsVisible || !IsLoaded)
        {
            return;
        }

        if (PixelWidth < MinimumRenderablePixelSize || PixelHeight < MinimumRenderablePixelSize)
        {
            _rendererState = RenderDeviceState.Transitioning;
            return;
        }

        var wasReady = _rendererState == RenderDeviceState.Ready;
        _rendererState = RenderDeviceState.Ready;

        if (!wasReady)
        {
            PerformanceLog.Write(
                $"MPV host ready reason={reason} size={PixelWidth}x{PixelHeight} hwnd=0x{_hwnd.ToInt64():X}");
            SurfaceChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Converts device-independent units to device pixels with the presentation source's transform,
    /// so 640 wide at a scale of 1.5 gives 960. It uses the identity matrix when the control is not
    /// connected to a source, and RenderSize when ActualWidth or ActualHeight is 0.
    /// </summary>
    private void UpdatePixelSize()
    {
        var matrix = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        var width = ActualWidth > 0 ? ActualWidth : RenderSize.Width;
        var height = ActualHeight > 0 ? ActualHeight : RenderSize.Height;
        PixelWidth = Math.Max(1, (int)Math.Round(width * matrix.M11));
        PixelHeight = Math.Max(1, (int)Math.Round(height * matrix.M22));
    }
}
