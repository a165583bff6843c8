/*
 * Builds chat history records from JSON responses, tolerating missing fields and mixed value
 * types. PageFromJson walks the history array, passes each element to FromJson, and pairs the
 * resulting list with an optional total count. FromJson reads each field through helpers that
 * return null rather than throw when a value is absent or of another kind.
 */
using System.Globalization;
using System.Text.Json;

namespace ZenDesktop.Core.Conversation
{
    public sealed record ChatHistoryItem(
        string Id,
        string UserMessage,
        string AssistantMessage,
        string CreatedTime,
        int? SessionItemType)
    {
        public static ChatHistoryItem FromJson(JsonElement element)
        {
            // A missing or null id is replaced by a fresh GUID, so Id is never null, though such
            // an item gets a different Id on each parse.
            return new ChatHistoryItem(
                ReadLossyString(element, "id") ?? Guid.NewGuid().ToString(),
                ReadString(element, "user_message"),
                ReadString(element, "assistant_message"),
                ReadLossyString(element, "created_time"),
                ReadInt(element, "session_item_type"));
        }

        public static ChatHistoryPage PageFromJson(JsonElement data)
        {
            var items = new List<ChatHistoryItem>();
            // A missing or non-array history gives an empty list rather than an error.
            if (data.TryGetProperty("history", out var history) &&
                history.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in history.EnumerateArray())
                {
                    items.Add(FromJson(element));
                }
            }

            int? totalCount = null;
            // TotalCount stays null when absent, or when the number has a fraction or lies outside
            // the 32-bit range, e.g. 1.5.
            if (data.TryGetProperty("totalCount", out var total) &&
                total.TryGetInt32(out var parsedTotal))
            {
                totalCount = parsedTotal;
            }

            return new ChatHistoryPage(items, totalCount);
        }

        private static string? ReadString(JsonElement element, string name)
        {
            return element.TryGetProperty(name, out var value) &&
                   value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }

        private static string? ReadLossyString(JsonElement element, string name)
        {
            if (!element.TryGetProperty(name, out var value))
            {
                return null;
            }

            // Integers are tried first so that 42 becomes "42" instead of passing through double.
            // Other numbers use invariant-culture text, and remaining kinds fall back to
            // JsonElement.ToString.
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

        private static int? ReadInt(JsonElement element, string name)
        {
            if (!element.TryGetProperty(name, out var value))
            {
                return null;
            }

            switch (value.ValueKind)
            {
                // Both numeric and quoted forms are accepted, so 3 and "3" each give 3. Unparsable
                // strings, fractions and other kinds give null.
                case JsonValueKind.String
                    when int.TryParse(value.GetString(), out var parsed):
                    return parsed;
                case JsonValueKind.Number
                    when value.TryGetInt32(out var number):
                    return number;
                default:
                    return null;
            }
        }
    }
}
