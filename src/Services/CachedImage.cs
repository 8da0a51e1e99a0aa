/*
 * Attached properties let an Image take a string source and a decode width, and every change
 * queues a load keyed by "{width}|{source}". The source may be an http/https URL, another absolute
 * URI, or a base64 data URI. A load first checks two byte-budgeted memory tiers, then shares one
 * task per key through PendingLoads. For web URLs it then tries a disk cache named by a SHA-256 of
 * the URI, and only after that downloads under a six-slot throttle and decodes under a smaller
 * decode throttle. Frozen results are applied on the Dispatcher only if the Image still wants that
 * key, while failures set per-key cooldowns and repeated name-resolution failures block a host for
 * ten minutes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MimeLix.Windows.Services;

/// <summary>
/// All state is static, so caches, cooldowns, throttles and host blocks are shared by every Image
/// in the process.
/// </summary>
public static class CachedImage
{
    // Total = 112 MB thumbnail + 48 MB artwork = 160 MB.
    public const long ThumbnailMemoryBudgetBytes = 112L * 1024 * 1024;
    /// <summary>
    /// Entries that AddMemory classifies as artwork go here, and TrimMemoryCacheForPressure empties
    /// this tier completely.
    /// </summary>
    public const long ArtworkMemoryBudgetBytes = 48L * 1024 * 1024;
    public const long TotalMemoryBudgetBytes =
        ThumbnailMemoryBudgetBytes + ArtworkMemoryBudgetBytes;
    /// <summary>
    /// Payload cap applied three times: to Content-Length, to the downloaded array and to
    /// disk-cache files.
    /// </summary>
    private const int MaxImageBytes = 8 * 1024 * 1024;
    /// <summary>
    /// PruneDiskCache deletes the oldest-written .img files until the folder total fits under this.
    /// </summary>
    private const long MaxDiskCacheBytes = 300L * 1024 * 1024;
    /// <summary>
    /// A decoded estimate at or above this sends an entry to the artwork tier; e.g. 1024x1024 at
    /// four bytes per pixel is 4,194,304 bytes, exactly the threshold.
    /// </summary>
    private const long ArtworkThresholdBytes = 4L * 1024 * 1024;
    private static readonly TimeSpan MemoryPressureTrimCooldown = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Reads refresh a file's write time, so this is really the age since last use or download.
    /// </summary>
    private static readonly TimeSpan DiskCacheMaxAge = TimeSpan.FromDays(30);
    // Memory pressure check cadence: every 32 cache additions.
    private const int MemoryPressureCheckInterval = 32;
    /// <summary>
    /// Both tiers use the same keys; AddMemory keeps a key in at most one of them.
    /// </summary>
    private static readonly ByteBudgetLruCache<string, ImageSource> ThumbnailMemoryCache = new(
        ThumbnailMemoryBudgetBytes, int.MaxValue);
    private static readonly ByteBudgetLruCache<string, ImageSource> ArtworkMemoryCache = new(
        ArtworkMemoryBudgetBytes, int.MaxValue);
    /// <summary>
    /// One Lazy per in-flight cache key, so concurrent requests for the same key await a single
    /// load.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<ImageSource?>>> PendingLoads = new();
    /// <summary>
    /// Per cache key, the time before which GetOrLoadAsync returns null without trying again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> FailedUntil = new();
    /// <summary>
    /// The same ten minutes also limits failure logging to one message per host in
    /// ShouldLogImageFailure.
    /// </summary>
    private static readonly TimeSpan HostBlockDuration = TimeSpan.FromMinutes(10);
    private const int HostFailureLimit = 3;
    // Stores attempt count and block expiry so the circuit stays closed for the
    // full block window once the limit is hit.
    private static readonly ConcurrentDictionary<string, (int Attempts, DateTimeOffset BlockUntil)> HostFailures =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true only inside an active block window. A host below the limit has BlockUntil at
    /// MinValue, so it stays unblocked but keeps its count. An expired block is removed so counting
    /// restarts from zero.
    /// </summary>
    private static bool IsHostBlocked(string host)
    {
        if (!HostFailures.TryGetValue(host, out var state)) return false;
        if (state.BlockUntil > DateTimeOffset.UtcNow) return true;
        // Block window has expired — clear the failure state so the host gets
        // a fresh chance in the next request cycle.
        if (state.Attempts >= HostFailureLimit) HostFailures.TryRemove(host, out _);
        return false;
    }

    /// <summary>
    /// Counts consecutive connection failures per host; e.g. failures one and two store (1,
    /// MinValue) and (2, MinValue), and failure three stores (3, now plus ten minutes). A failure
    /// recorded past the limit sets a fresh block expiry again.
    /// </summary>
    private static void RecordHostConnectionFailure(string host)
    {
        HostFailures.AddOrUpdate(
            host,
            _ => (1, DateTimeOffset.MinValue),
            (_, state) =>
            {
                var count = state.Attempts + 1;
                return count < HostFailureLimit
                    ? (count, DateTimeOffset.MinValue)
                    : (count, DateTimeOffset.UtcNow.Add(HostBlockDuration));
            });
        // Logs only when the count equals the limit exactly, so the block message is written once
        // rather than on later failures.
        if (HostFailures.TryGetValue(host, out var current) && current.Attempts == HostFailureLimit)
            PerformanceLog.Write($"Image host blocked for {HostBlockDuration.TotalMinutes:0}min host={host}");
    }

    private static void RecordHostSuccess(string host)
    {
        // Any response that reaches this point, including one refused for size, resets the host's
        // failure count.
        HostFailures.TryRemove(host, out _);
    }
    private static readonly ConcurrentDictionary<string, long> HostFailureLogTick = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HttpClient ImageHttpClient = CreateImageHttpClient();
    /// <summary>
    /// At most six HTTP downloads run at once across all Images.
    /// </summary>
    private static readonly SemaphoreSlim DownloadThrottle = new(6);
    // Between two and four concurrent decoders keep throughput without starving the UI.
    private static readonly SemaphoreSlim DecodeThrottle = new(Math.Max(2, Math.Min(4, Environment.ProcessorCount / 2)));
    // RegisterAttached + prior-value invalidation is REQUIRED. Binding the
    // Image.Source element property directly or adding a plain PropertyChanged callback
    // lets the Image keep displaying the old channel's logo while the new one decodes,
    // and a fast re-press overwrites the newer logo in a detached race. Handlers must also
    // generation-check before touching the live Image and treat cancelled downloads as transient.
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached(
            "Source",
            typeof(string),
            typeof(CachedImage),
            new PropertyMetadata(string.Empty, OnSourceChanged));

    public static readonly DependencyProperty DecodeWidthProperty =
        DependencyProperty.RegisterAttached(
            "DecodeWidth",
            typeof(int),
            typeof(CachedImage),
            new PropertyMetadata(0, OnDecodeWidthChanged));

    /// <summary>
    /// Holds the cache key the Image currently wants. Async completions compare against it so a
    /// stale result never replaces a newer source.
    /// </summary>
    private static readonly DependencyProperty ActiveKeyProperty =
        DependencyProperty.RegisterAttached(
            "ActiveKey",
            typeof(string),
            typeof(CachedImage),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Set to 1 by the first StartDiskCachePruneOnce call, so pruning runs once per process.
    /// </summary>
    private static int _diskCachePruneStarted;
    /// <summary>
    /// Counts AddMemory calls; only every 32nd call samples GC memory load.
    /// </summary>
    private static int _memoryPressureCheckCount;
    /// <summary>
    /// Environment.TickCount64 of the last pressure trim; zero means no trim has happened yet.
    /// </summary>
    private static long _lastMemoryPressureTrimTick;
    /// <summary>
    /// Running eviction total, used only to thin out LRU log lines.
    /// </summary>
    private static long _memoryEvictionCount;
    public static void SetSource(Image element, string? value) =>
        element.SetValue(SourceProperty, value);

    public static string? GetSource(Image element) => (string?)element.GetValue(SourceProperty);

    public static void SetDecodeWidth(Image element, int value) =>
        element.SetValue(DecodeWidthProperty, value);

    public static int GetDecodeWidth(Image element) => (int)element.GetValue(DecodeWidthProperty);

    private static void SetActiveKey(Image element, string value) => element.SetValue(ActiveKeyProperty, value);

    private static string GetActiveKey(Image element) => (string)element.GetValue(ActiveKeyProperty);

    private static void OnSourceChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not Image element)
        {
            return;
        }

        // The new source is paired with the Image's current decode width; both property callbacks
        // funnel into QueueLoad.
        QueueLoad(element, e.NewValue as string, GetDecodeWidth(element));
    }

    private static void OnDecodeWidthChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not Image element)
        {
            return;
        }

        // Pairs the new width from the event args with the current source.
        QueueLoad(element, GetSource(element), (int)e.NewValue);
    }

    /// <summary>
    /// Runs on the UI thread from the property callbacks. On a memory miss it clears the Image at
    /// once, so the previous picture is not left showing while the new one loads. It then starts
    /// the load without awaiting it.
    /// </summary>
    private static void QueueLoad(Image target, string? rawSource, int rawDecodeWidth)
    {
        var source = NormalizeSource(rawSource ?? string.Empty);
        // Keeps the width in 0..2560, where 0 means decode at native size; e.g. 4000 becomes 2560
        // and -5 becomes 0.
        var decodeWidth = Math.Clamp(rawDecodeWidth, 0, 2560);

        if (string.IsNullOrWhiteSpace(source))
        {
            // Clearing the key makes any load still running for an older source discard its
            // result.
            SetActiveKey(target, string.Empty);
            target.Source = null;
            return;
        }

        // The same source at different widths gets separate entries; e.g. width 120 gives a key
        // starting with "120|".
        var cacheKey = $"{decodeWidth}|{source}";
        // Set before any await so every later completion is checked against the newest request.
        SetActiveKey(target, cacheKey);

        if (TryGetMemory(cacheKey, out var memoryImage))
        {
            target.Source = memoryImage;
            return;
        }

        target.Source = null;
        // The task is not awaited here; it is handed to TaskObserver.Forget.
        TaskObserver.Forget(LoadAndApplyAsync(target, source, decodeWidth, cacheKey), "image-load-apply");
    }

    private static async Task LoadAndApplyAsync(
        Image target,
        string source,
        int decodeWidth,
        string cacheKey)
    {
        // ConfigureAwait(false) continues on a pool thread, so the Image is touched only through
        // its Dispatcher below.
        var loaded = await GetOrLoadAsync(source, decodeWidth, cacheKey).ConfigureAwait(false);

        if (loaded is null)
        {
            // On failure the Image stays empty, because QueueLoad already set its Source to null.
            return;
        }

        // Background priority lets input and layout run before decoded images are applied.
        await target.Dispatcher.InvokeAsync(
            () =>
            {
                // If the source changed during the load, the key differs and this result is
                // dropped for this Image, though it remains in the memory cache.
                if (GetActiveKey(target) == cacheKey)
                {
                    target.Source = loaded;
                }
            },
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private static async Task<ImageSource?> GetOrLoadAsync(
        string source,
        int decodeWidth,
        string cacheKey)
    {
        // Checked again because another load may have filled the cache since QueueLoad's check.
        if (TryGetMemory(cacheKey, out var image))
        {
            return image;
        }

        // A key that failed recently is skipped until its cooldown expires.
        if (FailedUntil.TryGetValue(cacheKey, out var retryAfter) && retryAfter > DateTimeOffset.UtcNow)
        {
            return null;
        }

        // In a race GetOrAdd may build a spare Lazy, but it returns the stored one to every
        // caller. ExecutionAndPublication makes that Lazy start LoadImageAsync once, so concurrent
        // requests share one download and decode.
        var pendingLoad = PendingLoads.GetOrAdd(
            cacheKey,
            _ => new Lazy<Task<ImageSource?>>(
                () => LoadImageAsync(source, decodeWidth, cacheKey),
                LazyThreadSafetyMode.ExecutionAndPublication));

        try
        {
            return await pendingLoad.Value.ConfigureAwait(false);
        }
        finally
        {
            // Runs as each waiter finishes. By then the result is in a memory tier (unless the add
            // was bypassed) or FailedUntil holds a cooldown, so later requests are answered by the
            // earlier checks.
            PendingLoads.TryRemove(cacheKey, out _);
        }
    }

    private static async Task<ImageSource?> LoadImageAsync(
        string source,
        int decodeWidth,
        string cacheKey)
    {
        try
        {
            // Base64 data URIs decode locally; anything else must parse as an absolute URI.
            var image = source.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)
                ? await CreateDataImageSourceAsync(source, decodeWidth).ConfigureAwait(false)
                : await CreateUriImageSourceAsync(source, decodeWidth).ConfigureAwait(false);

            if (image is null)
            {
                // A null result gets a three-minute cooldown; causes include a bad URI,
                // undecodable bytes, an oversize body or a blocked host.
                FailedUntil[cacheKey] = DateTimeOffset.UtcNow.AddMinutes(3);
                return null;
            }

            // AddMemory may also start a memory-pressure check that trims both tiers.
            AddMemory(cacheKey, image);
            FailedUntil.TryRemove(cacheKey, out _);
            return image;
        }
        catch (OutOfMemoryException ex)
        {
            // Running out of memory drops the artwork tier and trims thumbnails to half their
            // budget before giving up on this key.
            TrimMemoryCacheForPressure();
            FailedUntil[cacheKey] = DateTimeOffset.UtcNow.AddMinutes(3);
            PerformanceLog.Write(
                $"Image decode memory pressure source={ShortSource(source)} " +
                $"error={ex.GetType().Name}");
            return null;
        }
        catch (Exception ex)
        {
            // Cancelled downloads are transient — give them a short 45s cooldown so
            // concurrent cancellations don't quarantine an otherwise-valid image.
            // Other exceptions get the standard 3-minute cooldown.
            var failCooldown = ex is TaskCanceledException or OperationCanceledException
                ? TimeSpan.FromSeconds(45)
                : TimeSpan.FromMinutes(3);
            FailedUntil[cacheKey] = DateTimeOffset.UtcNow.Add(failCooldown);
            // Sources that are not absolute URIs, such as data URIs, always log; URL failures are
            // limited per host.
            if (ShouldLogImageFailure(source))
                PerformanceLog.Write(
                    $"Async image load failed source={ShortSource(source)} error={ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Absolute URIs that are not http or https, such as file paths, are read directly by
    /// BitmapImage on a pool thread. They skip the disk cache, the host checks and both throttles.
    /// </summary>
    private static async Task<ImageSource?> CreateUriImageSourceAsync(string source, int decodeWidth)
    {
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri))
        {
            return null;
        }

        if (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return await CreateDownloadedImageSourceAsync(uri, decodeWidth).ConfigureAwait(false);
        }

        return await Task.Run(
            () =>
            {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = uri;
                image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                // OnLoad reads the whole image during EndInit, which lets the bitmap be frozen and
                // the source released.
                image.CacheOption = BitmapCacheOption.OnLoad;

                if (decodeWidth > 0)
                {
                    // Setting only the width keeps the aspect ratio when decoding smaller.
                    image.DecodePixelWidth = decodeWidth;
                }

                image.EndInit();

                if (image.CanFreeze)
                {
                    // A frozen bitmap can cross from this pool thread to the UI thread and be
                    // shared by many Images.
                    image.Freeze();
                }

                return image;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Decode errors become null and so a three-minute cooldown; OutOfMemoryException
                // is let through to LoadImageAsync's pressure handling.
                return null;
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Steps run in this order: disk cache, host block check, throttled download, decode, then an
    /// unawaited disk write. A disk entry that fails to decode is deleted and the image is
    /// downloaded again.
    /// </summary>
    private static async Task<ImageSource?> CreateDownloadedImageSourceAsync(Uri uri, int decodeWidth)
    {
        var cachePath = GetDiskCachePath(uri);
        var disk = await TryReadDiskCacheAsync(cachePath).ConfigureAwait(false);
        if (disk is not null)
        {
            var diskImage = await DecodeImageBytesAsync(disk, decodeWidth).ConfigureAwait(false);
            if (diskImage is not null) return diskImage;
            TryDelete(cachePath);
        }

        // The disk cache comes before the block check, so cached images still show while their
        // host is blocked.
        if (IsHostBlocked(uri.Host)) return null;

        await DownloadThrottle.WaitAsync().ConfigureAwait(false);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // ResponseHeadersRead lets Content-Length be checked before the body is read.
            using var response = await ImageHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            // A non-success status throws HttpRequestException with a StatusCode, which
            // IsUnreachableHost treats as a reachable host, so it never counts toward a block.
            response.EnsureSuccessStatusCode();
            var contentLength = response.Content.Headers.ContentLength;
            // A declared length over the cap is refused without reading the body.
            if (contentLength.HasValue && contentLength.Value > MaxImageBytes)
            {
                RecordHostSuccess(uri.Host);
                return null;
            }
            var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            RecordHostSuccess(uri.Host);
            // The real length is checked as well, since Content-Length may be absent.
            if (bytes.Length == 0 || bytes.Length > MaxImageBytes) return null;
            var image = await DecodeImageBytesAsync(bytes, decodeWidth).ConfigureAwait(false);
            if (image is null) return null;
            // Only bytes that decoded are written to disk.
            TaskObserver.Forget(TryWriteDiskCacheAsync(cachePath, bytes), "image-disk-cache-write");
            return image;
        }
        catch (HttpRequestException ex) when (IsUnreachableHost(ex))
        {
            // Only name-resolution failures count toward a host block. Rethrowing lets
            // LoadImageAsync set the per-key cooldown and log.
            RecordHostConnectionFailure(uri.Host);
            throw;
        }
        finally
        {
            // Released on every path, including size refusals and exceptions.
            DownloadThrottle.Release();
        }
    }

    /// <summary>
    /// Accepts only base64 data URIs: the part before the first comma must contain ";base64". E.g.
    /// a header of "data:image/png;base64" passes, while one without ";base64" returns null.
    /// </summary>
    private static async Task<ImageSource?> CreateDataImageSourceAsync(string source, int decodeWidth)
    {
        var commaIndex = source.IndexOf(',');
        if (commaIndex < 0 || !source[..commaIndex].Contains(";base64", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            // Invalid base64 throws FormatException, which the filter below turns into null.
            var bytes = Convert.FromBase64String(source[(commaIndex + 1)..]);
            return await DecodeImageBytesAsync(bytes, decodeWidth).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    private static async Task<ImageSource?> DecodeImageBytesAsync(byte[] bytes, int decodeWidth)
    {
        // Waits for a decode slot before queueing work, so two to four decodes run at once
        // depending on processor count.
        await DecodeThrottle.WaitAsync().ConfigureAwait(false);
        try
        {
            return await Task.Run(() => CreateImageSourceFromBytes(bytes, decodeWidth)).ConfigureAwait(false);
        }
        finally
        {
            DecodeThrottle.Release();
        }
    }

    /// <summary>
    /// Decodes on the calling thread. OnLoad copies all pixels during EndInit, so the MemoryStream
    /// can be disposed when the method returns.
    /// </summary>
    private static ImageSource? CreateImageSourceFromBytes(byte[] bytes, int decodeWidth)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            var image = new BitmapImage();
            image.BeginInit();
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = stream;

            if (decodeWidth > 0)
            {
                image.DecodePixelWidth = decodeWidth;
            }

            image.EndInit();

            if (image.CanFreeze)
            {
                image.Freeze();
            }

            return image;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>
    /// Checks the artwork tier first, then thumbnails. A key sits in at most one tier because
    /// AddMemory removes it from the other.
    /// </summary>
    private static bool TryGetMemory(string key, out ImageSource image) =>
        ArtworkMemoryCache.TryGet(key, out image) || ThumbnailMemoryCache.TryGet(key, out image);

    /// <summary>
    /// Artwork is chosen if the estimate is at least 4 MB, the requested width is at least 1000, or
    /// the decoded bitmap is at least 1000 pixels wide. E.g. a 300x200 thumbnail estimates 240,000
    /// bytes and goes to the thumbnail tier.
    /// </summary>
    private static void AddMemory(string key, ImageSource image)
    {
        var sizeBytes = EstimateDecodedBytes(image);
        var artwork = sizeBytes >= ArtworkThresholdBytes || IsLargeCacheKey(key) ||
            (image is BitmapSource bitmap && bitmap.PixelWidth >= 1000);
        var target = artwork ? ArtworkMemoryCache : ThumbnailMemoryCache;
        (artwork ? ThumbnailMemoryCache : ArtworkMemoryCache).Remove(key);
        var result = target.AddOrUpdate(key, image, sizeBytes);
        // The image is still returned to the caller even when this tier did not keep it.
        if (!result.Cached)
        {
            PerformanceLog.Write(
                $"Image memory cache bypass sizeBytes={sizeBytes} " +
                $"budgetBytes={target.BudgetBytes} artwork={artwork}");
        }
        if (result.EvictedCount > 0)
        {
            var total = Interlocked.Add(ref _memoryEvictionCount, result.EvictedCount);
            // Logs the first eviction batch and whenever the running total lands exactly on a
            // multiple of 100, which thins out the log during heavy scrolling.
            if (total == result.EvictedCount || total % 100 == 0)
            {
                PerformanceLog.Write(
                    $"Image memory LRU evictedCount={result.EvictedCount} " +
                    $"evictedBytes={result.EvictedBytes} totalEvictions={total} " +
                    $"thumbnailBytes={ThumbnailMemoryCache.CurrentBytes} " +
                    $"artworkBytes={ArtworkMemoryCache.CurrentBytes}");
            }
        }

        CheckMemoryPressure();
    }

    // Cache keys are "{decodeWidth}|{source}". Width >= 1000 means wide artwork worth
    // reserving in the artwork budget, regardless of decoded byte size.
    private static bool IsLargeCacheKey(string cacheKey)
    {
        // Parses the width prefix; e.g. a key starting "1280|" returns true and one starting "0|"
        // returns false.
        var separator = cacheKey.IndexOf('|');
        return separator > 0
            && int.TryParse(cacheKey[..separator], out var decodeWidth)
            && decodeWidth >= 1000;
    }

    /// <summary>
    /// Bitmaps use their pixel size. Other ImageSources use layout Width and Height rounded up, or
    /// a flat 1 MB when those are not finite or exceed int range.
    /// </summary>
    private static long EstimateDecodedBytes(ImageSource image)
    {
        if (image is BitmapSource bitmap)
        {
            return EstimateDecodedMemoryBytes(bitmap.PixelWidth, bitmap.PixelHeight);
        }

        if (!double.IsFinite(image.Width)
            || !double.IsFinite(image.Height)
            || image.Width > int.MaxValue
            || image.Height > int.MaxValue)
        {
            return 1024L * 1024;
        }

        return EstimateDecodedMemoryBytes(
            (int)Math.Ceiling(image.Width),
            (int)Math.Ceiling(image.Height));
    }

    /// <summary>
    /// BGRA decoded-bitmap estimate with overflow and zero-dimension guards.
    /// </summary>
    public static long EstimateDecodedMemoryBytes(int pixelWidth, int pixelHeight)
    {
        // Zero or negative sizes get a flat 1 MB estimate.
        if (pixelWidth <= 0 || pixelHeight <= 0)
        {
            return 1024L * 1024;
        }

        try
        {
            // Four bytes per pixel with a 4 KB floor; e.g. 1920x1080 gives 8,294,400 bytes and
            // 10x10 gives 4096. Overflow returns long.MaxValue.
            return Math.Max(4096, checked((long)pixelWidth * pixelHeight * 4));
        }
        catch (OverflowException)
        {
            return long.MaxValue;
        }
    }

    /// <summary>
    /// A trim runs when three conditions hold: this is a 32nd call, memory load reaches 85% of the
    /// high-load threshold, and at least 30 seconds have passed since the last trim.
    /// </summary>
    private static void CheckMemoryPressure()
    {
        if (Interlocked.Increment(ref _memoryPressureCheckCount) % MemoryPressureCheckInterval != 0)
            return;

        var snapshot = GC.GetGCMemoryInfo();

        // Only trim when actual runtime memory load approaches the high threshold.
        if (snapshot.HighMemoryLoadThresholdBytes <= 0 ||
            snapshot.MemoryLoadBytes < snapshot.HighMemoryLoadThresholdBytes * 85 / 100)
            return;

        var now = Environment.TickCount64;
        var lastTrim = Interlocked.Read(ref _lastMemoryPressureTrimTick);
        if (lastTrim > 0 && now - lastTrim < MemoryPressureTrimCooldown.TotalMilliseconds)
            return;

        // CompareExchange lets only one concurrent caller claim the trim; the others see a changed
        // tick and return.
        if (Interlocked.CompareExchange(ref _lastMemoryPressureTrimTick, now, lastTrim) != lastTrim)
            return;

        TrimMemoryCacheForPressure();
    }

    /// <summary>
    /// Resets host blocks, per-key cooldowns and log throttling so every source is retried on its
    /// next request; memory and disk caches are kept.
    /// </summary>
    public static void ClearQuarantine()
    {
        HostFailures.Clear();
        FailedUntil.Clear();
        HostFailureLogTick.Clear();
    }

    /// <summary>
    /// Empties the artwork tier and trims thumbnails to half their budget, i.e. 56 MB.
    /// </summary>
    public static void TrimMemoryCacheForPressure()
    {
        var artwork = ArtworkMemoryCache.Clear();
        var thumbnails = ThumbnailMemoryCache.TrimTo(ThumbnailMemoryBudgetBytes * 50 / 100);
        PerformanceLog.Write(
            $"Image memory pressure trim artworkCount={artwork.EvictedCount} " +
            $"artworkBytes={artwork.EvictedBytes} " +
            $"thumbnailCount={thumbnails.EvictedCount} " +
            $"thumbnailBytes={thumbnails.EvictedBytes} " +
            $"remainingBytes={ThumbnailMemoryCache.CurrentBytes + ArtworkMemoryCache.CurrentBytes}");
    }

    /// <summary>
    /// Current retained byte estimate per tier for memory-regression evidence.
    /// </summary>
    public static CachedImageMemorySnapshot GetMemoryCacheSnapshot() => new(
        ThumbnailMemoryCache.Count,
        ThumbnailMemoryCache.CurrentBytes,
        ArtworkMemoryCache.Count,
        ArtworkMemoryCache.CurrentBytes,
        TotalMemoryBudgetBytes);

    /// <summary>
    /// Empty or oversize files are deleted. A hit refreshes the write time so pruning treats the
    /// file as recently used. Any I/O error counts as a miss.
    /// </summary>
    private static async Task<byte[]?> TryReadDiskCacheAsync(string cachePath)
    {
        try
        {
            if (!File.Exists(cachePath)) return null;
            var info = new FileInfo(cachePath);
            if (info.Length <= 0 || info.Length > MaxImageBytes)
            {
                TryDelete(cachePath);
                return null;
            }
            var bytes = await File.ReadAllBytesAsync(cachePath).ConfigureAwait(false);
            TryTouch(cachePath);
            return bytes;
        }
        catch
        {
            return null;
        }
    }

    private static void TryTouch(string cachePath)
    {
        try { File.SetLastWriteTimeUtc(cachePath, DateTime.UtcNow); } catch { }
    }

    /// <summary>
    /// Errors are ignored; a failed write only means the next request downloads again.
    /// </summary>
    private static async Task TryWriteDiskCacheAsync(string cachePath, byte[] bytes)
    {
        try
        {
            await File.WriteAllBytesAsync(cachePath, bytes).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private static void TryDelete(string cachePath)
    {
        try { File.Delete(cachePath); }
        catch { }
    }

    private static string NormalizeSource(string source)
    {
        source = source.Trim().Replace("\\/", "/", StringComparison.Ordinal);

        if (source.StartsWith("//", StringComparison.Ordinal))
        {
            source = "https:" + source;
        }

        return source.Replace(" ", "%20", StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds the cache folder under local application data on first use and starts one background
    /// prune. The file name is the uppercase hex SHA-256 of the URI text, so one URL maps to one
    /// file whatever the decode width.
    /// </summary>
    private static string GetDiskCachePath(Uri uri)
    {
        var folder = _imageCacheFolder;
        if (folder is null || Volatile.Read(ref _imageCacheFolderReady) == 0)
        {
            folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MimeLix TV",
                "image-cache");
            // Several threads may run this block together; CreateDirectory accepts an existing
            // folder, and StartDiskCachePruneOnce still prunes once.
            Directory.CreateDirectory(folder);
            _imageCacheFolder = folder;
            Interlocked.Exchange(ref _imageCacheFolderReady, 1);
            StartDiskCachePruneOnce(folder);
        }
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uri.ToString())));
        return Path.Combine(folder, hash + ".img");
    }

    private static void StartDiskCachePruneOnce(string folder)
    {
        if (Interlocked.Exchange(ref _diskCachePruneStarted, 1) != 0) return;
        TaskObserver.Forget(Task.Run(() => PruneDiskCache(folder)), "image-disk-cache-prune");
    }

    private static string? _imageCacheFolder;
    private static int _imageCacheFolderReady;
    /// <summary>
    /// First deletes files older than 30 days. If the rest still exceed 300 MB, it deletes the
    /// oldest by write time until they fit; e.g. 350 MB remaining means removing oldest files until
    /// at least 50 MB is gone. Any error ends the prune quietly.
    /// </summary>
    private static void PruneDiskCache(string folder)
    {
        try
        {
            var cutoff = DateTime.UtcNow - DiskCacheMaxAge;
            var files = new DirectoryInfo(folder).EnumerateFiles("*.img")
                .Select(file => new { File = file, file.Length, file.LastWriteTimeUtc })
                .ToList();
            long size = 0;
            var retained = new List<(FileInfo File, long Length, DateTime LastWriteTimeUtc)>(files.Count);
            foreach (var entry in files)
            {
                if (entry.LastWriteTimeUtc < cutoff) { TryDelete(entry.File.FullName); continue; }
                retained.Add((entry.File, entry.Length, entry.LastWriteTimeUtc)); size += entry.Length;
            }
            if (size <= MaxDiskCacheBytes) return;
            foreach (var entry in retained.OrderBy(entry => entry.LastWriteTimeUtc))
            {
                TryDelete(entry.File.FullName);
                size -= entry.Length;
                if (size <= MaxDiskCacheBytes) break;
            }
        }
        catch { }
    }

    /// <summary>
    /// Pooled connections are recycled after two minutes, connects are limited to 8 seconds and
    /// whole requests to 15. A request timeout surfaces as TaskCanceledException and so gets the
    /// 45-second cooldown.
    /// </summary>
    private static HttpClient CreateImageHttpClient()
    {
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            ConnectTimeout = TimeSpan.FromSeconds(8)
        };
        var client = new HttpClient(handler);
        client.Timeout = TimeSpan.FromSeconds(15);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) MimeLixTV/1.0");
        client.DefaultRequestHeaders.Accept.ParseAdd("image/avif,image/webp,image/apng,image/svg+xml,image/*,*/*;q=0.8");
        return client;
    }

    /// <summary>
    /// A status code means the host answered. Otherwise the first SocketException in the inner
    /// chain decides, and only DNS-type errors count. Without one, known host-not-found message
    /// texts are matched.
    /// </summary>
    private static bool IsUnreachableHost(HttpRequestException exception)
    {
        if (exception.StatusCode.HasValue) return false;
        for (var inner = exception.InnerException; inner is not null; inner = inner.InnerException)
        {
            if (inner is SocketException socketException)
            {
                var code = socketException.SocketErrorCode;
                return code is SocketError.HostNotFound or SocketError.TryAgain
                    or SocketError.NoRecovery or SocketError.NoData;
            }
        }
        var message = exception.Message;
        return message.Contains("nao e conhecido", StringComparison.OrdinalIgnoreCase)
            || message.Contains("não é conhecido", StringComparison.OrdinalIgnoreCase)
            || message.Contains("No such host", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Name or service not known", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryGetSourceHost(string source, out string host)
    {
        if (Uri.TryCreate(source, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.IdnHost))
        {
            host = uri.IdnHost;
            return true;
        }

        host = string.Empty;
        return false;
    }

    /// <summary>
    /// URL sources log at most once per host every ten minutes, measured with the monotonic tick
    /// count.
    /// </summary>
    private static bool ShouldLogImageFailure(string source)
    {
        if (!TryGetSourceHost(source, out var host))
        {
            return true;
        }

        var now = Environment.TickCount64;
        if (HostFailureLogTick.TryGetValue(host, out var lastTick)
            && now - lastTick < HostBlockDuration.TotalMilliseconds)
        {
            return false;
        }

        HostFailureLogTick[host] = now;
        return true;
    }

    /// <summary>
    /// Log text carries only the host and a LogSanitizer.HashIdentifier value, never the full path
    /// or query.
    /// </summary>
    private static string ShortSource(string source)
    {
        if (Uri.TryCreate(source, UriKind.Absolute, out var uri))
        {
            return $"{uri.IdnHost}[sourceHash={LogSanitizer.HashIdentifier(source)}]";
        }

        return $"[sourceHash={LogSanitizer.HashIdentifier(source)}]";
    }
}
