/*
 * Parses one page of a sutra audio listing from JSON. Each entry is built with
 * BuddhaSutraAudio.FromJson, and the paging fields get defaults when they are absent or
 * unreadable.
 */
using System.Text.Json;

namespace ZenDesktop.Core.Music;

public sealed record BuddhaSutraAudioPage(
    IReadOnlyList<BuddhaSutraAudio> Audios,
    int TotalCount,
    int CurrentPage,
    int PageSize,
    string? Category)
{
    public const int DefaultPageSize = 200;

    public static BuddhaSutraAudioPage FromJson(JsonElement data)
    {
        var audios = new List<BuddhaSutraAudio>();
        // A missing or non-array audios property gives an empty page. One malformed entry throws
        // and fails the whole page.
        if (data.TryGetProperty("audios", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in list.EnumerateArray())
                audios.Add(BuddhaSutraAudio.FromJson(item));
        }

        return new BuddhaSutraAudioPage(
            audios,
            ReadInt(data, "totalCount") ?? audios.Count,
            ReadInt(data, "currentPage") ?? 1,
            ReadInt(data, "pageSize") ?? DefaultPageSize,
            data.TryGetProperty("category", out var category) && category.ValueKind == JsonValueKind.String
                ? category.GetString()
                : null);
    }

    private static int? ReadInt(JsonElement data, string name)
    {
        if (!data.TryGetProperty(name, out var value))
            return null;
        return value.ValueKind switch
        {
            JsonValueKind.String => int.TryParse(value.GetString(), out var parsed) ? parsed : null,
            JsonValueKind.Number => value.TryGetInt32(out var number) ? number : null,
            _ => null,
        };
    }
}
