/*
 * Filters a sutra list by localized category and steps through it by audio id. Navigation returns
 * null only for an empty list and treats an unknown id as the first entry.
 */
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Music;

public static class BuddhaSutraPlaylist
{
    public static IReadOnlyList<string> Categories(
        IReadOnlyList<BuddhaSutraAudio> audios,
        AppLanguage language = AppLanguage.SimplifiedChinese) =>
        audios
            .Select(audio => audio.CategoryName(language))
            .Where(category => category.Length > 0)
            .Distinct()
            .OrderBy(category => category, StringComparer.CurrentCulture)
            .ToArray();

    public static IReadOnlyList<BuddhaSutraAudio> Audios(
        IReadOnlyList<BuddhaSutraAudio> audios,
        string? category,
        AppLanguage language = AppLanguage.SimplifiedChinese)
    {
        // A null category means no filter and returns the same list. Otherwise the localized name
        // is compared exactly, so the category must come from Categories with the same language.
        if (category is null)
            return audios;

        return audios
            .Where(audio => audio.CategoryName(language) == category)
            .ToArray();
    }

    // An unknown id starts from the first audio.
    public static BuddhaSutraAudio? Current(IReadOnlyList<BuddhaSutraAudio> audios, string audioId)
    {
        if (audios.Count == 0)
            return null;
        return audios.FirstOrDefault(audio => audio.Id == audioId) ?? audios[0];
    }

    // Wraps around at the end of the list.
    public static BuddhaSutraAudio? Next(IReadOnlyList<BuddhaSutraAudio> audios, string audioId)
    {
        if (audios.Count == 0)
            return null;
        var index = audios.ToList().FindIndex(audio => audio.Id == audioId);
        return index >= 0
            ? audios[(index + 1) % audios.Count]
            : audios[0];
    }

    public static BuddhaSutraAudio? Previous(IReadOnlyList<BuddhaSutraAudio> audios, string audioId)
    {
        if (audios.Count == 0)
            return null;
        var index = audios.ToList().FindIndex(audio => audio.Id == audioId);
        // Adding Count before the modulo keeps the index non-negative, so with 3 entries the one
        // before index 0 is index 2.
        return index >= 0
            ? audios[(index - 1 + audios.Count) % audios.Count]
            : audios[0];
    }
}
