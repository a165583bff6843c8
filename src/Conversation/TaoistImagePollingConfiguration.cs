/*
 * Polling timing: first check after one second, then every two seconds, giving up after thirty
 * minutes.
 */
namespace ZenDesktop.Core.Conversation
{
    public sealed record TaoistImagePollingConfiguration(
        TimeSpan InitialDelay,
        TimeSpan PollInterval,
        TimeSpan Timeout)
    {
        public static TaoistImagePollingConfiguration Production { get; } = new(
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(2),
            TimeSpan.FromMinutes(30));
    }
}
