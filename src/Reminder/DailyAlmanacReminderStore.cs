using ZenDesktop.Core.Conversation;
using ZenDesktop.Core.Fortune;
using ZenDesktop.Core.Localization;
using ZenDesktop.Core.Persistence;

namespace ZenDesktop.Core.Reminder;

/// <summary>
/// The saved reminders of one content kind: almanac reminders under
/// ReminderPreferenceKeys.DailyAlmanacReminders, fortune reminders under DailyFortuneReminders.
/// Every change is written to the preferences at once. Fetched images are kept as files in the
/// image directory, one per reminder.
/// </summary>
public sealed class DailyAlmanacReminderStore
{
    /// <summary>
    /// The next occurrence of a new reminder must be at least this far away, and no two
    /// occurrences of saved reminders may be closer than this.
    /// </summary>
    public static readonly TimeSpan MinimumLeadTime = TimeSpan.FromMinutes(20);

    private readonly PreferenceStore _preferences;
    private readonly PetReminderContentKind _contentKind;
    private readonly string _key;
    private readonly string _imageDirectory;
    private readonly object _gate = new();
    private IReadOnlyList<DailyAlmanacReminder> _reminders;

    /// <summary>
    /// Without an image directory, images go to "ReminderImages" in the user's local
    /// application-data folder under "The Inward Pioneer", beside the preferences file.
    /// </summary>
    public DailyAlmanacReminderStore(
        PreferenceStore preferences,
        PetReminderContentKind contentKind,
        string? imageDirectory = null)
    {
        _preferences = preferences;
        _contentKind = contentKind;
        _key = contentKind switch
        {
            PetReminderContentKind.DailyAlmanac => ReminderPreferenceKeys.DailyAlmanacReminders,
            PetReminderContentKind.DailyFortune => ReminderPreferenceKeys.DailyFortuneReminders,
            _ => throw new ArgumentOutOfRangeException(nameof(contentKind), contentKind, null)
        };
        _imageDirectory = Path.GetFullPath(imageDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "The Inward Pioneer",
            "ReminderImages"));
        _reminders = preferences.GetJson<List<DailyAlmanacReminder>>(_key) ?? [];
    }

    /// <summary>
    /// A snapshot: changes replace the list rather than modify it, so it is safe to iterate.
    /// </summary>
    public IReadOnlyList<DailyAlmanacReminder> Reminders => _reminders;

    /// <summary>
    /// For Once, date and timeOfDay give the single occurrence and repeatDays is ignored; for
    /// Weekly, the reminder falls at timeOfDay on each of repeatDays and date is ignored. Times are
    /// local to now's offset, which defaults to DateTimeOffset.Now.
    /// </summary>
    public DailyAlmanacReminderAddResult Add(
        DailyAlmanacReminderScheduleKind scheduleKind,
        DateOnly date,
        TimeOnly timeOfDay,
        IEnumerable<DayOfWeek> repeatDays,
        DailyFortuneRequest? fortuneRequest = null,
        DateTimeOffset? now = null)
    {
        var currentDate = now ?? DateTimeOffset.Now;
        var isOnce = scheduleKind == DailyAlmanacReminderScheduleKind.Once;
        var reminder = new DailyAlmanacReminder(
            Guid.NewGuid(),
            scheduleKind,
            isOnce ? date : null,
            timeOfDay,
            isOnce ? [] : repeatDays.Distinct().Order().ToArray(),
            _contentKind,
            fortuneRequest,
            currentDate);

        if (!isOnce && reminder.RepeatDays.Count == 0)
        {
            return DailyAlmanacReminderAddResult.MissingRepeatDays;
        }

        var upcoming = Occurrences(reminder, AnchorDay(reminder, reminder, currentDate), currentDate.Offset)
            .Where(occurrence => occurrence >= currentDate)
            .ToArray();
        if (upcoming.Length == 0 || upcoming.Min() - currentDate < MinimumLeadTime)
        {
            return DailyAlmanacReminderAddResult.TooSoon;
        }

        lock (_gate)
        {
            // Only upcoming occurrences count, so a saved reminder that has already passed does not
            // block a new one.
            foreach (var saved in _reminders)
            {
                var anchor = AnchorDay(reminder, saved, currentDate);
                var candidates = Occurrences(reminder, anchor, currentDate.Offset)
                    .Where(occurrence => occurrence >= currentDate);
                var savedOccurrences = Occurrences(saved, anchor, currentDate.Offset).ToArray();
                if (candidates.Any(candidate => savedOccurrences.Any(
                    occurrence => (candidate - occurrence).Duration() < MinimumLeadTime)))
                {
                    return DailyAlmanacReminderAddResult.ConflictsWithExistingReminder;
                }
            }

            Save([.. _reminders, reminder]);
        }

        return DailyAlmanacReminderAddResult.Added;
    }

    public void Remove(Guid id)
    {
        lock (_gate)
        {
            if (_reminders.FirstOrDefault(item => item.Id == id) is not { } reminder)
            {
                return;
            }

            DeleteImage(reminder.Payload?.ImagePath);
            Save(_reminders.Where(item => item.Id != id).ToArray());
        }
    }

    /// <summary>
    /// The occurrence on localDay's calendar date at the reminder's time of day, in localDay's
    /// offset; null when the reminder does not fall on that date.
    /// </summary>
    public DateTimeOffset? OccurrenceDate(DailyAlmanacReminder reminder, DateTimeOffset localDay)
    {
        var day = DateOnly.FromDateTime(localDay.DateTime);
        var fallsOnDay = reminder.ScheduleKind switch
        {
            DailyAlmanacReminderScheduleKind.Once => reminder.Date == day,
            DailyAlmanacReminderScheduleKind.Weekly => reminder.RepeatDays.Contains(day.DayOfWeek),
            _ => false
        };
        return fallsOnDay ? new DateTimeOffset(day.ToDateTime(reminder.TimeOfDay), localDay.Offset) : null;
    }

    /// <summary>
    /// Compares instants, so the same occurrence written in another offset still matches.
    /// </summary>
    public bool IsSameOccurrence(DateTimeOffset? a, DateTimeOffset b) => a is { } value && value == b;

    /// <summary>
    /// Replaces the reminder's payload. imageData is written to a new file in the image directory
    /// and the previous payload's file is deleted; when writing fails, the payload keeps no path and
    /// ImageUri falls back to the image URL.
    /// </summary>
    public void SavePayload(
        Guid id,
        DateTimeOffset occurrence,
        string text,
        AppLanguage language,
        TaoistConversationImageInfo? imageInfo,
        byte[]? imageData)
    {
        lock (_gate)
        {
            if (_reminders.FirstOrDefault(item => item.Id == id) is not { } reminder)
            {
                return;
            }

            var imagePath = imageData is null ? null : WriteImage(id, occurrence, imageInfo, imageData);
            if (reminder.Payload?.ImagePath is { } oldPath && oldPath != imagePath)
            {
                DeleteImage(oldPath);
            }

            var payload = new DailyAlmanacReminderPayload(occurrence, text, language, imageInfo, imagePath);
            Replace(reminder with { Payload = payload });
        }
    }

    public void MarkDelivered(Guid id, DateTimeOffset occurrence)
    {
        lock (_gate)
        {
            if (_reminders.FirstOrDefault(item => item.Id == id) is { } reminder)
            {
                Replace(reminder with { LastDeliveredOccurrenceDate = occurrence });
            }
        }
    }

    /// <summary>
    /// The saved image file when it still exists, else the image's web address, else null.
    /// </summary>
    public Uri? ImageUri(DailyAlmanacReminderPayload payload) =>
        payload.ImagePath is { } path && File.Exists(path)
            ? new Uri(path)
            : payload.ImageInfo?.NormalizedImageUrl;

    /// <summary>
    /// Caller must hold _gate.
    /// </summary>
    private void Replace(DailyAlmanacReminder reminder) =>
        Save(_reminders.Select(item => item.Id == reminder.Id ? reminder : item).ToArray());

    /// <summary>
    /// Caller must hold _gate.
    /// </summary>
    private void Save(IReadOnlyList<DailyAlmanacReminder> reminders)
    {
        _preferences.SetJson(_key, reminders);
        _reminders = reminders;
    }

    /// <summary>
    /// Occurrences must be compared around the day a Once reminder falls on, which may be weeks
    /// away. Two Weekly reminders are compared from today, and ten days cover every pair of
    /// weekdays, including pairs that cross midnight.
    /// </summary>
    private static DateOnly AnchorDay(DailyAlmanacReminder first, DailyAlmanacReminder second, DateTimeOffset now) =>
        first.Date ?? second.Date ?? DateOnly.FromDateTime(now.DateTime);

    private IEnumerable<DateTimeOffset> Occurrences(DailyAlmanacReminder reminder, DateOnly anchor, TimeSpan offset) =>
        Enumerable.Range(-1, 10)
            .Select(dayOffset => OccurrenceDate(
                reminder,
                new DateTimeOffset(anchor.AddDays(dayOffset).ToDateTime(TimeOnly.MinValue), offset)))
            .OfType<DateTimeOffset>();

    private string? WriteImage(Guid id, DateTimeOffset occurrence, TaoistConversationImageInfo? imageInfo, byte[] imageData)
    {
        // The name carries the occurrence, so a file the host may still be showing is never
        // overwritten.
        var extension = Path.GetExtension(imageInfo?.NormalizedImageUrl?.AbsolutePath);
        var fileName = $"{id:N}-{occurrence.ToUnixTimeSeconds()}{(string.IsNullOrEmpty(extension) ? ".png" : extension)}";
        var path = Path.Combine(_imageDirectory, fileName);
        try
        {
            Directory.CreateDirectory(_imageDirectory);
            File.WriteAllBytes(path, imageData);
            return path;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void DeleteImage(string? path)
    {
        if (path is null)
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
