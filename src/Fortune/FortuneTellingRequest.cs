/*
 * Builds the localized prompt text sent for a fortune-telling request.
 */
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Fortune;

public sealed record FortuneTellingRequest(
    DailyFortuneGender Gender,
    DateTime BirthDate,
    TimeSpan BirthTime,
    FortuneTellingPeriod Period,
    IReadOnlySet<string> TopicIds,
    IReadOnlyList<string> CustomTopics
) {
    /// <summary>
    /// Selected suggestions appear in the order of Suggestions, not of TopicIds, followed by the
    /// custom topics unchanged. The separator is "、" for Simplified Chinese and ", " otherwise. The
    /// date is zero-padded, for example 1990-03-07, and the time keeps only hours and minutes, for
    /// example 08:05.
    /// </summary>
    public string Prompt(LocalizationService localization) {
        string[] topics = FortuneTellingTopic.Suggestions.Where(topic => TopicIds.Contains(topic.Id)).Select(topic => localization[topic.TitleKey]).Concat(CustomTopics).ToArray();
        string separator = localization.CurrentLanguage == AppLanguage.SimplifiedChinese ? "、" : ", ";
        return localization.Format(L10nKey.FortuneTellingPromptFormat, string.Join(separator, topics), localization[FortuneTellingPeriods.TitleKey(Period)], localization[DailyFortuneGenders.TitleKey(Gender)], localization[L10nKey.DailyFortuneGregorianCalendar], $"{BirthDate.Year:0000}-{BirthDate.Month:00}-{BirthDate.Day:00}", $"{BirthTime.Hours:00}:{BirthTime.Minutes:00}");
    }
}
