/*
 * Stores a per-IMEI "notice completed" flag in preferences, under a key built from KeyPrefix and
 * the IMEI. A stored value of 1 means the check is done.
 */
using ZenDesktop.Core.Persistence;

namespace ZenDesktop.Core.Membership;

public sealed class TrialSubscriptionNoticeStore(PreferenceStore preferences)
{
    public const string KeyPrefix = "desktopPet.trialNotice.completed";

    public bool IsCompleted(string? imei)
    {
        var key = ImeiScopedStorage.PreferenceKey(KeyPrefix, imei);
        // When no key can be built for the IMEI, the check reads as not completed, and
        // MarkCompleted writes nothing.
        return key is not null && preferences.GetInt(key, 0) == 1;
    }

    public void MarkCompleted(string? imei)
    {
        var key = ImeiScopedStorage.PreferenceKey(KeyPrefix, imei);
        if (key is not null)
            preferences.SetInt(key, 1);
    }
}
