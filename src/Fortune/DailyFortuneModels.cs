/*
 * Maps daily fortune choices to localization keys and builds the localized prompt text for a daily
 * fortune request. A request holds gender, birth date and time, the chosen suggestion ids and
 * free-text topics. Prompt resolves the chosen ids against the fixed suggestion list and appends
 * the custom topics. It then fills the prompt format with the joined topics, the gender title, a
 * calendar label, the date and the time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Fortune;

public static class DailyFortuneGenders
{
    /// <summary>
    /// Only Male and Female have titles; any other enum value throws ArgumentOutOfRangeException.
    /// </summary>
    public static L10nKey TitleKey(this DailyFortuneGender gender) =>
        gender switch
        {
            DailyFortuneGender.Male => L10nKey.DailyFortuneMale,
            DailyFortuneGender.Female => L10nKey.DailyFortuneFemale,
            _ => throw new ArgumentOutOfRangeException(nameof(gender), gender, null)
        };
}

public sealed record DailyFortuneTopic(string Id, L10nKey TitleKey)
{
    /// <summary>
    /// List order sets the topic order in the prompt, and each Id is what TopicIds is matched
    /// against.
    /// </summary>
    public static IReadOnlyList<DailyFortuneTopic> Suggestions { get; } =
    [
        new("clothing", L10nKey.DailyFortuneTagClothing),
        new("doingCaution", L10nKey.DailyFortuneTagDoingCaution),
        new("speakingCaution", L10nKey.DailyFortuneTagSpeakingCaution),
        new("wealth", L10nKey.DailyFortuneTagWealth),
        new("business", L10nKey.DailyFortuneTagBusiness),
        new("supervisor", L10nKey.DailyFortuneTagSupervisor),
        new("career", L10nKey.DailyFortuneTagCareer),
        new("love", L10nKey.DailyFortuneTagLove),
        new("social", L10nKey.DailyFortuneTagSocial),
        new("study", L10nKey.DailyFortuneTagStudy),
        new("travel", L10nKey.DailyFortuneTagTravel),
        new("wellbeing", L10nKey.DailyFortuneTagWellbeing),
        new("decisions", L10nKey.DailyFortuneTagDecisions),
        new("contracts", L10nKey.DailyFortuneTagContracts),
        new("opportunities", L10nKey.DailyFortuneTagOpportunities),
        new("workplace", L10nKey.DailyFortuneTagWorkplace)
    ];
}

public sealed record DailyFortuneRequest(
    DailyFortuneGender Gender,
    DateTime BirthDate,
    TimeSpan BirthTime,
    IReadOnlySet<string> TopicIds,
    IReadOnlyList<string> CustomTopics)
{
    /// <summary>
    /// Uses whatever language the localization service currently has selected.
    /// </summary>
    public string Prompt(LocalizationService localization) =>
        Prompt(localization, localization.CurrentLanguage);

    public string Prompt(LocalizationService localization, AppLanguage language)
    {
        // Order follows Suggestions, not TopicIds, so {"love","clothing"} yields clothing then
        // love. Ids not in the list are dropped. Custom topics are appended verbatim without
        // localization, and with no topics at all the joined text is empty.
        var selectedTopics = DailyFortuneTopic.Suggestions
            .Where(topic => TopicIds.Contains(topic.Id))
            .Select(topic => localization.Text(topic.TitleKey, language))
            .Concat(CustomTopics)
            .ToArray();
        // Simplified Chinese joins topics with the ideographic comma; every other language uses a
        // comma and a space.
        var separator = language == AppLanguage.SimplifiedChinese ? "、" : ", ";

        // Arguments must stay in this order to match the format's placeholders. The date is
        // zero-padded, for example 1990-01-01, and the time keeps only hours and minutes, so
        // 12:00:00 becomes 12:00.
        return localization.Format(
            L10nKey.DailyFortunePromptFormat,
            language,
            string.Join(separator, selectedTopics),
            localization.Text(Gender.TitleKey(), language),
            localization.Text(L10nKey.DailyFortuneGregorianCalendar, language),
            $"{BirthDate.Year:0000}-{BirthDate.Month:00}-{BirthDate.Day:00}",
            $"{BirthTime.Hours:00}:{BirthTime.Minutes:00}");
    }
}
