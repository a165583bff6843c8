/*
 * Maps the two Taoist image kinds and the three image-generation event names to and from their
 * wire strings. It also turns a JSON payload describing a generated image into an info object.
 * RawValue and TryParse convert between a kind and its string in both directions. ApiPath,
 * TitleKey and FileNameKey give each kind its endpoint path and localization keys. Reading the
 * JSON is tolerant: missing or wrongly typed fields become null instead of throwing. The URL and
 * size checks run again each time the computed properties are read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Conversation;

public static class TaoistConversationImageKinds {
    public const string DailyPersonalFortune = "taoist_daily_personal_fortune_image";
    public const string DailyAlmanac = "taoist_daily_almanac_image";

    /// <summary>
    /// Any enum value other than the two named kinds, such as an integer cast to the enum, throws
    /// ArgumentOutOfRangeException here, as it does in ApiPath, TitleKey and FileNameKey.
    /// </summary>
    public static string RawValue(this TaoistConversationImageKind kind) => kind switch {
        TaoistConversationImageKind.DailyPersonalFortune => DailyPersonalFortune,
        TaoistConversationImageKind.DailyAlmanac => DailyAlmanac,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    /// <summary>
    /// Matching is exact and case-sensitive. An unknown string returns false but still sets kind to
    /// DailyPersonalFortune, so callers must test the result rather than the out value.
    /// </summary>
    public static bool TryParse(string raw, out TaoistConversationImageKind kind) {
        switch (raw) {
            case DailyPersonalFortune: kind = TaoistConversationImageKind.DailyPersonalFortune; return true;
            case DailyAlmanac: kind = TaoistConversationImageKind.DailyAlmanac; return true;
            default: kind = TaoistConversationImageKind.DailyPersonalFortune; return false;
        }
    }

    public static string ApiPath(this TaoistConversationImageKind kind) => kind switch {
        TaoistConversationImageKind.DailyPersonalFortune => "/ai/agent/getTaoistDailyPersonalFortuneImage",
        TaoistConversationImageKind.DailyAlmanac => "/ai/agent/getTaoistDailyAlmanacImage",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    public static L10nKey TitleKey(this TaoistConversationImageKind kind) => kind switch {
        TaoistConversationImageKind.DailyPersonalFortune => L10nKey.ImageDailyFortuneTitle,
        TaoistConversationImageKind.DailyAlmanac => L10nKey.ImageDailyAlmanacTitle,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    public static L10nKey FileNameKey(this TaoistConversationImageKind kind) => kind switch {
        TaoistConversationImageKind.DailyPersonalFortune => L10nKey.ImageDailyFortuneFileName,
        TaoistConversationImageKind.DailyAlmanac => L10nKey.ImageDailyAlmanacFileName,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };
}

public static class TaoistImageGenerationMethods {
    public const string Started = "image_generation_started";
    public const string Succeeded = "image_generation_succeeded";
    public const string Failed = "image_generation_failed";

    /// <summary>
    /// As with image kinds, an unrecognized name returns false with Started written to the out
    /// value as a placeholder.
    /// </summary>
    public static bool TryParse(string raw, out TaoistImageGenerationMethod method) {
        switch (raw) {
            case Started: method = TaoistImageGenerationMethod.Started; return true;
            case Succeeded: method = TaoistImageGenerationMethod.Succeeded; return true;
            case Failed: method = TaoistImageGenerationMethod.Failed; return true;
            default: method = TaoistImageGenerationMethod.Started; return false;
        }
    }
}

public sealed class TaoistConversationImageInfo {
    public string? UserId { get; init; }
    public string? ImageUrl { get; init; }
    public string? GeneratedTime { get; init; }
    public int? ExpiresInSeconds { get; init; }
    public string? ImageType { get; init; }
    public string? ImageSize { get; init; }

    public Uri? NormalizedImageUrl {
        get {
            string text = ImageUrl?.Trim() ?? "";
            return text.Length > 0 && Uri.TryCreate(text, UriKind.Absolute, out Uri? uri) && uri.Scheme is "http" or "https" ? uri : null;
        }
    }

    /// <summary>
    /// The size is lowercased and split on 'x', and each side is trimmed. For example, "800X600"
    /// and " 800 x 600 " both give (800, 600). "800x600x2", "0x600", "abc" or a null ImageSize give
    /// null.
    /// </summary>
    public (int Width, int Height)? PixelSize {
        get {
            string[] parts = (ImageSize?.Trim() ?? "").ToLowerInvariant().Split('x');
            return parts.Length == 2 && int.TryParse(parts[0].Trim(), out int w) && int.TryParse(parts[1].Trim(), out int h) && w > 0 && h > 0 ? (w, h) : null;
        }
    }

    /// <summary>
    /// The data element is expected to be a JSON object, since TryGetProperty throws for other
    /// kinds. imageUrl, imageType and imageSize are taken only from JSON strings. userId and
    /// generatedTime also accept numbers, and expiresInSeconds also accepts numeric strings.
    /// </summary>
    public static TaoistConversationImageInfo FromJson(JsonElement data) => new() {
        UserId = ReadLossyString(data, "userId"),
        ImageUrl = ReadString(data, "imageUrl"),
        GeneratedTime = ReadLossyString(data, "generatedTime"),
        ExpiresInSeconds = ReadLossyInt(data, "expiresInSeconds"),
        ImageType = ReadString(data, "imageType"),
        ImageSize = ReadString(data, "imageSize")
    };

    static string? ReadString(JsonElement data, string name) => data.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// Numbers are rendered with invariant culture: an integer 42 becomes "42" and 1.5 becomes
    /// "1.5". JSON null gives null. Booleans, arrays and objects fall back to JsonElement.ToString.
    /// </summary>
    static string? ReadLossyString(JsonElement data, string name) {
        if (!data.TryGetProperty(name, out JsonElement value)) return null;
        return value.ValueKind switch {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.TryGetInt64(out long integer) ? integer.ToString(System.Globalization.CultureInfo.InvariantCulture) : value.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture),
            JsonValueKind.Null => null,
            _ => value.ToString()
        };
    }

    /// <summary>
    /// Both "30" and 30 give 30. A fractional number such as 1.5, a number beyond Int32 range such
    /// as 3000000000, or a non-numeric string gives null.
    /// </summary>
    static int? ReadLossyInt(JsonElement data, string name) {
        if (!data.TryGetProperty(name, out JsonElement value)) return null;
        return value.ValueKind switch {
            JsonValueKind.String when int.TryParse(value.GetString(), out int parsed) => parsed,
            JsonValueKind.Number when value.TryGetInt32(out int integer) => integer,
            _ => null
        };
    }
}
