/*
 * Turns the JSON of a subscription package list into immutable records and picks the package that
 * a yearly purchase should use. ListFromJson maps each array element through the package FromJson.
 * That method reads plain fields through JsonNumbers and builds the nested config and yearly
 * records only when those properties are JSON objects. LatestYearly keeps only active,
 * yearly-enabled, priced packages, sorts them by last-updated time (falling back to created time)
 * compared as strings, then by Id, and takes the last one. MembershipCheckout carries a created
 * order's token, id, payment URL and optional deadline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ZenDesktop.Core.Membership;

/// <summary>Subscription package configuration; getAllValidList item 1:1.</summary>
public sealed record ShopAiSubscriptionPackageConfig(
    long? Id,
    string PackageName,
    string PackageNameEn,
    int? EnableYearly,
    int? Status,
    string CreatedTime,
    string LastUpdatedTime)
{
    public static ShopAiSubscriptionPackageConfig FromJson(JsonElement data)
    {
        // Each argument reads one camelCase JSON property into the matching positional parameter.
        return new ShopAiSubscriptionPackageConfig(
            Id: JsonNumbers.Int64(data, "id"),
            PackageName: JsonNumbers.String(data, "packageName"),
            PackageNameEn: JsonNumbers.String(data, "packageNameEn"),
            EnableYearly: JsonNumbers.Int32(data, "enableYearly"),
            Status: JsonNumbers.Int32(data, "status"),
            CreatedTime: JsonNumbers.String(data, "createdTime"),
            LastUpdatedTime: JsonNumbers.String(data, "lastUpdatedTime"));
    }
}

/// <summary>period option; period 2 = yearly. goodsId + positionId are the
/// order-create seed; price + priceString + currencyCode + currencySign are the yearly plan's single
/// price for currency-correct display.</summary>
public sealed record ShopAiSubscriptionPeriodOption(
    int? SubscriptionPeriod,
    int? Enabled,
    long? GoodsId,
    long? PositionId,
    int? Price,
    string? PriceString,
    string? CurrencyCode,
    string? CurrencySign)
{
    /// <summary>priceString with the currency symbol prefixed, e.g. "₱19.00"; null when absent.</summary>
    public string? DisplayPrice
    {
        get
        {
            // Trimming first means an absent or whitespace-only price string gives null, and
            // LatestYearly then treats the package as unpriced and skips it.
            string priceString = PriceString?.Trim() ?? "";
            if (priceString.Length == 0) return null;
            string? symbol = MembershipCurrency.Symbol(CurrencyCode, CurrencySign);
            // With no resolvable symbol the price is still shown, just without a currency prefix.
            if (symbol is null) return priceString;
            // A word symbol (e.g. RM, S$) needs a space before the number.
            string space = char.IsLetter(symbol[^1]) ? " " : "";
            // Symbol "RM" with "19.00" gives "RM 19.00" because its last character is a letter,
            // while "₱" gives "₱19.00".
            return symbol + space + priceString;
        }
    }

    public static ShopAiSubscriptionPeriodOption FromJson(JsonElement data)
    {
        // Price is read as a number, but only PriceString and the currency fields feed
        // DisplayPrice.
        return new ShopAiSubscriptionPeriodOption(
            SubscriptionPeriod: JsonNumbers.Int32(data, "subscriptionPeriod"),
            Enabled: JsonNumbers.Int32(data, "enabled"),
            GoodsId: JsonNumbers.Int64(data, "goodsId"),
            PositionId: JsonNumbers.Int64(data, "positionId"),
            Price: JsonNumbers.Int32(data, "price"),
            PriceString: JsonNumbers.String(data, "priceString"),
            CurrencyCode: JsonNumbers.String(data, "currencyCode"),
            CurrencySign: JsonNumbers.String(data, "currencySign"));
    }
}

/// <summary>One subscription package; getAllValidList list item.</summary>
public sealed record ShopAiSubscriptionPackageConfigVo(
    long? InstanceId,
    long? ShopId,
    ShopAiSubscriptionPackageConfig? PackageConfig,
    ShopAiSubscriptionPeriodOption? Yearly)
{
    public static ShopAiSubscriptionPackageConfigVo FromJson(JsonElement data)
    {
        // A nested property that is missing, null or not an object leaves that record null, so
        // LatestYearly's filter rejects the package.
        return new ShopAiSubscriptionPackageConfigVo(
            InstanceId: JsonNumbers.Int64(data, "instanceId"),
            ShopId: JsonNumbers.Int64(data, "shopId"),
            PackageConfig: data.TryGetProperty("packageConfig", out var config) && config.ValueKind == JsonValueKind.Object
                ? ShopAiSubscriptionPackageConfig.FromJson(config)
                : null,
            Yearly: data.TryGetProperty("yearly", out var yearly) && yearly.ValueKind == JsonValueKind.Object
                ? ShopAiSubscriptionPeriodOption.FromJson(yearly)
                : null);
    }

    public static IReadOnlyList<ShopAiSubscriptionPackageConfigVo> ListFromJson(JsonElement data)
    {
        // A non-array value, JSON null included, throws instead of giving an empty list; an empty
        // array gives an empty list.
        if (data.ValueKind != JsonValueKind.Array)
            throw new JsonException("Membership packages must be an array.");
        // The list keeps JSON order. LatestYearly's sort keeps input order for equal keys, so when
        // both timestamp and Id tie, the later element wins.
        return data.EnumerateArray().Select(FromJson).ToArray();
    }

    /// <summary>The newest yearly-enabled, priced package.</summary>
    public static ShopAiSubscriptionPackageConfigVo? LatestYearly(IEnumerable<ShopAiSubscriptionPackageConfigVo> values)
        => values
            .Where(value => value.PackageConfig?.Status == 1
                && value.PackageConfig?.EnableYearly == 1
                && value.Yearly?.Enabled == 1
                && value.Yearly?.SubscriptionPeriod == 2
                && value.Yearly?.GoodsId is not null
                && value.Yearly?.PositionId is not null
                && value.Yearly?.DisplayPrice is not null)
            .OrderBy(value => value.PackageConfig?.LastUpdatedTime ?? value.PackageConfig?.CreatedTime ?? "")
            .ThenBy(value => value.PackageConfig?.Id ?? 0)
            .LastOrDefault();
}

/// <summary>Created order: the pay URL plus the controller's server-side deadline.</summary>
public sealed record MembershipCheckout(
    string OrderToken,
    string OrderId,
    Uri PaymentUrl,
    long? DeadlineMilliseconds);
