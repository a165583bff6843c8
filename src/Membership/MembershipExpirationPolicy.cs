/*
 * Decides whether a balance has lapsed: a null balance counts as active, while status zero or an
 * unreadable expiry time counts as expired.
 */
namespace ZenDesktop.Core.Membership;

public static class MembershipExpirationPolicy
{
    private const int ExpiredStatus = 0;
    public static bool IsExpired(UserAiSubscriptionBalance? balance, DateTimeOffset? now = null)
    {
        if (balance is null) return false;
        if (balance.Status == ExpiredStatus) return true;
        var parsed = BeijingSubscriptionTime.Date(balance.ExpireTime);
        if (parsed is null) return true;
        // An expiry equal to now already counts as expired.
        return parsed.Value <= (now ?? DateTimeOffset.Now);
    }
}
