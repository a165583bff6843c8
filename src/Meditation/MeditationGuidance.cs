/*
 * Builds a guidance record from one JSON object. The id is required and accepts a string or a
 * number turned into text. The name comes from "core_mechanism" only when that value is a string,
 * and is empty otherwise. The duration is taken from an integer number or a numeric string and is
 * null otherwise.
 */
using System.Globalization;
using System.Text.Json;

namespace ZenDesktop.Core.Meditation;

/// <summary>
/// One meditation guidance entry read from JSON.
/// </summary>
public sealed record MeditationGuidance(
    string Id,
    string Name,
    int? Duration = null)
{
    public static MeditationGuidance FromJson(JsonElement data)
    {
        // An absent "id" property throws JsonException instead of creating an entry without an id.
        var id = ReadLossyString(data, "id") ??
                 throw new JsonException("Meditation guidance is missing an id.");
        var name = data.TryGetProperty("core_mechanism", out var nameValue) &&
                   nameValue.ValueKind == JsonValueKind.String
            ? nameValue.GetString() ?? ""
            : "";
        int? duration = null;
        if (data.TryGetProperty("duration", out var durationValue))
        {
            // For example, 15 and "15" both give 15, while 12.5 or "abc" give null.
            duration = durationValue.ValueKind switch
            {
                JsonValueKind.Number when durationValue.TryGetInt32(out var whole) => whole,
                JsonValueKind.String when int.TryParse(durationValue.GetString(), out var parsed) => parsed,
                _ => null
            };
        }
        return new MeditationGuidance(id, name, duration);
    }

    private static string? ReadLossyString(JsonElement data, string name)
    {
        if (!data.TryGetProperty(name, out var value))
            return null;
        // Integral numbers are formatted without a decimal part, so 42 becomes "42"; other numbers
        // are formatted as invariant-culture doubles.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number when value.TryGetInt64(out var whole) =>
                whole.ToString(CultureInfo.InvariantCulture),
            JsonValueKind.Number => value.GetDouble().ToString(CultureInfo.InvariantCulture),
            _ => value.ToString()
        };
    }
}
