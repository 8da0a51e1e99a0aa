/*
 * Holds the user's preferences and persists them as snake_case JSON under the local application
 * data folder. AppSettingsStore caches one instance behind a lock and hands callers only copies,
 * so their edits reach the cache only through Save. Save serializes immediately and restarts a
 * one-shot timer whose callback runs Flush. Flush writes the pending JSON to a temporary file and
 * then moves it over the real one.
 */
using System.Text.Json;

namespace MimeLix.Windows.Services;

public sealed class AppSettings
{
    /// <summary>
    /// These defaults apply when the file is missing or unreadable, or when it lacks a property.
    /// </summary>
    public string Language { get; set; } = "pt";
    public string Theme { get; set; } = "dark";
    public string StreamFormat { get; set; } = "auto";
    public int Volume { get; set; } = 100;
    public bool HidePlayerCursorWhenIdle { get; set; } = true;
    public bool KeepConnected { get; set; } = true;
    public string EpgSources { get; set; } = string.Empty;
    public string LastWorkingDns { get; set; } = string.Empty;
    public List<string> SavedDnsList { get; set; } = [];
    public bool GroupChannels { get; set; } = true;
    public string PreferredQuality { get; set; } = "FHD";
    public bool SendErrorReports { get; set; } = true;
    public string InstallationId { get; set; } = string.Empty;
}

/// <summary>
/// The settings file (settings.json beside favorites.json). Load hands out a copy; Save keeps the
/// new values and writes them shortly after, so a burst of changes writes once; Flush writes what
/// is pending now.
/// </summary>
public static class AppSettingsStore
{
    private static readonly TimeSpan SaveDebounce = TimeSpan.FromMilliseconds(300);
    private static readonly object Gate = new();
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MimeLix TV",
        "settings.json");
    /// <summary>
    /// Filled lazily by the first Load or replaced by Save; it is never handed out directly.
    /// </summary>
    private static AppSettings? _current;
    /// <summary>
    /// Non-null means there are unwritten changes. It is cleared only after a successful write, so
    /// the next Flush retries a failed one.
    /// </summary>
    private static string? _pendingJson;
    private static Timer? _saveTimer;

    public static AppSettings Load()
    {
        lock (Gate)
        {
            _current ??= ReadFile();
            return Copy(_current);
        }
    }

    public static void Save(AppSettings settings)
    {
        lock (Gate)
        {
            _current = Copy(settings);
            _pendingJson = JsonSerializer.Serialize(_current, JsonOptions.Default);
            _saveTimer ??= new Timer(_ => Flush());
            // Each Save pushes the due time 300 ms further out, so only the last of a quick series
            // is written; the timer never repeats.
            _saveTimer.Change(SaveDebounce, Timeout.InfiniteTimeSpan);
        }
    }

    public static void Flush()
    {
        lock (Gate)
        {
            if (_pendingJson is null)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath + ".tmp", _pendingJson);
                // Writing beside the target and then moving keeps a half-written file from
                // replacing the existing settings.json.
                File.Move(FilePath + ".tmp", FilePath, overwrite: true);
                _pendingJson = null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                PerformanceLog.Write($"Settings save failed error={ex.Message}");
            }
        }
    }

    private static AppSettings ReadFile()
    {
        try
        {
            // A file containing JSON null also yields the defaults.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions.Default) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            PerformanceLog.Write($"Settings load failed error={ex.Message}");
            return new AppSettings();
        }
    }

    /// <summary>
    /// The JSON round trip makes a deep copy, including SavedDnsList, so the cached list is never
    /// shared with callers.
    /// </summary>
    private static AppSettings Copy(AppSettings settings) =>
        JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(settings, JsonOptions.Default), JsonOptions.Default)!;
}
