/*
 * Immutable EPG listing with title, time range text, next title and progress.
 */
namespace MimeLix.Windows.Services;

public sealed record EpgListing(string Title, string TimeRange, string NextTitle, double Progress);
