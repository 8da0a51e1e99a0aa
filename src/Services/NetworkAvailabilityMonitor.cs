/*
 * Reports network link availability to a single callback supplied at construction. Availability
 * events carry their own flag, while address changes and wake from sleep re-query
 * GetIsNetworkAvailable; all three feed Publish, which records the state, filters repeats and
 * calls the callback. These handlers can fire on system threads, so the state lives in ints
 * accessed with Interlocked and Volatile. Dispose unhooks the static events once.
 */
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace MimeLix.Windows.Services;

/// <summary>
/// Observes Windows connectivity transitions so in-flight playback can
/// preserve state across aggressive network drops instead of letting mpv
/// exhaust its internal reconnect budget on long outages.
///
/// Consumes OS notification APIs so loss/restore arrives immediately:
///   - <c>NetworkChange.NetworkAvailabilityChanged</c> for link changes.
///   - <c>NetworkChange.NetworkAddressChanged</c> for adapter/address churn.
///   - <c>SystemEvents.PowerModeChanged</c> for resume from sleep.
/// </summary>
public sealed class NetworkAvailabilityMonitor : IDisposable
{
    private readonly Action<bool> _onChanged;
    /// <summary>
    /// 1 or 0, stored as an int so Interlocked.Exchange can swap it.
    /// </summary>
    private int _available;
    private int _disposed;
    /// <summary>
    /// TickCount64 of the last callback, or 0 before the first one.
    /// </summary>
    private long _lastNotifyTimestamp;

    public bool IsAvailable => Volatile.Read(ref _available) != 0;

    public NetworkAvailabilityMonitor(Action<bool> onChanged)
    {
        ArgumentNullException.ThrowIfNull(onChanged);
        _onChanged = onChanged;
        // The initial state is recorded without notifying the callback.
        _available = NetworkInterface.GetIsNetworkAvailable() ? 1 : 0;
        NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnAddressChanged;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
        NetworkChange.NetworkAddressChanged -= OnAddressChanged;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
    }

    private void OnAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) =>
        Publish(e.IsAvailable);

    private void OnAddressChanged(object? sender, EventArgs e) =>
        Publish(NetworkInterface.GetIsNetworkAvailable());

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode != PowerModes.Resume)
        {
            return;
        }

        PerformanceLog.Write("network monitor power-resume");
        // alwaysNotify makes a repeated "unavailable" pass the first filter after waking.
        Publish(NetworkInterface.GetIsNetworkAvailable(), alwaysNotify: true);
    }

    private void Publish(bool available, bool alwaysNotify = false)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        var normalized = available ? 1 : 0;
        var previous = Interlocked.Exchange(ref _available, normalized);
        // On a sleep/wake transition always notify, with the link state read
        // at wake: a suspend blinds this monitor, so subscribers hear the
        // current state even when the flag did not change.
        if (previous == normalized && !alwaysNotify && !available)
        {
            // A repeated "unavailable" is therefore dropped here, while a repeated "available"
            // continues to the 750 ms check below.
            return;
        }

        // Only a repeat of the same state is dropped within 750 ms. The flag is already updated,
        // so a dropped change of state would never be reported.
        var now = Environment.TickCount64;
        var previousNotify = Interlocked.Read(ref _lastNotifyTimestamp);
        // Also returns when the compare-exchange loses to a concurrent Publish that stamped first.
        // Example: "available" repeated at tick 10000 and again at 10500 is dropped; at 10800 it
        // is delivered.
        if (previous == normalized
            && previousNotify != 0
            && now - previousNotify < 750
            || Interlocked.CompareExchange(ref _lastNotifyTimestamp, now, previousNotify) != previousNotify)
        {
            return;
        }

        try
        {
            _onChanged(available);
        }
        catch (Exception ex)
        {
            // Never let a playback subscriber crash the native network event callback path.
            PerformanceLog.Write(
                $"network availability subscriber failed available={available} " +
                $"error={ex.GetType().Name}: {ex.Message}");
        }
    }
}
