using System.Text.Json;

namespace MimeLix.Windows.Services;

/// <summary>
/// A mutable settings bag; each initializer is the value a new instance starts with, and the
/// strings and the DNS list start empty.
/// </summary>
public sealed class AppSettings
{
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
