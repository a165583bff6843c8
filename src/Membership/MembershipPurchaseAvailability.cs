/*
 * Keeps a process-wide cache of the last subscription balance recorded for each normalized IMEI.
 * An IMEI counts as available once a balance has been recorded for it. Both collections are read
 * and written under one lock, so they stay in step, and Clear empties both, for example at
 * sign-out.
 */
using ZenDesktop.Core.Persistence;

namespace ZenDesktop.Core.Membership;

public sealed class MembershipPurchaseAvailability
{
    public static MembershipPurchaseAvailability Shared { get; } = new();

    private readonly object _gate = new();
    private readonly HashSet<string> _availableImeis = [];
    private readonly Dictionary<string, UserAiSubscriptionBalance> _balancesByImei = [];

    public bool IsAvailable(string? imei)
    {
        // An IMEI that does not normalize can never be available, and it is never recorded either.
        var normalized = ImeiScopedStorage.NormalizedImei(imei);
        if (normalized is null)
            return false;

        lock (_gate)
            return _availableImeis.Contains(normalized);
    }

    public UserAiSubscriptionBalance? Balance(string? imei)
    {
        var normalized = ImeiScopedStorage.NormalizedImei(imei);
        if (normalized is null)
            return null;

        lock (_gate)
        {
            return _balancesByImei.GetValueOrDefault(normalized);
        }
    }

    public void Record(UserAiSubscriptionBalance balance, string? imei)
    {
        var normalized = ImeiScopedStorage.NormalizedImei(imei);
        if (normalized is null)
            return;

        lock (_gate)
        {
            // A later record for the same IMEI overwrites the earlier balance, and the IMEI is
            // added to the set at the same time, so IsAvailable and Balance agree.
            _balancesByImei[normalized] = balance;
            _availableImeis.Add(normalized);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _balancesByImei.Clear();
            _availableImeis.Clear();
        }
    }
}
