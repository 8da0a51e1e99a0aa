namespace MimeLix.Windows.Services;

/// <summary>
/// Pairs a refresh stage with the load result reported at that stage.
/// </summary>
public sealed record EpgRefreshUpdate(
    EpgRefreshStage Stage,
    EpgLoadResult Result);

/// <summary>
/// NoSources: nothing to load. Fresh: the guide on disk is recent, no download. Cached: an older
/// guide on disk is shown while the sources download. Updated: the result of that download.
/// </summary>
public enum EpgRefreshStage
{
    NoSources,
    Cached,
    Fresh,
    Updated,
}
