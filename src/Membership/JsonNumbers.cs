/*
 * Reads named properties from a JSON object leniently, accepting numbers that arrive as strings
 * and strings that hold numbers. A missing property, a JSON null or a value that cannot be
 * converted gives null instead of an exception. The string reader turns any value kind into text,
 * and the integer readers accept either a JSON number or a parseable string.
 */
using System.Globalization;
using System.Text.Json;

namespace ZenDesktop.Core.Membership;

internal static class JsonNumbers
{
    /// <summary>
    /// Same as LossyString; the two names behave identically.
    /// </summary>
    public static string? String(JsonElement data, string name) =>
        LossyString(data, name);

    public static string? LossyString(JsonElement data, string name)
    {
        // TryGetProperty throws if data is not a JSON object, so callers must pass an object.
        if (!data.TryGetProperty(name, out var value))
            return null;

        // Integers print without a decimal point, so 12 gives "12", while 1.5 goes through double
        // and gives "1.5". Booleans, objects and arrays fall back to their raw ToString text.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number when value.TryGetInt64(out var integer) =>
                integer.ToString(CultureInfo.InvariantCulture),
            JsonValueKind.Number => value.GetDouble()
                .ToString(CultureInfo.InvariantCulture),
            JsonValueKind.Null => null,
            _ => value.ToString()
        };
    }

    public static int? Int32(JsonElement data, string name)
    {
        if (!data.TryGetProperty(name, out var value))
            return null;

        // A number outside the Int32 range, or a string that does not parse, falls through to
        // null.
        return value.ValueKind switch
        {
            JsonValueKind.String when int.TryParse(value.GetString(), out var parsed) =>
                parsed,
            JsonValueKind.Number when value.TryGetInt32(out var number) =>
                number,
            _ => null
        };
    }

    public static long? Int64(JsonElement data, string name)
    {
        if (!data.TryGetProperty(name, out var value))
            return null;

        // Same lenient rule as Int32, but with the Int64 range.
        return value.ValueKind switch
        {
            JsonValueKind.String when long.TryParse(value.GetString(), out var parsed) =>
                parsed,
            JsonValueKind.Number when value.TryGetInt64(out var number) =>
                number,
            _ => null
        };
    }
}
