namespace MimeLix.Windows.Services;

/// <summary>
/// Pairs a refresh stage with the load result reported at that stage.
/// </summary>
public sealed record EpgRefreshUpdate(
    EpgRefreshStage Stage,
    EpgLoadResult Result);
