/*
 * Runs the almanac reminders and, if given, the fortune reminders on a schedule. A loop passes the
 * time to Process every 15 seconds through _marshalToUi. For each occurrence near the current day,
 * the scheduler starts a background fetch of generated content up to ten minutes before the
 * occurrence. It then delivers the saved payload at the occurrence, or up to ten minutes later.
 * Fetches and delivery timers are tracked per reminder id in dictionaries guarded by _gate.
 * Whichever party removes an entry (the finishing task, a replacement or Stop) cancels and
 * disposes its token. Results and failures are written back to the store through _marshalToUi, and
 * then ScheduleDelivery runs. When occurrences overlap, only one reminder acts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZenDesktop.Core.Characters;
using ZenDesktop.Core.Conversation;
using ZenDesktop.Core.Fortune;
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Reminder;

public sealed class DailyAlmanacReminderScheduler
{
    /// <summary>
    /// ProcessReminder acts only while the current time is within this long before an occurrence,
    /// which is when fetching may begin.
    /// </summary>
    public static readonly TimeSpan PrefetchLeadTime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// After this long past an occurrence, ScheduleDelivery returns without delivering.
    /// </summary>
    public static readonly TimeSpan DeliveryGracePeriod = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Wait after a failed fetch before trying again, used only while the retry time is still
    /// before the occurrence.
    /// </summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Appended, after a space, to every prompt sent to the fetcher.
    /// </summary>
    public const string TaoistImageCommandSuffix = "#GEN_IMG_CMD#";

    private readonly DailyAlmanacReminderStore _almanacStore;
    private readonly DailyAlmanacReminderStore? _fortuneStore;
    private readonly IDailyAlmanacReminderFetching _fetcher;
    private readonly LocalizationService _localization;
    private readonly IPetCharacterPlugin _plugin;
    private readonly DailyAlmanacReminderDeliveryCenter? _deliveryCenter;
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<Action> _marshalToUi;
    /// <summary>
    /// Guards _loopCts and the three dictionaries, which are used by the loop, the fetch and delay
    /// tasks, and Stop.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// At most one in-flight fetch per reminder id; an entry here blocks a second fetch for that
    /// reminder.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> _fetchTasks = new();
    private readonly Dictionary<Guid, CancellationTokenSource> _deliveryTasks = new();
    /// <summary>
    /// Earliest time a failed reminder may be fetched again; a missing entry reads as
    /// DateTimeOffset.MinValue, so the reminder may be fetched at once.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> _nextRetryDates = new();
    private CancellationTokenSource? _loopCts;

    public event EventHandler<DailyAlmanacReminderDelivery>? Delivered;

    public DailyAlmanacReminderScheduler(
        DailyAlmanacReminderStore store,
        LocalizationService localization,
        IPetCharacterPlugin plugin,
        DailyAlmanacReminderStore? fortuneStore = null,
        IDailyAlmanacReminderFetching? fetcher = null,
        DailyAlmanacReminderDeliveryCenter? deliveryCenter = null,
        Func<DateTimeOffset>? now = null,
        Action<Action>? marshalToUi = null)
    {
        _almanacStore = store;
        _fortuneStore = fortuneStore;
        _localization = localization;
        _plugin = plugin;
        // The fetcher is optional in the signature but required; null throws. Without a clock the
        // local time is used, and without a marshaller actions run inline.
        _fetcher = fetcher ?? throw new ArgumentNullException(nameof(fetcher));
        _deliveryCenter = deliveryCenter;
        _now = now ?? (() => DateTimeOffset.Now);
        _marshalToUi = marshalToUi ?? (action => action());
    }

    /// <summary>
    /// A second call while running returns early. The loop calls Process at once and then every 15
    /// seconds; cancelling the token during the delay ends the loop.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_loopCts != null)
            {
                return;
            }

            _loopCts = new CancellationTokenSource();
            var token = _loopCts.Token;
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    _marshalToUi(() => Process(_now()));
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(15), token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }, token);
        }
    }

    public void Stop()
    {
        List<CancellationTokenSource> fetchTokens;
        List<CancellationTokenSource> deliveryTokens;
        // Snapshots and clears the dictionaries under the lock, so finishing tasks find no entry
        // of theirs and leave disposal to Stop. Clearing retry dates lets a later Start fetch
        // failed reminders immediately.
        lock (_gate)
        {
            _loopCts?.Cancel();
            _loopCts = null;
            fetchTokens = _fetchTasks.Values.ToList();
            deliveryTokens = _deliveryTasks.Values.ToList();
            _fetchTasks.Clear();
            _deliveryTasks.Clear();
            _nextRetryDates.Clear();
        }

        // Delivery timers are cancelled synchronously. Fetch tokens are cancelled off the calling
        // thread before the fetcher's own cancellation, so a fetch it aborts is already known as
        // cancelled, and are released once that completes. The tokens taken here are Stop's to
        // release; the tasks leave them alone.
        foreach (var token in deliveryTokens)
        {
            token.Cancel();
            token.Dispose();
        }

        _ = Task.Run(async () =>
        {
            foreach (var token in fetchTokens)
            {
                token.Cancel();
            }
            await _fetcher.CancelAsync().ConfigureAwait(false);
            foreach (var token in fetchTokens)
            {
                token.Dispose();
            }
        });
    }

    /// <summary>
    /// Both stores are processed against the same timestamp, the almanac store first.
    /// </summary>
    public void Process(DateTimeOffset currentDate)
    {
        ProcessStore(_almanacStore, currentDate);
        if (_fortuneStore is not null)
        {
            ProcessStore(_fortuneStore, currentDate);
        }
    }

    private void ProcessStore(DailyAlmanacReminderStore store, DateTimeOffset currentDate)
    {
        foreach (var reminder in store.Reminders.ToArray())
        {
            // Yesterday, today and tomorrow are checked because an occurrence from a neighbouring
            // day can still fall in the window. For example, an occurrence at 00:05 is already in
            // its prefetch window at 23:55 the day before.
            for (var dayOffset = -1; dayOffset <= 1; dayOffset++)
            {
                var localDay = currentDate.AddDays(dayOffset);
                if (store.OccurrenceDate(reminder, localDay) is not { } occurrence)
                {
                    continue;
                }

                ProcessReminder(store, reminder, occurrence, currentDate);
            }
        }
    }

    private void ProcessReminder(
        DailyAlmanacReminderStore store,
        DailyAlmanacReminder reminder,
        DateTimeOffset occurrence,
        DateTimeOffset currentDate)
    {
        // Example: for an occurrence at 08:00, the reminder is active from 07:50 through 08:10
        // inclusive.
        var prefetchStart = occurrence - PrefetchLeadTime;
        var deliveryEnd = occurrence + DeliveryGracePeriod;
        if (currentDate < prefetchStart || currentDate > deliveryEnd)
        {
            return;
        }

        // Among reminders whose occurrences overlap, only the winner fetches or delivers.
        if (!IsWinningOverlappingReminder(store, reminder, occurrence))
        {
            return;
        }

        // A payload saved for an earlier occurrence does not count, so it is fetched anew.
        var hasPayload = reminder.Payload is { } payload
            && store.IsSameOccurrence(payload.OccurrenceDate, occurrence);

        lock (_gate)
        {
            // The checks and BeginFetch's registration happen under one lock, so two passes cannot
            // start two fetches for the same reminder.
            if (!hasPayload
                && !_fetchTasks.ContainsKey(reminder.Id)
                && currentDate >= _nextRetryDates.GetValueOrDefault(reminder.Id, DateTimeOffset.MinValue))
            {
                BeginFetch(store, reminder, occurrence);
            }
        }

        // Called on every 15-second pass; once a timer exists or the occurrence is delivered, the
        // call does nothing further.
        if (hasPayload)
        {
            ScheduleDelivery(store, reminder.Id, occurrence);
        }
    }

    private void BeginFetch(
        DailyAlmanacReminderStore store,
        DailyAlmanacReminder reminder,
        DateTimeOffset occurrence)
    {
        var language = _localization.CurrentLanguage;
        // A fortune reminder needs a FortuneRequest, and other content kinds yield null. A null
        // prompt returns without setting a retry date, so the reminder is tried again on each
        // pass.
        var basePrompt = reminder.ContentKind switch
        {
            PetReminderContentKind.DailyAlmanac => _localization.Text(
                _plugin.DailyAlmanacReminderPromptKey,
                language),
            PetReminderContentKind.DailyFortune when reminder.FortuneRequest is { } fortuneRequest => fortuneRequest
                .Prompt(_localization, language),
            _ => null
        };

        if (basePrompt is null)
        {
            return;
        }

        var imagePrompt = basePrompt + " " + TaoistImageCommandSuffix;
        var imageKind = PetReminderContentKinds.ImageKind(reminder.ContentKind);
        var cts = new CancellationTokenSource();
        // Registered while the caller holds _gate and before the task starts, so the next pass
        // already sees the fetch in flight.
        _fetchTasks[reminder.Id] = cts;
        // If Stop cancels the token before the task starts, the delegate does not run; Stop has
        // already removed the entry and releases the token.
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await _fetcher.FetchAsync(imagePrompt, imageKind, cts.Token)
                    .ConfigureAwait(false);
                // A fetch that Stop cancelled may still hand back what it had; it is dropped.
                if (cts.IsCancellationRequested)
                {
                    return;
                }

                // The store write, retry clearing and scheduling run through _marshalToUi.
                // ScheduleDelivery then either delivers at once or sets a timer.
                _marshalToUi(() =>
                {
                    store.SavePayload(
                        reminder.Id,
                        occurrence,
                        result.Text,
                        language,
                        result.ImageInfo,
                        result.ImageData);

                    lock (_gate)
                    {
                        _nextRetryDates.Remove(reminder.Id);
                    }

                    ScheduleDelivery(store, reminder.Id, occurrence);
                });
            }
            catch (Exception) when (cts.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                // Reached only by failures other than cancellation; cancelled fetches are
                // swallowed with no retry and no unavailable text. The message uses the language
                // captured when the fetch began.
                var message = _localization.Text(_plugin.DailyAlmanacReminderUnavailableKey, language);
                _marshalToUi(() =>
                {
                    // A failure is fetched again after RetryInterval while that is still before the
                    // occurrence; only then is the unavailable text saved and delivered.
                    var retryDate = _now() + RetryInterval;
                    // Example: with an occurrence at 08:00, a failure at 07:59:30 gives a retry at
                    // 08:00:30, which is not before the occurrence. The unavailable text is then
                    // saved and delivered immediately.
                    if (retryDate < occurrence)
                    {
                        lock (_gate)
                        {
                            _nextRetryDates[reminder.Id] = retryDate;
                        }
                        return;
                    }
                    store.SavePayload(reminder.Id, occurrence, message, language, imageInfo: null, imageData: null);
                    lock (_gate)
                    {
                        _nextRetryDates.Remove(reminder.Id);
                    }
                    ScheduleDelivery(store, reminder.Id, occurrence);
                });
            }
            finally
            {
                lock (_gate)
                {
                    // Removes the entry only if it is still this fetch's token, so a finishing
                    // fetch cannot drop a newer one registered for the same reminder. A token that
                    // Stop took is released by Stop.
                    if (_fetchTasks.TryGetValue(reminder.Id, out var current)
                        && ReferenceEquals(current, cts))
                    {
                        _fetchTasks.Remove(reminder.Id);
                        cts.Dispose();
                    }
                }
            }
        }, cts.Token);
    }

    /// <summary>
    /// Returns if the grace period has passed, delivers immediately if the occurrence has arrived,
    /// and otherwise starts one delay timer per reminder.
    /// </summary>
    private void ScheduleDelivery(DailyAlmanacReminderStore store, Guid reminderId, DateTimeOffset occurrence)
    {
        var now = _now();
        var deliveryEnd = occurrence + DeliveryGracePeriod;
        if (now > deliveryEnd)
        {
            return;
        }

        // Once the occurrence has arrived, a pending timer is no longer needed, so it is cancelled
        // and released here before delivering directly.
        if (now >= occurrence)
        {
            lock (_gate)
            {
                if (_deliveryTasks.Remove(reminderId, out var staleToken))
                {
                    staleToken.Cancel();
                    staleToken.Dispose();
                }
            }

            DeliverIfNeeded(store, reminderId, occurrence);
            return;
        }

        lock (_gate)
        {
            // An existing timer is kept, so repeated passes before the occurrence do not stack
            // timers.
            if (_deliveryTasks.ContainsKey(reminderId))
            {
                return;
            }

            // Example: at 07:52 with an occurrence at 08:00, the delay is 8 minutes.
            var delay = occurrence - now;
            var cts = new CancellationTokenSource();
            _deliveryTasks[reminderId] = cts;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delay, cts.Token).ConfigureAwait(false);
                    // DeliverIfNeeded re-checks everything when the timer fires, because the
                    // reminder or its payload may have changed during the delay.
                    _marshalToUi(() => DeliverIfNeeded(store, reminderId, occurrence));
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    lock (_gate)
                    {
                        // Same ownership check as for fetches, so a replaced timer does not remove
                        // its successor, and a token taken by Stop or a replacement is released
                        // there.
                        if (_deliveryTasks.TryGetValue(reminderId, out var current)
                            && ReferenceEquals(current, cts))
                        {
                            _deliveryTasks.Remove(reminderId);
                            cts.Dispose();
                        }
                    }
                }
            }, cts.Token);
        }
    }

    /// <summary>
    /// Returns for a removed reminder, a losing overlap or an occurrence already marked delivered.
    /// Because of these checks, calls from both the timer and the loop deliver at most once. A
    /// payload for this exact occurrence is also required.
    /// </summary>
    private void DeliverIfNeeded(DailyAlmanacReminderStore store, Guid reminderId, DateTimeOffset occurrence)
    {
        var reminder = store.Reminders.FirstOrDefault(item => item.Id == reminderId);
        if (reminder is null
            || !IsWinningOverlappingReminder(store, reminder, occurrence)
            || store.IsSameOccurrence(reminder.LastDeliveredOccurrenceDate, occurrence))
        {
            return;
        }

        if (reminder.Payload is not { } payload
            || !store.IsSameOccurrence(payload.OccurrenceDate, occurrence))
        {
            return;
        }

        // Marked before the delivery is enqueued and the event raised.
        store.MarkDelivered(reminderId, occurrence);
        var delivery = new DailyAlmanacReminderDelivery(
            reminderId,
            occurrence,
            DailyAlmanacReminderText.RemovingThinkingPreface(payload.Text),
            store.ImageUri(payload),
            reminder.ContentKind);
        _deliveryCenter?.Enqueue(delivery);
        Delivered?.Invoke(this, delivery);
    }

    /// <summary>
    /// Collects occurrences of every reminder in the store, including this one, that fall within
    /// MinimumLeadTime of this occurrence, checking three days around it. The earliest CreatedAt
    /// wins, with ties broken by Id. The result is true only if the winner is this reminder at this
    /// same occurrence.
    /// </summary>
    private bool IsWinningOverlappingReminder(
        DailyAlmanacReminderStore store,
        DailyAlmanacReminder reminder,
        DateTimeOffset occurrence)
    {
        var nearby = new List<(DailyAlmanacReminder Reminder, DateTimeOffset Occurrence)>();
        foreach (var item in store.Reminders)
        {
            for (var dayOffset = -1; dayOffset <= 1; dayOffset++)
            {
                var localDay = occurrence.AddDays(dayOffset);
                if (store.OccurrenceDate(item, localDay) is not { } itemOccurrence)
                {
                    continue;
                }

                // The comparison is strict, so occurrences exactly MinimumLeadTime apart do not
                // overlap.
                if (Math.Abs((itemOccurrence - occurrence).TotalSeconds)
                    < DailyAlmanacReminderStore.MinimumLeadTime.TotalSeconds)
                {
                    nearby.Add((item, itemOccurrence));
                }
            }
        }

        // Empty when the store yields no occurrence near this one, including this reminder's own,
        // and then the reminder is allowed to act.
        if (nearby.Count == 0)
        {
            return true;
        }

        var winner = nearby
            .OrderBy(item => item.Reminder.CreatedAt)
            .ThenBy(item => item.Reminder.Id)
            .First();
        return winner.Reminder.Id == reminder.Id
            && store.IsSameOccurrence(winner.Occurrence, occurrence);
    }
}
