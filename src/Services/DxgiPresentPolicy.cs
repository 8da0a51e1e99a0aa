namespace MimeLix.Windows.Services;

public enum DxgiPresentOutcome
{
    Presented,
    Backpressure,
    DeviceFailure,
}

// Classifies the result of returning a queued DXGI surface to WPF's D3D runtime.
// DXGI_ERROR_WAS_STILL_DRAWING is frame backpressure: the runtime may retain the
// buffer and retry on a later frame. Other HRESULTs mean the D3D/DXGI device is
// no longer in a state WPF can safely continue with.
public static class DxgiPresentPolicy
{
    /// <summary>
    /// The cast must be unchecked because 0x887A000A exceeds int.MaxValue. As an int, the code is
    /// negative.
    /// </summary>
    public const int WasStillDrawingHResult = unchecked((int)0x887A000A);

    /// <summary>
    /// Every non-negative HRESULT counts as presented, including success codes other than S_OK.
    /// Only this one failure code is treated as retryable.
    /// </summary>
    public static DxgiPresentOutcome Classify(int hResult) => hResult switch
    {
        >= 0 => DxgiPresentOutcome.Presented,
        WasStillDrawingHResult => DxgiPresentOutcome.Backpressure,
        _ => DxgiPresentOutcome.DeviceFailure,
    };
}
