/*
 * Holds one sutra audio entry read from JSON and turns it into localized labels. FromJson builds
 * an entry and throws JsonException when the id or url is missing. CategoryName and DisplayName
 * pick the field for the language. DisplayName falls back to FileDisplayName, which cuts a label
 * from the url's file name or, failing that, returns the category.
 */
using System.Globalization;
using System.Text.Json;
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Music;

public sealed record BuddhaSutraAudio
{
    public required string Id { get; init; }
    public string Category { get; init; } = "";
    public string? CategoryEnglish { get; init; }
    public required string Url { get; init; }
    public string? ChineseName { get; init; }
    public string? EnglishName { get; init; }

    // Falls back to the Chinese category when no English one is given.
    public string CategoryName(AppLanguage language)
    {
        // Only SimplifiedChinese reads Category; any other language reads CategoryEnglish.
        var localized = language == AppLanguage.SimplifiedChinese ? Category : CategoryEnglish;
        return string.IsNullOrWhiteSpace(localized) ? Category.Trim() : localized.Trim();
    }

    // Falls back to a name derived from the file when no title is given.
    public string DisplayName(AppLanguage language)
    {
        if (language == AppLanguage.SimplifiedChinese)
            return string.IsNullOrWhiteSpace(ChineseName) ? FileDisplayName() : ChineseName.Trim();

        return string.IsNullOrWhiteSpace(EnglishName) ? FileDisplayName() : EnglishName.Trim();
    }

    public string FileDisplayName()
    {
        // A relative or malformed url gives no file name, so the untrimmed category is used.
        if (!Uri.TryCreate(Url, UriKind.Absolute, out var originalUri))
            return Category;

        var fileName = Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(originalUri.AbsolutePath));
        var parts = fileName.Split('_');
        var leadingIndex = 0;
        // Skips leading all-digit segments, so "03_12_Heart_Sutra.mp3" gives "Heart_Sutra". An
        // empty segment also counts, since All is true on an empty string.
        while (leadingIndex < parts.Length && parts[leadingIndex].All(char.IsDigit))
            leadingIndex++;
        var displayName = string.Join("_", parts.Skip(leadingIndex));
        // If every segment is numeric, as in "001.mp3", nothing remains and the category is
        // returned.
        return displayName.Length > 0 ? displayName : Category;
    }

    public static BuddhaSutraAudio FromJson(JsonElement data)
    {
        // Only the id goes through the lossy reader, so 42 becomes "42". Other fields must be JSON
        // strings or they count as absent.
        var id = ReadLossyString(data, "id")
            ?? throw new JsonException("Sutra audio is missing an id.");
        return new BuddhaSutraAudio
        {
            Id = id,
            Category = ReadString(data, "category") ?? "",
            CategoryEnglish = ReadString(data, "categoryEnglish"),
            Url = ReadString(data, "url") ?? throw new JsonException("Sutra audio is missing a url."),
            ChineseName = ReadString(data, "chineseName"),
            EnglishName = ReadString(data, "englishName"),
        };
    }

    private static string? ReadString(JsonElement data, string name) =>
        data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    // Accepts numeric and other non-string ids by converting them to text.
    private static string? ReadLossyString(JsonElement data, string name)
    {
        if (!data.TryGetProperty(name, out var value))
            return null;

        // Integers are written with no decimal point in invariant culture. Other numbers go
        // through double, so 1.5 becomes "1.5".
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number when value.TryGetInt64(out var integer) => integer.ToString(CultureInfo.InvariantCulture),
            JsonValueKind.Number => value.GetDouble().ToString(CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };
    }
}
