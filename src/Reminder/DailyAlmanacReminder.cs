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
