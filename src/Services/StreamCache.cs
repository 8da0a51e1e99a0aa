/*
 * Defines a cached value with its expiry and the key for a catalog category.
 */
namespace MimeLix.Windows.Services;

internal sealed record CacheEntry<T>(T Value, DateTimeOffset ExpiresAt);

internal sealed record StreamCacheKey(CatalogKind Kind, string CategoryId, bool AllowDesktopFallback = true);
