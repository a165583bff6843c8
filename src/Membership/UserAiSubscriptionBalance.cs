/*
 * Holds one subscription balance record read from JSON, with every field optional. FromJson reads
 * each camelCase property through the JsonNumbers helpers. ExpireTime and Status feed the
 * expiration policy, and times stay as raw strings until the Beijing time parser reads them.
 */
using System.Text.Json;

namespace ZenDesktop.Core.Membership;

public sealed record UserAiSubscriptionBalance(
    long? Id = null,
    long? InstanceId = null,
    long? ShopId = null,
    long? SubscriptionPackageId = null,
    string? PackageName = null,
    int? SubscriptionPeriod = null,
    int? ExpireType = null,
    string? ExpireTime = null,
    int? Status = null,
    string? CreatedTime = null)
{
    public static UserAiSubscriptionBalance FromJson(JsonElement data) => new(
        JsonNumbers.Int64(data, "id"),
        JsonNumbers.Int64(data, "instanceId"),
        JsonNumbers.Int64(data, "shopId"),
        JsonNumbers.Int64(data, "subscriptionPackageId"),
        JsonNumbers.String(data, "packageName"),
        JsonNumbers.Int32(data, "subscriptionPeriod"),
        JsonNumbers.Int32(data, "expireType"),
        JsonNumbers.String(data, "expireTime"),
        JsonNumbers.Int32(data, "status"),
        JsonNumbers.String(data, "createdTime"));
}
