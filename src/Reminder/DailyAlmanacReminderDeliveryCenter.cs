using System.Diagnostics.CodeAnalysis;

namespace ZenDesktop.Core.Reminder;

/// <summary>
/// Holds delivered reminders until the host shows them, one at a time and in order. The same
/// reminder and occurrence is queued only once.
/// </summary>
public sealed class DailyAlmanacReminderDeliveryCenter
{
    private readonly object _gate = new();
    private readonly Queue<DailyAlmanacReminderDelivery> _pending = new();
    private readonly HashSet<(Guid ReminderId, DateTimeOffset OccurrenceDate)> _seen = new();

    /// <summary>
    /// Raised after a delivery joins the queue, on the thread that enqueued it. The host takes it
    /// with TryDequeue.
    /// </summary>
    public event EventHandler? Enqueued;

    public void Enqueue(DailyAlmanacReminderDelivery delivery)
    {
        lock (_gate)
        {
            if (!_seen.Add((delivery.ReminderId, delivery.OccurrenceDate)))
            {
                return;
            }

            _pending.Enqueue(delivery);
        }

        Enqueued?.Invoke(this, EventArgs.Empty);
    }

    public bool TryDequeue([NotNullWhen(true)] out DailyAlmanacReminderDelivery? delivery)
    {
        lock (_gate)
        {
            return _pending.TryDequeue(out delivery);
        }
    }
}
