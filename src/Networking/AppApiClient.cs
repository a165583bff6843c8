using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ZenDesktop.Core.Conversation;
using ZenDesktop.Core.Meditation;
using ZenDesktop.Core.Membership;
using ZenDesktop.Core.Music;

namespace ZenDesktop.Core.Networking;

/// <summary>
/// The app API's paths under its base URL, and the few words its requests and replies share. The
/// image paths come from TaoistConversationImageKinds.ApiPath.
/// </summary>
public static class AppApiRoutes
{
    /// <summary>
    /// The envelope code of a reply that succeeded; any other code is an error.
    /// </summary>
    public const int SuccessCode = 0;

    public const string SendEmailOtp = "/auth/email/otp";
    public const string EmailLogin = "/auth/email/login";
    public const string VirtualCharacters = "/user/virtual-characters";
    public const string ChatHistory = "/ai/chat/history";
    public const string SkipToNextMusic = "/music/skip-to-next";
    public const string SutraRecitationAudios = "/music/sutra-recitation/audios";
    public const string MeditationGuidances = "/meditation/guidances";
    public const string SubscriptionBalance = "/membership/balance";
    public const string SubscriptionPackages = "/membership/packages";
    public const string RedeemMarketCode = "/membership/redeem";
    public const string RechargeInfo = "/membership/recharges";
    public const string GoodsSkus = "/shop/goods/skus";
    public const string Orders = "/shop/orders";
    public const string PaymentStatus = "/shop/orders/payment-status";

    /// <summary>
    /// The only way the app pays: by card, on a checkout page opened in the browser.
    /// </summary>
    public const string CreditCardPayMethod = "creditCard";
    public const string UrlCheckoutType = "url";
}

/// <summary>
/// Calls the app API over HTTP. Every reply is an envelope (code, msg, data); failures come out as
/// AppApiException of the matching kind, and membership checkout faults as
/// MembershipPaymentException.
/// </summary>
public sealed class AppApiClient : IAppApiClient
{
    private static readonly HttpClient Http = new() { Timeout = AppApiConfiguration.Timeout };

    private readonly Func<string?> _token;
    private readonly string _baseUrl;

    /// <summary>
    /// The token is read when each call is made, so the shell can hand in the sign-in manager's
    /// CurrentToken before that manager exists.
    /// </summary>
    public AppApiClient(Func<string?> token, string baseUrl = AppApiConfiguration.BaseUrl)
    {
        _token = token;
        _baseUrl = baseUrl.TrimEnd('/');
    }

    public Task<EmailOtpChallenge> SendEmailOtpAsync(string email, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, AppApiRoutes.SendEmailOtp, Json(new { email }), false, EmailOtpChallenge.FromJson, cancellationToken);

    public Task<EmailLoginPayload> LoginAsync(string email, string code, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, AppApiRoutes.EmailLogin, Json(new { email, code }), false, data => new EmailLoginPayload(
            JsonNumbers.String(data, "token") is { Length: > 0 } token ? token : throw new JsonException("The login reply has no token."),
            data.TryGetProperty("register", out var register) && register.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? register.GetBoolean()
                : null), cancellationToken);

    public Task<IReadOnlyList<VirtualCharacterInfo>> FetchVirtualCharacterInfosAsync(CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, AppApiRoutes.VirtualCharacters, null, true,
            data => (IReadOnlyList<VirtualCharacterInfo>)data.EnumerateArray().Select(VirtualCharacterInfo.FromJson).ToArray(),
            cancellationToken);

    /// <summary>
    /// before goes as Unix milliseconds.
    /// </summary>
    public Task<ChatHistoryPage> FetchChatHistoryAsync(
        string deviceImei,
        DateTimeOffset before,
        int page,
        int pageSize,
        CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, Query(AppApiRoutes.ChatHistory,
                ("deviceImei", RequireImei(deviceImei)), ("before", before.ToUnixTimeMilliseconds()), ("page", page), ("pageSize", pageSize)),
            null, true, ChatHistoryItem.PageFromJson, cancellationToken);

    public Task<TaoistConversationImageInfo> FetchTaoistConversationImageAsync(
        TaoistConversationImageKind kind,
        string deviceImei,
        CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, Query(kind.ApiPath(), ("deviceImei", RequireImei(deviceImei))),
            null, true, TaoistConversationImageInfo.FromJson, cancellationToken);

    public Task<SkipToNextMusicResponse> SkipToNextMusicAndPlayAsync(
        SkipToNextMusicRequest request,
        CancellationToken cancellationToken = default)
    {
        RequireImei(request.DeviceId);
        return SendAsync(HttpMethod.Post, AppApiRoutes.SkipToNextMusic, request.ToJson(), true,
            SkipToNextMusicResponse.FromJson, cancellationToken);
    }

    public Task<BuddhaSutraAudioPage> FetchBuddhaSutraRecitationAudiosAsync(
        int page,
        int pageSize = BuddhaSutraAudioPage.DefaultPageSize,
        CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, Query(AppApiRoutes.SutraRecitationAudios, ("page", page), ("pageSize", pageSize)),
            null, true, BuddhaSutraAudioPage.FromJson, cancellationToken);

    public Task<MeditationGuidancePage> FetchMeditationGuidancesAsync(
        int guidanceMeditationType,
        int page,
        int pageSize = 200,
        CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, Query(AppApiRoutes.MeditationGuidances,
                ("meditationType", guidanceMeditationType), ("page", page), ("pageSize", pageSize)),
            null, true, MeditationGuidancePage.FromJson, cancellationToken);

    public Task<UserAiSubscriptionBalance> FetchUserAiSubscriptionBalanceAsync(
        string deviceImei,
        CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, Query(AppApiRoutes.SubscriptionBalance, ("deviceImei", RequireImei(deviceImei))),
            null, true, UserAiSubscriptionBalance.FromJson, cancellationToken);

    public Task<IReadOnlyList<ShopAiSubscriptionPackageConfigVo>> FetchShopAiSubscriptionPackageConfigsAsync(
        string deviceImei,
        CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, Query(AppApiRoutes.SubscriptionPackages, ("deviceImei", RequireImei(deviceImei))),
            null, true, ShopAiSubscriptionPackageConfigVo.ListFromJson, cancellationToken);

    public Task<UserAiSubscriptionBalance> RedeemAiSubscriptionMarketCodeAsync(
        string deviceImei,
        string code,
        CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, AppApiRoutes.RedeemMarketCode, Json(new { deviceImei = RequireImei(deviceImei), code }),
            true, UserAiSubscriptionBalance.FromJson, cancellationToken);

    public Task<UserAiSubscriptionRechargeInfo> FetchUserAiSubscriptionRechargeInfoAsync(
        string deviceImei,
        CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, Query(AppApiRoutes.RechargeInfo, ("deviceImei", RequireImei(deviceImei))),
            null, true, UserAiSubscriptionRechargeInfo.FromJson, cancellationToken);

    /// <summary>
    /// Finds the yearly goods' SKU, then creates a card order for it. The order reply carries the
    /// order id and token, its deadline in Unix milliseconds, the pay methods on offer, and the
    /// checkout: its type (only "url" is understood) and its URL.
    /// </summary>
    public async Task<MembershipCheckout> PrepareAnnualMembershipCheckoutAsync(
        string deviceImei,
        ShopAiSubscriptionPackageConfigVo package,
        CancellationToken cancellationToken = default)
    {
        RequireImei(deviceImei);
        if (package.Yearly is not { GoodsId: { } goodsId, PositionId: { } positionId })
            throw new MembershipPaymentException(MembershipPaymentErrorKind.InvalidAnnualPackage);

        var skus = await SendAsync(HttpMethod.Get, Query(AppApiRoutes.GoodsSkus, ("goodsId", goodsId)),
            null, true, MembershipGoodsSku.ListFromJson, cancellationToken).ConfigureAwait(false);
        // A SKU that names no goods is taken as one of the goods it was listed for.
        var sku = skus.FirstOrDefault(item => item.GoodsId is null || item.GoodsId == goodsId)
                  ?? throw new MembershipPaymentException(MembershipPaymentErrorKind.MissingGoodsSku);

        var body = Json(new
        {
            deviceImei,
            goodsId,
            skuId = sku.Id,
            positionId,
            quantity = 1,
            payMethod = AppApiRoutes.CreditCardPayMethod,
        });
        return await SendAsync(HttpMethod.Post, AppApiRoutes.Orders, body, true, ReadCheckout, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the number MembershipPaymentStatus names; a reply without one is an unknown status.
    /// </summary>
    public Task<int> QueryMembershipPaymentStatusAsync(
        string orderToken,
        string orderId,
        CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, Query(AppApiRoutes.PaymentStatus, ("orderToken", orderToken), ("orderId", orderId)),
            null, true,
            data => JsonNumbers.Int32(data, "status")
                    ?? throw new MembershipPaymentException(MembershipPaymentErrorKind.UnknownPaymentStatus),
            cancellationToken);

    private static MembershipCheckout ReadCheckout(JsonElement data)
    {
        if (JsonNumbers.String(data, "orderId") is not { Length: > 0 } orderId)
            throw new MembershipPaymentException(MembershipPaymentErrorKind.InvalidOrder);
        if (JsonNumbers.String(data, "orderToken") is not { Length: > 0 } orderToken)
            throw new MembershipPaymentException(MembershipPaymentErrorKind.MissingOrderToken);
        var payMethods = data.TryGetProperty("payMethods", out var methods) && methods.ValueKind == JsonValueKind.Array
            ? methods.EnumerateArray().Select(method => method.ValueKind == JsonValueKind.String ? method.GetString() : null)
            : Enumerable.Empty<string?>();
        if (!payMethods.Contains(AppApiRoutes.CreditCardPayMethod))
            throw new MembershipPaymentException(MembershipPaymentErrorKind.CreditCardUnavailable);
        if (JsonNumbers.String(data, "checkoutType") != AppApiRoutes.UrlCheckoutType)
            throw new MembershipPaymentException(MembershipPaymentErrorKind.UnsupportedCheckoutType);
        if (!Uri.TryCreate(JsonNumbers.String(data, "checkoutUrl")?.Trim(), UriKind.Absolute, out var url) ||
            url.Scheme is not ("http" or "https"))
            throw new MembershipPaymentException(MembershipPaymentErrorKind.InvalidCheckoutUrl);
        return new MembershipCheckout(orderToken, orderId, url, JsonNumbers.Int64(data, "deadlineMilliseconds"));
    }

    /// <summary>
    /// Sends one request and reads its envelope. Order of checks: token, transport (no connection
    /// or timeout), HTTP status (401 apart), JSON, envelope code (a subscription notice in data
    /// apart), data present, then the payload reader, whose JSON faults count as an unreadable
    /// reply.
    /// </summary>
    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string pathAndQuery,
        string? json,
        bool needsToken,
        Func<JsonElement, T> read,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, _baseUrl + pathAndQuery);
        if (needsToken)
        {
            if (_token() is not { } token || string.IsNullOrWhiteSpace(token))
                throw new AppApiException(AppApiErrorKind.MissingToken);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        if (json is not null)
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        HttpStatusCode status;
        string body;
        try
        {
            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            status = response.StatusCode;
            body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            throw new AppApiException(AppApiErrorKind.NetworkUnavailable);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient's own timeout; the caller's cancellation passes through unchanged.
            throw new AppApiException(AppApiErrorKind.NetworkUnavailable);
        }

        if (status == HttpStatusCode.Unauthorized)
            throw new AppApiException(AppApiErrorKind.AuthenticationRequired, httpStatus: (int)status);
        if ((int)status is < 200 or > 299)
            throw new AppApiException(AppApiErrorKind.HttpStatus, httpStatus: (int)status);

        AppApiEnvelope<JsonElement> envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<AppApiEnvelope<JsonElement>>(body)
                       ?? throw new JsonException("The reply is JSON null.");
        }
        catch (JsonException)
        {
            throw new AppApiException(AppApiErrorKind.InvalidResponse);
        }

        if (envelope.Code != AppApiRoutes.SuccessCode)
        {
            throw SubscriptionExpiry(envelope.Data) is { } kind
                ? new AppApiException(AppApiErrorKind.SubscriptionExpired, envelope.Code, subscriptionKind: kind)
                : new AppApiException(AppApiErrorKind.ServerCode, envelope.Code);
        }

        if (envelope.Data.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            throw new AppApiException(AppApiErrorKind.MissingData);

        try
        {
            return read(envelope.Data);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            // InvalidOperationException is what JsonElement throws for a value of the wrong kind.
            throw new AppApiException(AppApiErrorKind.InvalidResponse);
        }
    }

    /// <summary>
    /// An expired AI subscription answers an error code whose data is the iot notice that chat
    /// replies also carry: type "iot", name "ai_subscription", method "free_quota_expired" or
    /// "recharge_quota_expired".
    /// </summary>
    private static AiSubscriptionExpirationKind? SubscriptionExpiry(JsonElement data) =>
        data.ValueKind == JsonValueKind.Object
            ? AiSubscriptionExpiration.TryParse(Text(data, "type"), Text(data, "name"), Text(data, "method"))
            : null;

    private static string? Text(JsonElement data, string name) =>
        data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static string RequireImei(string? deviceImei) =>
        TextChatProtocol.NormalizedDeviceImei(deviceImei)
            ?? throw new AppApiException(AppApiErrorKind.MissingDeviceIdentifier);

    private static string Json<TBody>(TBody body) => JsonSerializer.Serialize(body);

    private static string Query(string path, params (string Name, object Value)[] parameters) =>
        path + "?" + string.Join("&", parameters.Select(parameter =>
            parameter.Name + "=" + Uri.EscapeDataString(Convert.ToString(parameter.Value, CultureInfo.InvariantCulture) ?? "")));
}
