/*
 * Immutable value holding counts and byte sizes of cached thumbnails and artwork, plus a byte
 * budget.
 */
namespace MimeLix.Windows.Services
{
    public readonly record struct CachedImageMemorySnapshot(
        int ThumbnailCount,
        long ThumbnailBytes,
        int ArtworkCount,
        long ArtworkBytes,
        long BudgetBytes)
    {
        /// <summary>
        /// Adds only the two cache sizes; BudgetBytes is not part of the sum.
        /// </summary>
        public long TotalBytes => ThumbnailBytes + ArtworkBytes;
    }
}
