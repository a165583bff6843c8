/*
 * Parses subscription timestamps, which are written as Shanghai wall-clock time with no offset,
 * into offset-aware values, and renders them for display. Date is the shared parser;
 * LocalizedString and the expiration policy build on its result.
 */
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Membership;

public static class BeijingSubscriptionTime
{
    private static readonly TimeZoneInfo SourceTimeZone = ResolveShanghaiTimeZone();

    private static TimeZoneInfo ResolveShanghaiTimeZone()
    {
        // The IANA id is tried first and the Windows id is the fallback, so the lookup works on
        // either platform's time zone database.
        return TimeZoneInfo.TryFindSystemTimeZoneById("Asia/Shanghai", out var shanghai)
            ? shanghai
            : TimeZoneInfo.FindSystemTimeZoneById("China Standard Time");
    }

    public static DateTimeOffset? Date(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Formats are tried in order and the first match wins; FFF takes zero to three fraction
        // digits, and a string matching none gives null.
        foreach (var format in new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss.FFF" })
        {
            if (DateTime.TryParseExact(value, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
            {
                var unspecified = DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified);
                // The offset is looked up from the Shanghai rules for that wall-clock time, so
                // 12:00:00 becomes 12:00 +08:00.
                return new DateTimeOffset(unspecified, SourceTimeZone.GetUtcOffset(unspecified));
            }
        }
        return null;
    }

    public static string? LocalizedString(string? value, AppLanguage language, TimeZoneInfo? timeZone = null)
    {
        var date = Date(value);
        if (date is null) return null;
        var culture = language == AppLanguage.SimplifiedChinese
            ? System.Globalization.CultureInfo.GetCultureInfo("zh-CN")
            : System.Globalization.CultureInfo.GetCultureInfo("en-US");
        // With no zone given, the local machine zone is used; "g" gives short date plus short time
        // in the chosen culture.
        var converted = TimeZoneInfo.ConvertTime(date.Value, timeZone ?? TimeZoneInfo.Local);
        return converted.ToString("g", culture);
    }
}
