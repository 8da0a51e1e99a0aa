/*
 * Shared serializer options: snake_case property names, matched case-insensitively when reading.
 */
using System.Text.Json;

namespace MimeLix.Windows.Services;

internal static class JsonOptions
{
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };
}
