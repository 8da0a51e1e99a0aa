using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace MimeLix.Windows.Services;

// In-app update check. Fetches the signed update manifest, verifies its signature
// against the configured public key, downloads the new installer VERIFIED
// (byte count + SHA-256) to an isolated folder, and never runs it automatically — the
// caller gates the actual install on the user's explicit consent.
// Every main-observable failure returns null / false; exceptions never escape.

/// <summary>
/// Immutable, verified description of an already-downloaded release installer, ready for
/// explicit user consent.
/// </summary>
public sealed record ReadyUpdate(
    Version Versao,
    string Notas,
    string InstallerPath,
    string Sha256,
    long Tamanho);

public sealed partial class UpdateService
{
    public const string ManifestUrl = "https://updates.example/downloads/atualizacao-pc.json";

    // The manifest is a single signed JSON object well under 1 KiB; anything larger is a
    // misconfigured CDN or an attack and is refused before it can exhaust memory.
    private const int ManifestMaxBytes = 256 * 1024;

    private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(60);

    private readonly string _folder;
    private readonly Version _currentVersion;
    private readonly string _publicKey;
    private readonly HttpMessageHandler? _handler;
    private readonly string _manifestUrl;
    private readonly long _maxBytesPerSecond;

    public UpdateService(
        string folder,
        Version currentVersion,
        string publicKey,
        HttpMessageHandler? handler = null,
        string manifestUrl = ManifestUrl,
        // ~2 MB/s default: a multi-tens-of-MB installer must not saturate the user's
        // connection while they're watching playback. 0 disables the cap.
        long maxBytesPerSecond = 2_000_000)
    {
        _maxBytesPerSecond = maxBytesPerSecond;
        _folder = folder;
        _currentVersion = currentVersion;
        _publicKey = publicKey;
        _handler = handler;
        _manifestUrl = manifestUrl;
    }

    /// <summary>
    /// Network-to-disk, no install. Returns a verified <see cref="ReadyUpdate"/> once the
    /// installer is downloaded and its byte count + SHA-256 match the signed manifest, or
    /// null for any failure (network, signature, size, hash).
    /// </summary>
    public async Task<ReadyUpdate?> CheckAndDownloadAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A caller-supplied handler is left undisposed so it can serve later calls. Without
            // one, this client owns its own handler and disposes it.
            using var client = _handler is null ? new HttpClient() : new HttpClient(_handler, disposeHandler: false);
            client.Timeout = Timeout.InfiniteTimeSpan; // downloads can be long; cancellation is ours
            // This cap applies to buffered reads such as GetStringAsync. The installer request
            // below uses ResponseHeadersRead and is streamed, so the 256 KiB cap does not hold it;
            // CopyBoundedAsync bounds it instead.
            client.MaxResponseContentBufferSize = ManifestMaxBytes; // bounds the manifest read

            string body;
            // The linked source limits only the manifest fetch to 15 seconds, and the caller's
            // token can still cancel it.
            using (var manifestCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                manifestCts.CancelAfter(ManifestTimeout);
                body = await client.GetStringAsync(_manifestUrl, manifestCts.Token).ConfigureAwait(false);
            }

            var manifest = UpdateManifestReader.Parse(body);
            if (manifest is null || !UpdateManifestReader.IsNewer(manifest, _currentVersion))
            {
                return null;
            }

            // Fail closed: this signature IS the integrity of every bytes+hash pair below.
            if (!UpdateManifestReader.IsTrusted(manifest, _publicKey))
            {
                PerformanceLog.Write($"Update manifest rejected (assinatura) versao={manifest.Versao}");
                return null;
            }

            Directory.CreateDirectory(_folder);

            // The name follows the pattern InstallerName() matches, which is how
            // CleanupOldDownloads later recognises this file and ages it out.
            var target = Path.Combine(_folder, $"MimeLixTV-Setup-{manifest.Versao}-x64.exe");

            // Idempotent: a verified installer for this exact manifest stays on disk so the
            // consent prompt can re-open after a dismissal without re-downloading.
            if (File.Exists(target) && Matches(target, manifest))
            {
                return Ready(manifest, target);
            }

            // Bytes land in a side file and get the final name only after verification, so target
            // never holds a partial or unverified installer.
            var partial = target + ".part";
            var moved = false;
            try
            {
                using var downloadCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                downloadCts.CancelAfter(DownloadTimeout);

                using var response = await client.GetAsync(
                    manifest.Url,
                    HttpCompletionOption.ResponseHeadersRead,
                    downloadCts.Token).ConfigureAwait(false);
                // A non-success status throws, ends in the general catch and returns null.
                response.EnsureSuccessStatusCode();

                // A Content-Length that already disagrees with the signed size is rejected
                // up front, before a single byte is written (no trust in the header is
                // needed to stop the oversized stream below — it is measured independently).
                if (response.Content.Headers.ContentLength is { } announced
                    && announced != manifest.Tamanho)
                {
                    PerformanceLog.Write($"Update download rejected (tamanho anunciado) versao={manifest.Versao}");
                    return null;
                }

                // Any return inside these blocks disposes both streams first, so the partial file
                // is closed before the finally block deletes it.
                await using (var source = await response.Content.ReadAsStreamAsync(downloadCts.Token).ConfigureAwait(false))
                await using (var destination = File.Create(partial))
                {
                    if (!await CopyBoundedAsync(source, destination, manifest.Tamanho, downloadCts.Token).ConfigureAwait(false))
                    {
                        PerformanceLog.Write($"Update download rejected (maior que o assinado) versao={manifest.Versao}");
                        return null;
                    }
                }

                // This runs after the using blocks have closed destination. It also catches a
                // stream that ended short, which CopyBoundedAsync still reports as true.
                if (!Matches(partial, manifest))
                {
                    PerformanceLog.Write($"Update download rejected (tamanho/sha) versao={manifest.Versao}");
                    return null;
                }

                // Overwrite replaces a target that exists but failed Matches at the top.
                File.Move(partial, target, overwrite: true);
                moved = true;
                PerformanceLog.Write($"Update ready versao={manifest.Versao}");
                return Ready(manifest, target);
            }
            finally
            {
                // Covers every exit that did not publish: rejections, exceptions and cancellation.
                // Deleting a part file that was never created is harmless.
                if (!moved)
                {
                    TryDelete(partial);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw; // honour the caller's cancellation (app shutdown)
        }
        catch (Exception ex)
        {
            PerformanceLog.Write("Update check failed error=" + ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Deletes leftovers of OTHER, now-installed versions: `.part` files and verified
    /// installers whose version is <= the version actually running. Best-effort.
    /// </summary>
    public void CleanupOldDownloads()
    {
        try
        {
            if (!Directory.Exists(_folder))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(_folder))
            {
                var name = Path.GetFileName(file);
                // Any leftover part file is removed whatever version it belongs to.
                if (name.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(file);
                    continue;
                }

                var match = InstallerName().Match(name);
                // Installers newer than the running version are kept, so a downloaded update that
                // is not yet installed survives. Files that don't match the pattern are never
                // touched.
                if (match.Success
                    && Version.TryParse(match.Groups[1].Value, out var version)
                    && version <= _currentVersion)
                {
                    TryDelete(file);
                }
            }
        }
        catch (Exception ex)
        {
            PerformanceLog.Write("Update cleanup failed error=" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Re-validates a previously verified ready installer before the close path spawns
    /// it: returns an OPEN, write-locked read handle still matching the
    /// signed byte count and SHA-256, or null (the stale file is deleted).
    /// </summary>
    public static FileStream? OpenIfStillValid(ReadyUpdate ready)
    {
        FileStream? stream = null;
        try
        {
            stream = new FileStream(
                ready.InstallerPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read); // blocks writers while the installer is trusted

            // Hashing reads to the end, hence the rewind below. On success the caller owns the
            // returned stream and must dispose it. The write lock lasts only while the stream is
            // open.
            if (stream.Length == ready.Tamanho
                && Convert.ToHexString(SHA256.HashData(stream))
                    .Equals(ready.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                stream.Position = 0;
                return stream;
            }
        }
        catch (Exception ex)
        {
            PerformanceLog.Write("Update re-check failed error=" + ex.GetType().Name);
        }

        // The stream is disposed before the delete so this method's own handle cannot block
        // removal.
        stream?.Dispose();
        TryDelete(ready.InstallerPath);
        return null;
    }

    private static ReadyUpdate Ready(UpdateManifest manifest, string path) =>
        new(manifest.Versao, manifest.Notas, path, manifest.Sha256, manifest.Tamanho);

    /// <summary>
    /// Copies <paramref name="source"/> to <paramref name="destination"/>, measuring bytes
    /// against the signed Tamanho AS THEY ARRIVE: an oversized stream (no Content-Length,
    /// or one that lies) is cut off as soon as it exceeds the expected size instead of
    /// filling the drive. Paces itself to <see cref="_maxBytesPerSecond"/> so a
    /// background download cannot starve playback bandwidth. The caller's existing
    /// size/SHA verification downstream remains the authority for legitimate files.
    /// </summary>
    private async Task<bool> CopyBoundedAsync(
        Stream source,
        Stream destination,
        long expected,
        CancellationToken token)
    {
        // 81,920 bytes stays under the 85,000-byte large-object threshold.
        var buffer = new byte[81920];
        long total = 0;
        var clock = Stopwatch.StartNew();

        while (true)
        {
            var read = await source.ReadAsync(buffer, token).ConfigureAwait(false);
            if (read == 0)
            {
                return true; // complete stream: the caller compares total against expected
            }

            total += read;

            // This is checked before writing, so at most expected bytes ever reach disk.
            if (total > expected)
            {
                return false;
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);

            if (_maxBytesPerSecond > 0)
            {
                // Pacing targets the cumulative average rate. At 2,000,000 B/s, after 10,000,000
                // bytes due is 5 s; if 3 s have elapsed, it waits 2 s. Time already lost to a slow
                // network is not compensated by extra delay.
                var due = TimeSpan.FromSeconds(total / (double)_maxBytesPerSecond);
                if (due > clock.Elapsed)
                {
                    await Task.Delay(due - clock.Elapsed, token).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>Arguments for the user-triggered, already-verified silent install. Pure and file-agnostic
    /// so the silent-install contract is unit-testable; the caller launches it via
    /// <see cref="Process.Start(ProcessStartInfo)"/> on the returned info.
    /// UseShellExecute=true is deliberate: the installer is a standalone executable whose manifest
    /// requires elevation, which only the Windows shell can perform. It runs only AFTER the user
    /// explicitly confirms the update, and only on the SHA-verified installer downloaded by this service.</summary>
    public static ProcessStartInfo BuildInstallStart(string installerPath)
    {
        return new ProcessStartInfo
        {
            FileName = installerPath,
            Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /FORCECLOSEAPPLICATIONS /REABRIR",
            UseShellExecute = true,
        };
    }

    private static bool Matches(string path, UpdateManifest manifest)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // Checking the length first avoids hashing a file of the wrong size.
            if (stream.Length != manifest.Tamanho)
            {
                return false;
            }

            var hex = Convert.ToHexString(SHA256.HashData(stream));
            return hex.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // Any read failure, such as a missing or locked file, counts as a mismatch.
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    [GeneratedRegex(@"^MimeLixTV-Setup-(\d+\.\d+\.\d+(?:\.\d+)?)-x64\.exe$", RegexOptions.IgnoreCase)]
    private static partial Regex InstallerName();
}
