/*
 * Holds the client's base URL and request timeout, the code/msg/data envelope that responses are
 * read into, and an exception that carries an error kind plus optional server code, HTTP status
 * and subscription detail, which MessageKey turns into a localized message.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenDesktop.Core.Conversation;
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Networking;

public static class AppApiConfiguration
{
    public const string BaseUrl = "https://api.service.example/app-api";
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
}

public sealed class AppApiEnvelope<T>
{
    [JsonPropertyName("code")]
    public required int Code { get; init; }

    [JsonPropertyName("msg")]
    public string? Message { get; init; }

    [JsonPropertyName("data")]
    public T? Data { get; init; }
}

public sealed class AppApiException : Exception
{
    public AppApiException(
        AppApiErrorKind kind,
        int? serverCode = null,
        int? httpStatus = null,
        AiSubscriptionExpirationKind? subscriptionKind = null)
        : base(kind.ToString())
    {
        Kind = kind;
        ServerCode = serverCode;
        HttpStatus = httpStatus;
        SubscriptionKind = subscriptionKind;
    }

    public AppApiErrorKind Kind { get; }
    public int? ServerCode { get; }
    public int? HttpStatus { get; }
    public AiSubscriptionExpirationKind? SubscriptionKind { get; }

    /// <summary>
    /// Falls back to AuthServerError for any server code not listed and for SubscriptionExpired
    /// when no subscription kind was supplied.
    /// </summary>
    public L10nKey MessageKey => Kind switch
    {
        AppApiErrorKind.AuthenticationRequired or AppApiErrorKind.MissingToken => L10nKey.AuthSessionExpired,
        AppApiErrorKind.SubscriptionExpired when SubscriptionKind is { } kind =>
            AiSubscriptionExpiration.MessageKey(kind),
        AppApiErrorKind.NetworkUnavailable => L10nKey.AuthNetworkError,
        AppApiErrorKind.ServerCode when ServerCode == 2211 => L10nKey.AuthOtpExpired,
        AppApiErrorKind.ServerCode when ServerCode == 2212 => L10nKey.AuthOtpIncorrect,
        AppApiErrorKind.ServerCode when ServerCode == 2241 => L10nKey.AuthOtpTooFrequent,
        AppApiErrorKind.ServerCode when ServerCode == 2244 => L10nKey.AuthInvalidRequest,
        _ => L10nKey.AuthServerError
    };
}
