/*
 * Decides when to show a one-time trial-subscription notice for the signed-in device's IMEI. A
 * check either reuses a balance already cached in MembershipPurchaseAvailability or starts one
 * background fetch per IMEI. The result is handled through the UI marshaller, where it is cached
 * and passed to any presenter waiting for it. A persisted completion flag keeps the notice from
 * appearing more than once. Sign-out bumps a generation counter so that responses from the earlier
 * session are dropped.
 */
using System.Threading.Tasks;

namespace ZenDesktop.Core.Membership;

public sealed class TrialSubscriptionNotice(string imei, UserAiSubscriptionBalance balance)
{
    public string Imei { get; } = imei;
    public UserAiSubscriptionBalance Balance { get; } = balance;
}

public sealed class TrialSubscriptionNoticeCoordinator
{
    /// <summary>
    /// Only a balance with this ExpireType value produces a notice; any other value just marks the
    /// check as completed.
    /// </summary>
    private const int FreeQuotaExpireType = 1;

    private readonly IMembershipService _membership;
    private readonly TrialSubscriptionNoticeStore _store;
    private readonly MembershipPurchaseAvailability _availability;
    private readonly Func<bool> _isAuthenticated;
    private readonly Func<string?> _currentImei;
    private readonly Action<Action> _marshalToUi;
    /// <summary>
    /// Each fetch captures this value when it starts, and results that arrive after a change are
    /// ignored.
    /// </summary>
    private int _requestGeneration;
    /// <summary>
    /// Holds the IMEIs with a fetch under way, so repeated checks do not send duplicate requests.
    /// </summary>
    private readonly HashSet<string> _requestsInFlight = [];
    private readonly HashSet<string> _appEntryCheckedImeis = [];
    /// <summary>
    /// Only one presenter is kept per IMEI; a later CheckIfNeeded call replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, Action<TrialSubscriptionNotice>> _pendingPresenters = [];

    public event EventHandler<TrialSubscriptionNotice>? NoticeReady;

    public TrialSubscriptionNoticeCoordinator(
        IMembershipService membership,
        TrialSubscriptionNoticeStore store,
        Func<bool> isAuthenticated,
        Func<string?> currentImei,
        Action<Action>? marshalToUi = null,
        MembershipPurchaseAvailability? availability = null)
    {
        _membership = membership;
        _store = store;
        _isAuthenticated = isAuthenticated;
        _currentImei = currentImei;
        // Without a marshaller the action runs inline on whichever thread finished the fetch.
        _marshalToUi = marshalToUi ?? (action => action());
        _availability = availability ?? MembershipPurchaseAvailability.Shared;
    }

    public void CheckMembershipAvailabilityAfterAppEntry()
    {
        if (!_isAuthenticated() || _currentImei() is not { Length: > 0 } imei)
            return;

        // The app-entry fetch runs at most once per IMEI until ResetForSignOut clears the set.
        if (!_appEntryCheckedImeis.Add(imei))
            return;

        FetchBalanceIfNeeded(imei);
    }

    public void ResetForSignOut()
    {
        _requestGeneration++;
        _requestsInFlight.Clear();
        _appEntryCheckedImeis.Clear();
        _pendingPresenters.Clear();
        _availability.Clear();
    }

    public void CheckIfNeeded(Action<TrialSubscriptionNotice>? present)
    {
        if (!_isAuthenticated() ||
            _currentImei() is not { Length: > 0 } imei ||
            _store.IsCompleted(imei))
        {
            return;
        }

        // A cached balance completes the check right away, with no request.
        var cachedBalance = _availability.Balance(imei);
        if (cachedBalance is not null)
        {
            CompleteNoticeCheck(cachedBalance, imei, present);
            return;
        }

        if (present is not null)
            _pendingPresenters[imei] = present;

        FetchBalanceIfNeeded(imei);
    }

    private void FetchBalanceIfNeeded(string imei)
    {
        // A cached balance already settles availability; skip another request.
        if (_availability.Balance(imei) is not null || !_requestsInFlight.Add(imei))
            return;

        // The call is fire-and-forget; FetchCoreAsync handles its own failures.
        var generation = _requestGeneration;
        _ = FetchCoreAsync(imei, generation);
    }

    private async Task FetchCoreAsync(string imei, int generation)
    {
        try
        {
            var balance = await _membership
                .FetchUserAiSubscriptionBalanceAsync(imei)
                .ConfigureAwait(false);

            await MarshalAsync(() =>
            {
                // A stale generation means a sign-out happened in between, so nothing here may
                // touch the state that was reset.
                if (generation != _requestGeneration)
                    return;

                _requestsInFlight.Remove(imei);
                // If the user signed out or the IMEI changed while the request ran, the result is
                // dropped without being cached.
                if (!_isAuthenticated() || _currentImei() != imei)
                {
                    _ = _pendingPresenters.Remove(imei);
                    return;
                }

                // When there is no usable balance, nothing is cached and the presenter is dropped.
                // The in-flight slot was already freed above, so a later check can retry.
                if (!TrialSubscriptionNoticePolicy.ShouldRecordCompletion(balance) || balance is null)
                {
                    _ = _pendingPresenters.Remove(imei);
                    return;
                }

                _availability.Record(balance, imei);
                // A presenter is called only if CheckIfNeeded registered one; an app-entry fetch
                // alone only fills the cache.
                if (_pendingPresenters.Remove(imei, out var presenter))
                    CompleteNoticeCheck(balance, imei, presenter);
            }).ConfigureAwait(false);
        }
        catch
        {
            // This also runs when the action inside the try throws, because MarshalAsync passes
            // that exception back through its task.
            await MarshalAsync(() =>
            {
                if (generation != _requestGeneration)
                    return;

                _requestsInFlight.Remove(imei);
                _ = _pendingPresenters.Remove(imei);
            }).ConfigureAwait(false);
        }
    }

    private void CompleteNoticeCheck(
        UserAiSubscriptionBalance balance,
        string imei,
        Action<TrialSubscriptionNotice>? present)
    {
        if (_store.IsCompleted(imei))
            return;

        // The flag is set whatever the ExpireType, so a non-trial balance also ends all future
        // checks for this IMEI.
        _store.MarkCompleted(imei);
        if (balance.ExpireType != FreeQuotaExpireType)
            return;

        var notice = new TrialSubscriptionNotice(imei, balance);
        // The per-call presenter runs first, then every NoticeReady subscriber is told.
        present?.Invoke(notice);
        NoticeReady?.Invoke(this, notice);
    }

    private Task MarshalAsync(Action action)
    {
        // Continuations run asynchronously, so the awaiting fetch does not resume inline inside
        // SetResult on the UI thread.
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _marshalToUi(() =>
        {
            try
            {
                action();
                completion.SetResult();
            }
            catch (Exception exception)
            {
                completion.SetException(exception);
            }
        });
        return completion.Task;
    }
}
