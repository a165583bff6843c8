/*
 * Builds SKU records from JSON. The id is required, goodsId is optional, and the list parser
 * requires an array.
 */
using System.Text.Json;

namespace ZenDesktop.Core.Membership;

public sealed record MembershipGoodsSku(long Id, long? GoodsId)
{
    public static MembershipGoodsSku FromJson(JsonElement data)
    {
        // The id may be a number or a numeric string; if it is missing or cannot be read, a
        // JsonException is thrown.
        var id = JsonNumbers.Int64(data, "id")
                 ?? throw new JsonException("Membership SKU is missing an id.");
        return new MembershipGoodsSku(id, JsonNumbers.Int64(data, "goodsId"));
    }

    public static IReadOnlyList<MembershipGoodsSku> ListFromJson(JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Array)
            throw new JsonException("Membership SKUs must be an array.");

        // A single bad element throws and fails the whole list.
        return data.EnumerateArray().Select(FromJson).ToArray();
    }
}
