using System.Globalization;
using ZenDesktop.Core.Membership;

namespace ZenDesktop.Core.Conversation;

public static class ConversationHistoryDates
{
    /// <summary>
    /// History times come as Unix time, in milliseconds ("1700000000000") or seconds
    /// ("1700000000"), or as the server's Beijing wall-clock text ("2024-03-01 10:00:00"). Blank
    /// or unreadable text gives null.
    /// </summary>
    public static DateTimeOffset? Parse(string? value)
    {
        var text = value?.Trim() ?? "";
        if (text.Length is > 0 and <= 15 && text.All(char.IsAsciiDigit) &&
            long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
        {
            // Ten digits or fewer is seconds until the year 2286.
            return text.Length > 10
                ? DateTimeOffset.FromUnixTimeMilliseconds(number)
                : DateTimeOffset.FromUnixTimeSeconds(number);
        }

        return BeijingSubscriptionTime.Date(text);
    }
}
