/*
 * Membership contracts: the membership pages, a service for the subscription balance, package
 * list, code redemption, recharge info, annual checkout and payment status queries, plus payment
 * error kinds and purchase phases.
 */
namespace ZenDesktop.Core.Membership;

public enum MembershipPage
{
    Overview,
    Redemption,
    History,
}

public interface IMembershipService
{
    Task<UserAiSubscriptionBalance> FetchUserAiSubscriptionBalanceAsync(
        string deviceImei,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ShopAiSubscriptionPackageConfigVo>> FetchShopAiSubscriptionPackageConfigsAsync(
        string deviceImei,
        CancellationToken cancellationToken = default);

    Task<UserAiSubscriptionBalance> RedeemAiSubscriptionMarketCodeAsync(
        string deviceImei,
        string code,
        CancellationToken cancellationToken = default);

    Task<UserAiSubscriptionRechargeInfo> FetchUserAiSubscriptionRechargeInfoAsync(
        string deviceImei,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The package argument has the same type as the entries returned by
    /// FetchShopAiSubscriptionPackageConfigsAsync.
    /// </summary>
    Task<MembershipCheckout> PrepareAnnualMembershipCheckoutAsync(
        string deviceImei,
        ShopAiSubscriptionPackageConfigVo package,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the payment status as a raw integer for an order token and order id; this contract
    /// gives the integer no meaning.
    /// </summary>
    Task<int> QueryMembershipPaymentStatusAsync(
        string orderToken,
        string orderId,
        CancellationToken cancellationToken = default);
}

public enum MembershipPaymentErrorKind
{
    InvalidAnnualPackage,
    MissingGoodsSku,
    MissingOrderToken,
    CreditCardUnavailable,
    InvalidOrder,
    InvalidCheckoutUrl,
    UnsupportedCheckoutType,
    UnknownPaymentStatus,
}

public enum MembershipPurchasePhase
{
    Idle,
    Preparing,
    AwaitingBrowserPayment,
    CreditingMembership,
}
