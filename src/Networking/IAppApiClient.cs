/*
 * Declares the backend client for email one-time-code login, character info, paged chat history,
 * conversation images, music, sutra audio and meditation guidance paging, and membership calls
 * keyed by device IMEI, plus the error kinds those calls can report.
 */
using ZenDesktop.Core.Conversation;
using ZenDesktop.Core.Meditation;
using ZenDesktop.Core.Membership;
using ZenDesktop.Core.Music;

namespace ZenDesktop.Core.Networking;

public interface IAppApiClient
{
    Task<EmailOtpChallenge> SendEmailOtpAsync(
        string email,
        CancellationToken cancellationToken = default);

    Task<EmailLoginPayload> LoginAsync(
        string email,
        string code,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<VirtualCharacterInfo>> FetchVirtualCharacterInfosAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes both a before timestamp and a page number with page size, so a caller supplies a time
    /// cutoff as well as a page position.
    /// </summary>
    Task<ChatHistoryPage> FetchChatHistoryAsync(
        string deviceImei,
        DateTimeOffset before,
        int page,
        int pageSize,
        CancellationToken cancellationToken = default);

    Task<TaoistConversationImageInfo> FetchTaoistConversationImageAsync(
        TaoistConversationImageKind kind,
        string deviceImei,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes one request object, whereas the IMusicPlayerService method of the same name takes a
    /// character and an int query type.
    /// </summary>
    Task<SkipToNextMusicResponse> SkipToNextMusicAndPlayAsync(
        SkipToNextMusicRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Page size defaults to the constant on BuddhaSutraAudioPage, while the meditation guidance
    /// fetch below defaults to a literal 200.
    /// </summary>
    Task<BuddhaSutraAudioPage> FetchBuddhaSutraRecitationAudiosAsync(
        int page,
        int pageSize = BuddhaSutraAudioPage.DefaultPageSize,
        CancellationToken cancellationToken = default);

    Task<MeditationGuidancePage> FetchMeditationGuidancesAsync(
        int guidanceMeditationType,
        int page,
        int pageSize = 200,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// From here on, the six membership methods match the six methods of IMembershipService one for
    /// one in name, parameters and return type.
    /// </summary>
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

    Task<MembershipCheckout> PrepareAnnualMembershipCheckoutAsync(
        string deviceImei,
        ShopAiSubscriptionPackageConfigVo package,
        CancellationToken cancellationToken = default);

    Task<int> QueryMembershipPaymentStatusAsync(
        string orderToken,
        string orderId,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// SubscriptionExpired appears here and in TextChatSocketErrorKind.
/// </summary>
public enum AppApiErrorKind
{
    AuthenticationRequired,
    InvalidResponse,
    NetworkUnavailable,
    HttpStatus,
    ServerCode,
    MissingData,
    MissingToken,
    MissingDeviceIdentifier,
    SubscriptionExpired,
}
