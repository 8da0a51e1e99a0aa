namespace MimeLix.Windows.Services;

/// <summary>
/// Pairs a refresh stage with the load result reported at that stage.
/// </summary>
public sealed record EpgRefreshUpdate(
    EpgRefreshStage Stage,
    EpgLoadResult Result);

/// <summary>
/// NoSources: nothing to load. Cached: the guide on disk was used. Fresh: the guide was just
/// downloaded. Updated: a cached guide was shown first and a newer download replaced it.
/// </summary>
public enum EpgRefreshStage
{
    NoSources,
    Cached,
    Fresh,
    Updated,
}
