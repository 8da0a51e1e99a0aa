/*
 * Holds one Windows power request that keeps both the display and the system awake during
 * playback. TryActivate creates the request once, with a reason string, then sets display-required
 * and system-required. Deactivate clears both and keeps the handle for the next activation, and
 * Dispose clears and closes it for good. _handle is non-zero once created, _active is true from a
 * successful set until a clear, and after Dispose TryActivate returns false.
 */
using System.Runtime.InteropServices;

namespace MimeLix.Windows.Services;

/// <summary>
/// Keeps the display and the system awake while playing, through a Windows power request. When
/// TryActivate fails the caller falls back to SetThreadExecutionState.
/// </summary>
public sealed class PlaybackPowerRequest : IDisposable
{
    /// <summary>
    /// POWER_REQUEST_CONTEXT_VERSION and POWER_REQUEST_CONTEXT_SIMPLE_STRING.
    /// </summary>
    private const uint PowerRequestContextVersion = 0;
    private const uint PowerRequestContextSimpleString = 0x1;
    /// <summary>
    /// Members of the POWER_REQUEST_TYPE enumeration.
    /// </summary>
    private const int PowerRequestDisplayRequired = 0;
    private const int PowerRequestSystemRequired = 1;

    private nint _handle;
    private bool _active;
    private bool _disposed;

    /// <summary>Idempotent while active. The request handle is created once and reused.</summary>
    public bool TryActivate()
    {
        if (_disposed || !OperatingSystem.IsWindows())
            return false;
        if (_active)
            return true;

        if (_handle == 0)
        {
            var context = new ReasonContext
            {
                Version = PowerRequestContextVersion,
                Flags = PowerRequestContextSimpleString,
                SimpleReasonString = "MimeLix TV: reproducao em andamento",
            };
            // The reason string is passed as a wide-character pointer, per the struct's
            // marshalling.
            var handle = PowerCreateRequest(ref context);
            // INVALID_HANDLE_VALUE (-1) is the documented failure value.
            if (handle == 0 || handle == -1)
                return false;
            _handle = handle;
        }

        // The display request must succeed, or the call fails with _active still false; the handle
        // is kept for the next try.
        if (!PowerSetRequest(_handle, PowerRequestDisplayRequired))
            return false;
        // The system-required result is not checked; activation counts once the display request
        // holds.
        PowerSetRequest(_handle, PowerRequestSystemRequired);
        _active = true;
        return true;
    }

    public void Deactivate()
    {
        if (!_active)
            return;

        // The clear results are not checked, and _active goes false either way.
        PowerClearRequest(_handle, PowerRequestDisplayRequired);
        PowerClearRequest(_handle, PowerRequestSystemRequired);
        _active = false;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        Deactivate();
        // _handle is 0 unless a create succeeded.
        if (_handle != 0)
            CloseHandle(_handle);
        _handle = 0;
        _disposed = true;
    }

    /// <summary>REASON_CONTEXT with the simple-string member of its union.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReasonContext
    {
        public uint Version;
        public uint Flags;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string SimpleReasonString;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint PowerCreateRequest(ref ReasonContext context);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PowerSetRequest(nint powerRequest, int requestType);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PowerClearRequest(nint powerRequest, int requestType);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(nint handle);
}
