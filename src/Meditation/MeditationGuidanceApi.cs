using System.Text.Json;
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Meditation;

public static class MeditationGuidanceApi
{
    /// <summary>
    /// The guidance type the server keeps per language: 1 for Simplified Chinese themes, 2 for
    /// English ones.
    /// </summary>
    public static int MeditationType(AppLanguage language) =>
        language == AppLanguage.SimplifiedChinese ? 1 : 2;
}

/// <summary>
/// One page of guidances and the total the server reports.
/// </summary>
public sealed record MeditationGuidancePage(
    IReadOnlyList<MeditationGuidance> Guidances,
    int TotalCount)
{
    /// <summary>
    /// A missing or non-array "list" gives an empty page; a missing total counts the page itself.
    /// </summary>
    public static MeditationGuidancePage FromJson(JsonElement data)
    {
        var guidances = data.TryGetProperty("list", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(MeditationGuidance.FromJson).ToArray()
            : [];
        var total = data.TryGetProperty("totalCount", out var count) && count.TryGetInt32(out var parsed)
            ? parsed
            : guidances.Length;
        return new MeditationGuidancePage(guidances, total);
    }
}
