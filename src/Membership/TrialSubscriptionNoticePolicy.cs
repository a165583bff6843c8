/*
 * Decides whether a fetched balance may be cached and end the notice check; any non-null balance
 * qualifies.
 */
namespace ZenDesktop.Core.Membership;

public static class TrialSubscriptionNoticePolicy
{
    public static bool ShouldRecordCompletion(UserAiSubscriptionBalance? balance)
    {
        return balance is not null;
    }
}
