/*
 * Runs membership flows against a signed-in account: the trial balance and yearly package,
 * redeeming a code, recharges, buying a year through a browser page that is paid later, and the
 * trial notice for each device. UiThread lets the purchase test check which thread each Changed
 * event arrives on.
 */
using System.Collections.Concurrent;
using ZenDesktop.Core.Localization;
using ZenDesktop.Core.Membership;
using ZenDesktop.Core.Persistence;

namespace ZenDesktop.Core.Tests;

[Collection("stand-in")]
public sealed class MembershipTests(StandIn standIn)
{
    /// <summary>
    /// Builds and loads a store; the default browser callback reports the page as opened, and a
    /// null marshal callback is passed through unchanged.
    /// </summary>
    private static async Task<MembershipInformationStore> LoadedStore(
        SignedIn account, Func<Uri, bool>? browser = null, Action<Action>? marshalToUi = null)
    {
        var store = new MembershipInformationStore(
            account.Manager, browser ?? (_ => true), marshalToUi, new MembershipPurchaseAvailability());
        store.Load(account.Imei);
        await Eventually.TrueAsync(() => !store.IsLoading);
        Assert.False(store.HasLoadError);
        return store;
    }

    private static DateTimeOffset Expiry(MembershipInformationStore store) =>
        BeijingSubscriptionTime.Date(store.Balance?.ExpireTime) ?? throw new InvalidOperationException("No expiry.");

    [Fact]
    public async Task LoadsTheTrialRedeemsACodeOnceAndListsTheRecharge()
    {
        var account = await standIn.SignInAsync();
        var store = await LoadedStore(account);
        Assert.Equal((1, 1), (store.Balance!.ExpireType, store.Balance.Status));
        var trialEnd = Expiry(store);
        // A fresh trial ends just under seven days after loading.
        Assert.InRange(trialEnd - DateTimeOffset.Now, TimeSpan.FromDays(6.9), TimeSpan.FromDays(7));
        Assert.False(MembershipExpirationPolicy.IsExpired(store.Balance));
        Assert.Equal("¥199.00", store.YearlyPackage?.Yearly?.DisplayPrice);

        var code = await standIn.NewRedemptionCodeAsync();
        // The spaces around the code are trimmed before it is redeemed.
        Assert.True(await store.RedeemMembershipCodeAsync($" {code} ", account.Imei));
        Assert.Equal(L10nKey.MembershipRedeemSuccessMessage, store.PurchaseNotice?.MessageKey);
        // The code adds thirty days to the trial's end, not to the present time, and changes the
        // expire type to 2.
        Assert.Equal((2, TimeSpan.FromDays(30)), (store.Balance!.ExpireType, Expiry(store) - trialEnd));

        // A second use of the same code fails and sets the used-code notice.
        Assert.False(await store.RedeemMembershipCodeAsync(code, account.Imei));
        Assert.Equal(L10nKey.MembershipRedeemUsedCode, store.PurchaseNotice?.MessageKey);

        store.LoadRechargeInfo(account.Imei);
        await Eventually.TrueAsync(() => !store.IsLoadingRechargeInfo);
        var record = Assert.Single(store.RechargeInfo!.RechargeRecords);
        Assert.Equal(store.Balance!.ExpireTime, record.ExpireTime);
    }

    [Fact]
    public async Task APurchaseWaitsForPaymentUntilTheOrderIsPaidThenCreditsAYear()
    {
        var account = await standIn.SignInAsync();
        var opened = new List<Uri>();
        using var ui = new UiThread();
        var store = await LoadedStore(account, url =>
        {
            opened.Add(url);
            return true;
        }, ui.Post);
        var before = Expiry(store);

        store.PurchaseAnnualMembership(account.Imei);
        await Eventually.TrueAsync(() => store.PurchasePhase == MembershipPurchasePhase.AwaitingBrowserPayment);
        var page = Assert.Single(opened);
        // Only the scheme and host are compared, so this checks that the page is served by the API
        // under test.
        Assert.Equal(standIn.ApiBaseUrl, page.GetLeftPart(UriPartial.Authority));
        // The status is polled every second; unpaid answers keep the purchase waiting.
        await Task.Delay(1500);
        Assert.Equal(MembershipPurchasePhase.AwaitingBrowserPayment, store.PurchasePhase);
        // While payment is pending, the store asks for a warning before closing.
        Assert.True(store.ShouldWarnBeforeClosing);

        // The store reloads right after crediting, so the credited balance is caught as it lands;
        // every change, the reload's too, is announced on the UI thread.
        UserAiSubscriptionBalance? credited = null;
        var offUi = 0;
        store.Changed += (_, _) =>
        {
            if (Thread.CurrentThread != ui.Thread)
                offUi++;
            // The ??= keeps the first balance seen with the success notice, before a later reload
            // can replace it.
            if (store.PurchaseNotice?.MessageKey == L10nKey.MembershipPaymentSuccessMessage)
                credited ??= store.Balance;
        };
        // The order id is taken from the last segment of the opened page's path.
        await standIn.MarkOrderPaidAsync(page.Segments[^1]);
        // Waits until the credited balance has been caught and the reload that follows has
        // finished.
        await Eventually.TrueAsync(() => credited is not null && store.Balance is not null && !store.IsLoading, 10_000);
        Assert.Equal(MembershipPurchasePhase.Idle, store.PurchasePhase);
        // Exactly one year is added to the expiry held before the purchase.
        Assert.Equal(before.AddYears(1), BeijingSubscriptionTime.Date(credited!.ExpireTime));
        Assert.Equal(0, offUi);
    }

    [Fact]
    public async Task TheTrialNoticeIsPresentedOncePerDevice()
    {
        var account = await standIn.SignInAsync();
        var notices = new TrialSubscriptionNoticeStore(new PreferenceStore(Path.Combine(standIn.NewFolder(), "preferences.json")));
        var presented = new List<TrialSubscriptionNotice>();
        TrialSubscriptionNoticeCoordinator Coordinator() => new(
            account.Manager, notices, () => account.Manager.IsAuthenticated, () => account.Imei,
            availability: new MembershipPurchaseAvailability());

        var first = Coordinator();
        first.CheckIfNeeded(presented.Add);
        await Eventually.TrueAsync(() => presented.Count == 1);
        Assert.Equal((account.Imei, 1), (presented[0].Imei, presented[0].Balance.ExpireType));

        first.CheckIfNeeded(presented.Add);
        // Neither a repeat on the same coordinator nor a new coordinator over the same notice
        // store presents the notice again.
        Coordinator().CheckIfNeeded(presented.Add);
        Assert.Single(presented);
        Assert.True(notices.IsCompleted(account.Imei));
    }

    /// <summary>
    /// A shell's UI thread: posted actions run on it one at a time, in order.
    /// </summary>
    private sealed class UiThread : IDisposable
    {
        private readonly BlockingCollection<Action> _actions = new();

        public UiThread()
        {
            // Runs posted actions in order until Dispose completes adding; as a background thread,
            // it does not keep the process alive.
            Thread = new Thread(() =>
            {
                foreach (var action in _actions.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true };
            Thread.Start();
        }

        public Thread Thread { get; }

        public void Post(Action action) => _actions.Add(action);

        public void Dispose() => _actions.CompleteAdding();
    }
}
