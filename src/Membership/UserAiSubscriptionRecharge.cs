/*
 * Turns JSON payloads describing an AI subscription's recharge history into immutable records and
 * formats each recharge amount for display. The info record's FromJson reads the top-level fields
 * and builds one recharge record for each element of the "rechargeRecords" array. It builds a
 * balance only when "balance" is a JSON object.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace ZenDesktop.Core.Membership;

/// <summary>
/// Every parameter defaults to null, so a record can be built with only some fields set.
/// </summary>
public sealed record UserAiSubscriptionRechargeRecord(
    long? Id = null,
    long? InstanceId = null,
    long? ShopId = null,
    long? SubscriptionPackageId = null,
    string? PackageName = null,
    int? SubscriptionPeriod = null,
    string? ExpireTime = null,
    int? ExpireType = null,
    int? RechargeType = null,
    int? RechargeAmount = null,
    string? RechargeAmountString = null,
    string? Currency = null,
    string? CurrencySign = null,
    string? RechargeTime = null,
    string? RenewTime = null,
    int? RenewCount = null,
    int? Status = null,
    long? LastOrderId = null,
    string? CreatedTime = null,
    string? LastUpdatedTime = null)
{
    /// <summary>
    /// Yields null unless RechargeAmount is positive and a non-blank amount string exists; the
    /// shown text comes from RechargeAmountString, not from the integer.
    /// </summary>
    public string? DisplayAmount
    {
        get
        {
            // The pattern `is not > 0` is true for null as well as for zero or negative amounts,
            // so all of these hide the amount.
            if (RechargeAmount is not > 0)
            {
                return null;
            }

            // Null and whitespace-only strings both collapse to an empty string, which the next
            // check rejects.
            var amount = RechargeAmountString?.Trim() ?? "";
            if (amount.Length == 0)
            {
                return null;
            }

            var symbol = MembershipCurrency.Symbol(Currency, CurrencySign);
            // With no symbol, the trimmed amount is shown bare rather than hidden.
            if (symbol is null)
            {
                return amount;
            }

            // A symbol ending in a letter gets a space, so "CHF" with "9.90" gives "CHF 9.90",
            // while "$" gives "$9.90".
            var gap = char.IsLetter(symbol[^1]) ? " " : "";
            return symbol + gap + amount;
        }
    }

    /// <summary>
    /// Each JSON key is the camelCase form of its parameter name; the JsonNumbers helpers do all of
    /// the reading.
    /// </summary>
    public static UserAiSubscriptionRechargeRecord FromJson(JsonElement data)
    {
        return new UserAiSubscriptionRechargeRecord(
            Id: JsonNumbers.Int64(data, "id"),
            InstanceId: JsonNumbers.Int64(data, "instanceId"),
            ShopId: JsonNumbers.Int64(data, "shopId"),
            SubscriptionPackageId: JsonNumbers.Int64(data, "subscriptionPackageId"),
            PackageName: JsonNumbers.String(data, "packageName"),
            SubscriptionPeriod: JsonNumbers.Int32(data, "subscriptionPeriod"),
            ExpireTime: JsonNumbers.String(data, "expireTime"),
            ExpireType: JsonNumbers.Int32(data, "expireType"),
            RechargeType: JsonNumbers.Int32(data, "rechargeType"),
            RechargeAmount: JsonNumbers.Int32(data, "rechargeAmount"),
            RechargeAmountString: JsonNumbers.String(data, "rechargeAmountString"),
            Currency: JsonNumbers.String(data, "currency"),
            CurrencySign: JsonNumbers.String(data, "currencySign"),
            RechargeTime: JsonNumbers.String(data, "rechargeTime"),
            RenewTime: JsonNumbers.String(data, "renewTime"),
            RenewCount: JsonNumbers.Int32(data, "renewCount"),
            Status: JsonNumbers.Int32(data, "status"),
            LastOrderId: JsonNumbers.Int64(data, "lastOrderId"),
            CreatedTime: JsonNumbers.String(data, "createdTime"),
            LastUpdatedTime: JsonNumbers.String(data, "lastUpdatedTime"));
    }
}

public sealed record UserAiSubscriptionRechargeInfo(
    long? InstanceId,
    long? ShopId,
    string? NextExpireTime,
    int? ExpireType,
    int? Status,
    UserAiSubscriptionBalance? Balance,
    IReadOnlyList<UserAiSubscriptionRechargeRecord> RechargeRecords)
{
    public static UserAiSubscriptionRechargeInfo FromJson(JsonElement data)
    {
        var records = new List<UserAiSubscriptionRechargeRecord>();
        // A missing or non-array "rechargeRecords" leaves the list empty, so RechargeRecords is
        // never null.
        if (data.TryGetProperty("rechargeRecords", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in list.EnumerateArray())
            {
                records.Add(UserAiSubscriptionRechargeRecord.FromJson(item));
            }
        }

        // Balance is null when "balance" is absent or is not an object.
        return new UserAiSubscriptionRechargeInfo(
            InstanceId: JsonNumbers.Int64(data, "instanceId"),
            ShopId: JsonNumbers.Int64(data, "shopId"),
            NextExpireTime: JsonNumbers.String(data, "nextExpireTime"),
            ExpireType: JsonNumbers.Int32(data, "expireType"),
            Status: JsonNumbers.Int32(data, "status"),
            Balance: data.TryGetProperty("balance", out var balance) && balance.ValueKind == JsonValueKind.Object
                ? UserAiSubscriptionBalance.FromJson(balance)
                : null,
            RechargeRecords: records);
    }
}
