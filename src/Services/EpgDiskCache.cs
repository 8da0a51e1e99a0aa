/*
 * Keeps EPG data on disk bounded. BoundedFileDownload streams a source into a temporary file,
 * counting bytes and throwing EpgDownloadLimitExceededException once the limit is passed;
 * ValidateContentLength can reject a declared length before any copying. EpgCacheQuota deletes the
 * oldest cached .xml snapshots until the folder fits a byte budget, and separately removes .tmp
 * files older than a given age. The exception type is split into two partial parts, with its
 * constructor at the end.
 */
using System.IO;

namespace MimeLix.Windows.Services;

// Raised when an EPG download is, or announces that it will be, larger than
// the allowed number of bytes.
public sealed partial class EpgDownloadLimitExceededException : IOException
{
    /// <summary>
    /// The limit that was exceeded, as passed to the check that threw.
    /// </summary>
    public long MaximumBytes { get; }

    /// <summary>
    /// From streaming, the running total including the chunk that crossed the limit; from
    /// ValidateContentLength, the declared length itself.
    /// </summary>
    public long ObservedBytes { get; }
}

// The EPG document is bounded while it streams: the byte budget is enforced
// during the copy, a declared `Content-Length` can be rejected up front, and a
// failed download leaves no partially written temporary file behind.
public static class BoundedFileDownload
{
    /// <summary>
    /// Used both as the rented buffer's minimum size and as the FileStream's internal buffer.
    /// </summary>
    private const int BufferSize = 128 * 1024;

    /// <summary>
    /// Returns the number of bytes written; maximumBytes must be positive or
    /// ArgumentOutOfRangeException is thrown.
    /// </summary>
    public static async Task<long> WriteAsync(
        Stream source,
        string temporaryPath,
        long maximumBytes,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(temporaryPath);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumBytes);

        // Removes a leftover from an earlier attempt, since FileMode.CreateNew below fails when
        // the file already exists.
        TryDelete(temporaryPath);
        // Rent may hand back a larger array, so reads use buffer.Length; the array goes back to
        // the pool in finally.
        byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = Path.GetDirectoryName(temporaryPath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            await using var destination = new FileStream(
                temporaryPath,
                new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    Share = FileShare.None,
                    BufferSize = BufferSize,
                    Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
                });

            long totalBytes = 0;
            while (true)
            {
                int read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                if (read == 0)
                    break;

                // Checked before writing: with a limit of 1000, a total of 900 and a read of 200,
                // nextTotal is 1100 and it throws, so those 200 bytes never reach the file;
                // overflow raises OverflowException.
                long nextTotal = checked(totalBytes + read);
                if (nextTotal > maximumBytes)
                    throw new EpgDownloadLimitExceededException(maximumBytes, nextTotal);

                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                totalBytes = nextTotal;
            }
            // Flushes before returning, so the reported total is on disk when the caller uses the
            // file.
            await destination.FlushAsync(cancellationToken);

            return totalBytes;
        }
        catch
        {
            // The using-declared stream is disposed on leaving the try block, before this runs, so
            // the delete is not blocked by its handle; cancellation and limit errors also land
            // here.
            TryDelete(temporaryPath);
            throw;
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Only a positive declared length above the limit throws: with a limit of 1000, a length of
    /// 1001 throws, while null, 0 or 1000 pass.
    /// </summary>
    public static void ValidateContentLength(long? contentLength, long maximumBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumBytes);
        if (contentLength is > 0 && contentLength.Value > maximumBytes)
            throw new EpgDownloadLimitExceededException(maximumBytes, contentLength.Value);
    }

    /// <summary>
    /// Best effort; any failure is swallowed so cleanup never hides the original exception.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            System.IO.File.Delete(path);
        }
        catch
        {
        }
    }
}

// EPG cache growth is bounded by age, but active provider churn can create
// many current files. This quota cleaner deletes whole snapshots, oldest
// first, until the folder fits the budget; callers can keep the file being
// prepared for the guide currently being refreshed out of the deletion.
public readonly record struct EpgCacheQuotaResult(int DeletedCount, long DeletedBytes, long RemainingBytes);

public static class EpgCacheQuota
{
    /// <summary>
    /// A budget of 0 is allowed and removes every snapshot except the preserved one; a missing
    /// folder reports all zeros.
    /// </summary>
    public static EpgCacheQuotaResult Prune(string folder, long maximumBytes, string? preservePath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentOutOfRangeException.ThrowIfNegative(maximumBytes);
        if (!Directory.Exists(folder))
            return new EpgCacheQuotaResult(0, 0, 0);

        // Only top-level *.xml files are considered; sizes and times are captured once here.
        var files = new DirectoryInfo(folder)
            .EnumerateFiles("*.xml", SearchOption.TopDirectoryOnly)
            .Select(file => new CacheFile(file.FullName, file.Length, file.LastWriteTimeUtc))
            .ToList();
        long usedBytes = files.Sum(file => file.Length);
        int deletedCount = 0;
        long deletedBytes = 0;
        if (usedBytes <= maximumBytes)
            return new EpgCacheQuotaResult(0, 0, usedBytes);

        // The preserved file's bytes still count in usedBytes, so if it alone exceeds the budget,
        // every other file is deleted and RemainingBytes stays above it. Example: budget 100,
        // a(60, oldest), b(50), c(30, preserved): deleting a leaves 80, so the loop stops.
        foreach (var candidate in files
                     .Where(file => !PathsEqual(file.Path, preservePath))
                     .OrderBy(file => file.LastWriteUtc))
        {
            // A file that cannot be removed is skipped and counts toward neither total.
            if (!TryDelete(candidate.Path))
                continue;
            deletedCount++;
            deletedBytes += candidate.Length;
            usedBytes -= candidate.Length;
            if (usedBytes <= maximumBytes)
                break;
        }

        return new EpgCacheQuotaResult(deletedCount, deletedBytes, Math.Max(0, usedBytes));
    }

    public static int DeleteStaleTemporaryFiles(string folder, TimeSpan minimumAge)
    {
        if (!Directory.Exists(folder))
            return 0;
        // Files written at or before now minus minimumAge are removed; with one hour, a file
        // written 30 minutes ago stays.
        var staleBefore = DateTime.UtcNow - minimumAge;
        int deleted = 0;
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*.tmp", SearchOption.TopDirectoryOnly))
        {
            if (file.LastWriteTimeUtc > staleBefore)
                continue;
            if (TryDelete(file.FullName))
                deleted++;
        }
        return deleted;
    }

    /// <summary>
    /// Compares full paths case-insensitively; a null preservePath matches nothing.
    /// </summary>
    private static bool PathsEqual(string path, string? otherPath)
        => otherPath is not null
            && string.Equals(Path.GetFullPath(path), Path.GetFullPath(otherPath), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reports success only when the file no longer exists afterwards.
    /// </summary>
    private static bool TryDelete(string path)
    {
        try
        {
            System.IO.File.Delete(path);
            return !System.IO.File.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    private sealed record CacheFile(string Path, long Length, DateTime LastWriteUtc);
}

public sealed partial class EpgDownloadLimitExceededException
{
    /// <summary>
    /// The message includes both counts, for example "2000 of at most 1000 bytes".
    /// </summary>
    public EpgDownloadLimitExceededException(long maximumBytes, long observedBytes)
        : base($"EPG download exceeds the limit: {observedBytes} of at most {maximumBytes} bytes.")
    {
        MaximumBytes = maximumBytes;
        ObservedBytes = observedBytes;
    }
}
