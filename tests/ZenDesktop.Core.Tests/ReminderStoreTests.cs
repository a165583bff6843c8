using ZenDesktop.Core.Characters;
using ZenDesktop.Core.Conversation;
using ZenDesktop.Core.Fortune;
using ZenDesktop.Core.Localization;
using ZenDesktop.Core.Persistence;
using ZenDesktop.Core.Reminder;

namespace ZenDesktop.Core.Tests;

public sealed class ReminderStoreTests : IDisposable
{
    // A Monday morning.
    private static readonly DateTimeOffset Now = new(2025, 3, 10, 9, 0, 0, TimeSpan.FromHours(8));
    /// <summary>
    /// The wall-clock date at the +08:00 offset, 10 March 2025, which is a Monday.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(Now.DateTime);

    /// <summary>
    /// Each test instance gets its own folder. Preferences and images both live in it and are
    /// removed by Dispose.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "ReminderStoreTests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, recursive: true);
        }
    }

    private DailyAlmanacReminderStore MakeStore(PetReminderContentKind kind = PetReminderContentKind.DailyAlmanac) =>
        new(new PreferenceStore(Path.Combine(_directory, "preferences.json")), kind, Path.Combine(_directory, "images"));

    private static DailyAlmanacReminderAddResult AddOnce(DailyAlmanacReminderStore store, DateOnly date, int hour, int minute) =>
        store.Add(DailyAlmanacReminderScheduleKind.Once, date, new TimeOnly(hour, minute), [], now: Now);

    private static DailyAlmanacReminderAddResult AddWeekly(DailyAlmanacReminderStore store, int hour, int minute, params DayOfWeek[] days) =>
        store.Add(DailyAlmanacReminderScheduleKind.Weekly, default, new TimeOnly(hour, minute), days, now: Now);

    /// <summary>
    /// The first call is refused for having no days, though 9:05 would also be too soon. So repeat
    /// days are checked before lead time.
    /// </summary>
    [Fact]
    public void AddChecksRepeatDaysThenLeadTimeThenSpacing()
    {
        var store = MakeStore();

        Assert.Equal(DailyAlmanacReminderAddResult.MissingRepeatDays, AddWeekly(store, 9, 5));
        Assert.Equal(DailyAlmanacReminderAddResult.TooSoon, AddOnce(store, Today, 9, 19));
        // A one-off in the past counts as too soon; there is no separate result for it.
        Assert.Equal(DailyAlmanacReminderAddResult.TooSoon, AddOnce(store, Today.AddDays(-1), 12, 0));
        // The Monday occurrence is today at 9:10, only 10 minutes ahead, so the whole weekly
        // reminder is refused.
        Assert.Equal(DailyAlmanacReminderAddResult.TooSoon, AddWeekly(store, 9, 10, DayOfWeek.Monday, DayOfWeek.Friday));
        // Today's 8:50 has already passed, so the next Monday is a week away and the lead time
        // holds.
        Assert.Equal(DailyAlmanacReminderAddResult.Added, AddWeekly(store, 8, 50, DayOfWeek.Monday));
        Assert.Equal(DailyAlmanacReminderAddResult.Added, AddOnce(store, Today, 10, 0));
        // 10:19 is 19 minutes after the 10:00 reminder and is refused. 10:20 below, exactly 20
        // minutes after, is added.
        Assert.Equal(DailyAlmanacReminderAddResult.ConflictsWithExistingReminder, AddOnce(store, Today, 10, 19));
        // A weekly Monday 9:45 clashes with today's one-off at 10:00, so spacing applies between
        // kinds too.
        Assert.Equal(DailyAlmanacReminderAddResult.ConflictsWithExistingReminder, AddWeekly(store, 9, 45, DayOfWeek.Monday));
        Assert.Equal(DailyAlmanacReminderAddResult.Added, AddOnce(store, Today, 10, 20));
        // Refused additions leave nothing behind: what remains is the weekly 8:50 and the one-offs
        // at 10:00 and 10:20.
        Assert.Equal(3, store.Reminders.Count);
    }

    [Fact]
    public void SpacingHoldsAcrossMidnightAndForDistantDates()
    {
        var store = MakeStore();
        Assert.Equal(DailyAlmanacReminderAddResult.Added, AddWeekly(store, 23, 55, DayOfWeek.Saturday));
        Assert.Equal(DailyAlmanacReminderAddResult.Added, AddOnce(store, Today.AddDays(40), 12, 0));

        // Sunday 0:10 is 15 minutes after Saturday 23:55, so spacing runs over midnight.
        Assert.Equal(DailyAlmanacReminderAddResult.ConflictsWithExistingReminder, AddWeekly(store, 0, 10, DayOfWeek.Sunday));
        // 16 March 2025 is this week's Sunday, so 0:05 falls 10 minutes after the Saturday 23:55
        // reminder.
        Assert.Equal(DailyAlmanacReminderAddResult.ConflictsWithExistingReminder, AddOnce(store, new DateOnly(2025, 3, 16), 0, 5));
        // Repeating every day includes the date 40 days out, where 12:10 is 10 minutes after the
        // one-off at 12:00.
        Assert.Equal(DailyAlmanacReminderAddResult.ConflictsWithExistingReminder, AddWeekly(store, 12, 10, Enum.GetValues<DayOfWeek>()));
        // Exactly 20 minutes after Saturday 23:55 is allowed.
        Assert.Equal(DailyAlmanacReminderAddResult.Added, AddWeekly(store, 0, 15, DayOfWeek.Sunday));
    }

    [Fact]
    public void OccurrencesFallOnTheDateOrRepeatDaysOnly()
    {
        var store = MakeStore();
        AddOnce(store, Today.AddDays(1), 8, 0);
        AddWeekly(store, 20, 30, DayOfWeek.Monday, DayOfWeek.Wednesday);
        // Reminders keep the order they were added in.
        var once = store.Reminders[0];
        var weekly = store.Reminders[1];

        // OccurrenceDate answers only for the day of the given moment. It returns null on any
        // other day rather than the next occurrence.
        Assert.Null(store.OccurrenceDate(once, Now));
        Assert.Equal(new DateTimeOffset(2025, 3, 11, 8, 0, 0, Now.Offset), store.OccurrenceDate(once, Now.AddDays(1)));
        Assert.Equal(new DateTimeOffset(2025, 3, 10, 20, 30, 0, Now.Offset), store.OccurrenceDate(weekly, Now));
        Assert.Null(store.OccurrenceDate(weekly, Now.AddDays(1)));
        // 12 March is a Wednesday; Tuesday 11 March gave null above.
        Assert.Equal(new DateTimeOffset(2025, 3, 12, 20, 30, 0, Now.Offset), store.OccurrenceDate(weekly, Now.AddDays(2)));
    }

    [Fact]
    public void PayloadAndDeliveryOutliveTheStore()
    {
        var request = new DailyFortuneRequest(
            DailyFortuneGender.Female,
            new DateTime(1990, 1, 2),
            new TimeSpan(12, 30, 0),
            new HashSet<string> { "love", "wealth" },
            ["exams"]);
        var store = MakeStore(PetReminderContentKind.DailyFortune);
        store.Add(DailyAlmanacReminderScheduleKind.Once, Today, new TimeOnly(12, 0), [], request, Now);
        var id = store.Reminders[0].Id;
        var occurrence = store.OccurrenceDate(store.Reminders[0], Now)!.Value;
        var imageInfo = new TaoistConversationImageInfo { ImageUrl = "https://example.com/a.jpg", ImageSize = "10x20" };
        store.SavePayload(id, occurrence, "Good day", AppLanguage.English, imageInfo, [1, 2, 3]);
        store.MarkDelivered(id, occurrence);

        // A new store over the same files reads back what the first one saved.
        var reloaded = MakeStore(PetReminderContentKind.DailyFortune).Reminders.Single();
        var payload = reloaded.Payload!;
        Assert.True(store.IsSameOccurrence(reloaded.LastDeliveredOccurrenceDate, occurrence));
        // The payload keeps its occurrence in UTC form.
        Assert.True(store.IsSameOccurrence(payload.OccurrenceDate, occurrence.ToUniversalTime()));
        Assert.Equal(("Good day", AppLanguage.English), (payload.Text, payload.Language));
        Assert.Equal(imageInfo.ImageUrl, payload.ImageInfo!.ImageUrl);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(store.ImageUri(payload)!.LocalPath));
        // Topic ids come back from a set whose order is not kept, so they are sorted before
        // comparing.
        Assert.Equal(["love", "wealth"], reloaded.FortuneRequest!.TopicIds.Order());
        Assert.Equal(PetReminderContentKind.DailyFortune, reloaded.ContentKind);

        store.Remove(id);
        Assert.Empty(MakeStore(PetReminderContentKind.DailyFortune).Reminders);
        // Once the reminder is removed, the payload's image falls back to the normalized remote
        // URL.
        Assert.Equal(imageInfo.NormalizedImageUrl, store.ImageUri(payload));
    }

    /// <summary>
    /// Only a think block that opens the text, after any leading whitespace, is stripped. One that
    /// is never closed leaves nothing, and one later in the text is kept.
    /// </summary>
    [Theory]
    [InlineData("  Plain text \n", "Plain text")]
    [InlineData("<think>weighing the stars</think>\n\nToday is calm.", "Today is calm.")]
    [InlineData(" <think>never finished", "")]
    [InlineData("Answer <think>kept</think>", "Answer <think>kept</think>")]
    public void RemovingThinkingPrefaceKeepsOnlyTheReply(string text, string expected) =>
        Assert.Equal(expected, DailyAlmanacReminderText.RemovingThinkingPreface(text));

    [Fact]
    public async Task TheSchedulerRetriesAFailedPrefetchDeliversTheUnavailableTextOnlyOnceDueAndNothingAfterStop()
    {
        var localization = new LocalizationService(AppLanguage.English);
        var plugin = PetCharacterPluginRegistry.Get(PetCharacter.EasternSage);
        var delivered = new List<string>();
        // The scheduler's clock reads this variable, so the test moves time by assigning to it.
        DateTimeOffset now = default;
        (DailyAlmanacReminderScheduler Scheduler, DateTimeOffset Occurrence) Start(ScriptedFetcher fetcher, DateOnly date)
        {
            // All stores share one preferences file, so reminders pile up across the three cases.
            // Each case uses a later date so its 9:30 does not clash, and takes the last reminder.
            var store = MakeStore();
            Assert.Equal(DailyAlmanacReminderAddResult.Added, AddOnce(store, date, 9, 30));
            // Now is shifted by the day difference so OccurrenceDate is asked about the reminder's
            // own day.
            var occurrence = store.OccurrenceDate(store.Reminders[^1], Now.AddDays(date.DayNumber - Today.DayNumber))!.Value;
            var scheduler = new DailyAlmanacReminderScheduler(store, localization, plugin, fetcher: fetcher, now: () => now);
            scheduler.Delivered += (_, delivery) => delivered.Add(delivery.Text);
            return (scheduler, occurrence);
        }

        // Failed in the prefetch window: fetched again after the retry interval.
        var fetcher = new ScriptedFetcher(null, "Today's almanac");
        var (scheduler, occurrence) = Start(fetcher, Today);
        now = occurrence - TimeSpan.FromMinutes(8);
        scheduler.Process(now);
        await Eventually.TrueAsync(() =>
        {
            // The failed fetch ends asynchronously, so Process is repeated, past the retry
            // interval, until the second fetch starts.
            scheduler.Process(now + DailyAlmanacReminderScheduler.RetryInterval);
            return fetcher.Fetches == 2;
        });
        now = occurrence;
        await Eventually.TrueAsync(() =>
        {
            scheduler.Process(now);
            return delivered.Count == 1;
        });
        Assert.Equal("Today's almanac", delivered[0]);

        // Failed once due: no retry fits, so the unavailable text is delivered.
        (scheduler, occurrence) = Start(new ScriptedFetcher(null, "Too late"), Today.AddDays(1));
        now = occurrence + TimeSpan.FromMinutes(1);
        scheduler.Process(now);
        await Eventually.TrueAsync(() => delivered.Count == 2);
        Assert.Equal(localization[plugin.DailyAlmanacReminderUnavailableKey], delivered[1]);

        // Stopped while a fetch runs: the socket closing under it is no failure to deliver.
        fetcher = new ScriptedFetcher(ScriptedFetcher.Held);
        (scheduler, occurrence) = Start(fetcher, Today.AddDays(2));
        now = occurrence + TimeSpan.FromMinutes(1);
        scheduler.Process(now);
        await Eventually.TrueAsync(() => fetcher.Fetches == 1);
        scheduler.Stop();
        // This outlasts the 200 ms CancelAsync waits after failing the held fetch, so any delivery
        // set off by that failure would already have arrived.
        await Task.Delay(300);
        Assert.Equal(2, delivered.Count);
    }

    /// <summary>
    /// Answers fetches in turn: a text, null for a failed fetch, or Held for one that waits until
    /// CancelAsync closes its socket.
    /// </summary>
    private sealed class ScriptedFetcher(params string?[] script) : IDailyAlmanacReminderFetching
    {
        public const string Held = "held";
        /// <summary>
        /// Continuations run asynchronously, so failing the held task does not run the fetch's
        /// awaiters inside CancelAsync.
        /// </summary>
        private readonly TaskCompletionSource<DailyAlmanacReminderFetchResult> _held = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int _fetches;

        /// <summary>
        /// Fetches run off the test thread, which polls this count.
        /// </summary>
        public int Fetches => Volatile.Read(ref _fetches);

        public Task<DailyAlmanacReminderFetchResult> FetchAsync(
            string prompt, TaoistConversationImageKind imageKind, CancellationToken cancellationToken = default) =>
            script[Interlocked.Increment(ref _fetches) - 1] switch
            {
                Held => _held.Task,
                null => Task.FromException<DailyAlmanacReminderFetchResult>(new HttpRequestException("offline")),
                var text => Task.FromResult(new DailyAlmanacReminderFetchResult(text, null, null)),
            };

        public async Task CancelAsync()
        {
            // TrySet keeps a second CancelAsync from throwing.
            _held.TrySetException(new IOException("The socket was closed."));
            // Closing the socket takes a moment after the fetch has seen it go.
            await Task.Delay(200);
        }
    }
}
