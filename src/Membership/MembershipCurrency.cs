/*
 * Picks a display symbol for a currency. A code found in the built-in table wins. Otherwise a sign
 * supplied by the server is used, unless it merely repeats the code. As a last resort the
 * upper-cased code itself is returned, or null when there is no code.
 */
namespace ZenDesktop.Core.Membership;

public static class MembershipCurrency
{
    private static readonly IReadOnlyDictionary<string, string> StandardSymbols =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["USD"] = "$",
            ["EUR"] = "€",
            ["GBP"] = "£",
            ["JPY"] = "¥",
            ["CNY"] = "¥",
            ["KRW"] = "₩",
            ["HKD"] = "HK$",
            ["AUD"] = "A$",
            ["CAD"] = "C$",
            ["SGD"] = "S$",
            ["TWD"] = "NT$",
            ["INR"] = "₹"
        };

    public static string? Symbol(string? code, string? serverSign)
    {
        // The code is trimmed and upper-cased first, so " usd " becomes "USD" and resolves to "$".
        var normalizedCode = code?.Trim().ToUpperInvariant();
        if (!string.IsNullOrEmpty(normalizedCode) &&
            StandardSymbols.TryGetValue(normalizedCode, out var symbol))
        {
            return symbol;
        }

        var sign = serverSign?.Trim() ?? "";
        // If code is "chf" and the sign is "CHF", the sign just echoes the code and is rejected,
        // so the method returns "CHF".
        if (sign.Length > 0 &&
            !string.Equals(sign, normalizedCode, StringComparison.OrdinalIgnoreCase))
        {
            return sign;
        }

        return string.IsNullOrEmpty(normalizedCode) ? null : normalizedCode;
    }
}
