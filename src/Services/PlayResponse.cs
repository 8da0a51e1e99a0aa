/*
 * Record for a JSON payload with url, type, mime and ext fields; ext maps to Extension.
 */
using System.Text.Json.Serialization;

namespace MimeLix.Windows.Services;

public sealed record PlayResponse(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("mime")] string Mime,
    [property: JsonPropertyName("ext")] string Extension);
