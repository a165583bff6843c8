/*
 * Reads server JSON objects into records, tolerating numbers sent as strings and strings sent as
 * numbers. Each reader returns null for an absent property so callers can chain defaults.
 */
using System.Globalization;
using System.Text.Json;

namespace ZenDesktop.Core.Networking;

public sealed record EmailOtpChallenge(int AliveSeconds, int RetrySeconds)
{
    public static EmailOtpChallenge FromJson(JsonElement data)
    {
        // "alvieSeconds" is tried before "aliveSeconds"; if neither yields an integer the
        // challenge lives 300 seconds, and retry waits 90 unless "retrySeconds" gives one.
        var alive = ReadInt(data, "alvieSeconds") ?? ReadInt(data, "aliveSeconds") ?? 300;
        var retry = ReadInt(data, "retrySeconds") ?? 90;
        return new EmailOtpChallenge(alive, retry);
    }

    private static int? ReadInt(JsonElement data, string name)
    {
        if (!data.TryGetProperty(name, out var value))
        {
            return null;
        }

        // Accepts a JSON integer or a numeric string, so 60 and "60" both give 60, while 1.5,
        // "abc" or null give null.
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var number) => number,
            JsonValueKind.String when int.TryParse(value.GetString(), out var parsed) => parsed,
            _ => null
        };
    }
}

public sealed record EmailLoginPayload(string Token, bool? Register);

public sealed record VirtualCharacterInfo(
    string? InstanceId,
    string? DeviceCode,
    string? MachineInstanceName,
    string? Imei,
    string SerialNumber)
{
    public static VirtualCharacterInfo FromJson(JsonElement element)
    {
        return new VirtualCharacterInfo(
            ReadLossyString(element, "instanceId"),
            ReadLossyString(element, "deviceCode"),
            ReadLossyString(element, "machineInstanceName"),
            ReadLossyString(element, "imei"),
            ReadLossyString(element, "serialNumber") ?? "");
    }

    /// <summary>
    /// Integers print without decimals (12345 gives "12345"), other numbers use invariant culture
    /// so 1.5 stays "1.5", JSON null gives null and any other kind falls back to
    /// JsonElement.ToString().
    /// </summary>
    private static string? ReadLossyString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number when value.TryGetInt64(out var integer) => integer.ToString(CultureInfo.InvariantCulture),
            JsonValueKind.Number => value.GetDouble().ToString(CultureInfo.InvariantCulture),
            JsonValueKind.Null => null,
            _ => value.ToString()
        };
    }
}
