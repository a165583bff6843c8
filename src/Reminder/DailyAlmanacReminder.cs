using System.Text.Json;
using System.Text.Json.Serialization;
using ZenDesktop.Core.Conversation;
using ZenDesktop.Core.Fortune;
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Reminder;

public enum DailyAlmanacReminderScheduleKind
{
    Once,
    Weekly,
}

public enum DailyAlmanacReminderAddResult
{
    Added,
    TooSoon,
    MissingRepeatDays,
    ConflictsWithExistingReminder,
}

public interface IDailyAlmanacReminderFetching
{
    /// <summary>
    /// Takes an imageKind, so the same fetch serves both almanac and fortune reminders.
    /// </summary>
    Task<DailyAlmanacReminderFetchResult> FetchAsync(
        string prompt,
        ZenDesktop.Core.Conversation.TaoistConversationImageKind imageKind,
        CancellationToken cancellationToken = default);

    Task CancelAsync();
}

public enum PetReminderContentKind
{
    DailyAlmanac,
    DailyFortune,
}

/// <summary>
/// These are keys for saved reminders. Changing a string leaves anything saved under the old key
/// unread.
/// </summary>
public static class ReminderPreferenceKeys
{
    public const string DailyAlmanacReminders = "desktopPet.dailyAlmanacReminders";
    public const string DailyFortuneReminders = "desktopPet.dailyFortuneReminders";
}

/// <summary>
/// Supplies the shared socket's idle state to reminders without making the
/// scheduler depend on the platform WebSocket implementation.
/// </summary>
public interface IReminderSocketIdleChecker
{
    bool IsExternalSocketBusy { get; }
}

/// <summary>
/// A Once reminder has a Date and no RepeatDays; a Weekly one has RepeatDays and no Date. Payload
/// and LastDeliveredOccurrenceDate change as occurrences are fetched and shown; the rest is fixed
/// when the reminder is added.
/// </summary>
public sealed record DailyAlmanacReminder(
    Guid Id,
    DailyAlmanacReminderScheduleKind ScheduleKind,
    DateOnly? Date,
    TimeOnly TimeOfDay,
    IReadOnlyList<DayOfWeek> RepeatDays,
    PetReminderContentKind ContentKind,
    [property: JsonConverter(typeof(DailyFortuneRequestJsonConverter))] DailyFortuneRequest? FortuneRequest,
    DateTimeOffset CreatedAt)
{
    public DailyAlmanacReminderPayload? Payload { get; init; }

    public DateTimeOffset? LastDeliveredOccurrenceDate { get; init; }
}

/// <summary>
/// Content fetched for one occurrence. ImagePath is the saved image file, null when there was no
/// image data or it could not be written.
/// </summary>
public sealed record DailyAlmanacReminderPayload(
    DateTimeOffset OccurrenceDate,
    string Text,
    AppLanguage Language,
    TaoistConversationImageInfo? ImageInfo,
    string? ImagePath);

public sealed record DailyAlmanacReminderDelivery(
    Guid ReminderId,
    DateTimeOffset OccurrenceDate,
    string Text,
    Uri? ImageUri,
    PetReminderContentKind ContentKind);

public static class PetReminderContentKinds
{
    public static TaoistConversationImageKind ImageKind(this PetReminderContentKind kind) => kind switch
    {
        PetReminderContentKind.DailyAlmanac => TaoistConversationImageKind.DailyAlmanac,
        PetReminderContentKind.DailyFortune => TaoistConversationImageKind.DailyPersonalFortune,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };
}

public static class DailyAlmanacReminderText
{
    private const string ThinkingStart = "<think>";
    private const string ThinkingEnd = "</think>";

    /// <summary>
    /// Drops a leading thinking section and trims. An unclosed section is all thinking, so the
    /// result is empty.
    /// </summary>
    public static string RemovingThinkingPreface(string text)
    {
        var trimmed = text.Trim();
        if (!trimmed.StartsWith(ThinkingStart, StringComparison.Ordinal))
        {
            return trimmed;
        }

        var end = trimmed.IndexOf(ThinkingEnd, ThinkingStart.Length, StringComparison.Ordinal);
        return end < 0 ? string.Empty : trimmed[(end + ThinkingEnd.Length)..].Trim();
    }
}

/// <summary>
/// System.Text.Json writes a DailyFortuneRequest but cannot read its IReadOnlySet of topic ids
/// back, so the request is read through a shape with arrays and rebuilt.
/// </summary>
internal sealed class DailyFortuneRequestJsonConverter : JsonConverter<DailyFortuneRequest>
{
    public override DailyFortuneRequest? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        JsonSerializer.Deserialize<SavedRequest>(ref reader, options) is { } saved
            ? new DailyFortuneRequest(
                saved.Gender,
                saved.BirthDate,
                saved.BirthTime,
                saved.TopicIds.ToHashSet(),
                saved.CustomTopics)
            : null;

    // The converter sits on the property only, so this uses the default shape and does not recurse.
    public override void Write(Utf8JsonWriter writer, DailyFortuneRequest value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value, options);

    private sealed record SavedRequest(
        DailyFortuneGender Gender,
        DateTime BirthDate,
        TimeSpan BirthTime,
        string[] TopicIds,
        string[] CustomTopics);
}
