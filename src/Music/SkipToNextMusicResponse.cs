/*
 * Reads a skip-to-next reply from JSON in which every field is optional. Missing or wrong-typed
 * values become null rather than throwing, so callers must check each field for a value.
 */
using System.Text.Json;

namespace ZenDesktop.Core.Music;

public sealed record SkipToNextMusicResponse(
    bool? Result,
    int? PreviousIndex,
    string? PreviousUrl,
    int? NextIndex,
    string? NextUrl,
    bool? UsedFallback)
{
    public static SkipToNextMusicResponse FromJson(JsonElement data)
    {
        return new SkipToNextMusicResponse(
            ReadBool(data, "result"),
            ReadInt(data, "previousIndex"),
            ReadString(data, "previousUrl"),
            ReadInt(data, "nextIndex"),
            ReadString(data, "nextUrl"),
            ReadBool(data, "usedFallback"));
    }

    /// <summary>
    /// JSON null and non-string values give null.
    /// </summary>
    private static string? ReadString(JsonElement data, string name) =>
        data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static int? ReadInt(JsonElement data, string name)
    {
        if (!data.TryGetProperty(name, out var value))
            return null;

        return value.ValueKind switch
        {
            JsonValueKind.String => int.TryParse(value.GetString(), out var parsed) ? parsed : null,
            JsonValueKind.Number => value.TryGetInt32(out var number) ? number : null,
            _ => null,
        };
    }

    private static bool? ReadBool(JsonElement data, string name)
    {
        if (!data.TryGetProperty(name, out var value))
            return null;

        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }
}
