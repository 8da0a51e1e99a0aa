namespace MimeLix.Windows.Services;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Result of a login attempt. <see cref="ServerReplied"/> is not deserialized,
/// so callers can tell "server rejected these credentials" apart from
/// "couldn't reach the server at all".
/// </summary>
public sealed class LoginResult
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("upstream")]
    public string? Upstream { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>
    /// This never comes from JSON, so it stays false unless code sets it.
    /// </summary>
    [JsonIgnore]
    public bool ServerReplied { get; set; }
}

/// <summary>
/// Minimal category shape.
/// </summary>
public sealed record CatalogCategory(string Id, string Name)
{
    /// <summary>
    /// Controls that show the item without a template display its name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// One row of a channel's cached short EPG snapshot. Compact keys keep
/// the persisted JSON small.
/// </summary>
public sealed record ShortEpgEntry(string T, long S, long E);

/// <summary>
/// Entries is a List, which compares by reference, so two snapshots with equal rows are unequal
/// unless they share the list.
/// </summary>
public sealed record ShortEpgDiskEntry(long FetchedAt, List<ShortEpgEntry> Entries);
