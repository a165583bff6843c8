/*
 * Maps fortune telling periods to localization keys and lists the topics offered for fortune
 * telling. Most topics reuse the daily fortune tag keys; only health, family and home have their
 * own keys.
 */
using System;
using System.Collections.Generic;
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Fortune;

public static class FortuneTellingPeriods
{
    /// <summary>
    /// Covers this year, next year and the next two years; any other value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static L10nKey TitleKey(this FortuneTellingPeriod period) =>
        period switch
        {
            FortuneTellingPeriod.ThisYear => L10nKey.FortuneTellingThisYear,
            FortuneTellingPeriod.NextYear => L10nKey.FortuneTellingNextYear,
            FortuneTellingPeriod.NextTwoYears => L10nKey.FortuneTellingNextTwoYears,
            _ => throw new ArgumentOutOfRangeException(nameof(period), period, null)
        };
}

public sealed record FortuneTellingTopic(string Id, L10nKey TitleKey)
{
    /// <summary>
    /// Ids here share spelling with the daily list where they overlap, and the list order is the
    /// display order.
    /// </summary>
    public static IReadOnlyList<FortuneTellingTopic> Suggestions { get; } =
    [
        new("career", L10nKey.DailyFortuneTagCareer),
        new("love", L10nKey.DailyFortuneTagLove),
        new("health", L10nKey.FortuneTellingTagHealth),
        new("wealth", L10nKey.DailyFortuneTagWealth),
        new("family", L10nKey.FortuneTellingTagFamily),
        new("business", L10nKey.DailyFortuneTagBusiness),
        new("study", L10nKey.DailyFortuneTagStudy),
        new("social", L10nKey.DailyFortuneTagSocial),
        new("opportunities", L10nKey.DailyFortuneTagOpportunities),
        new("workplace", L10nKey.DailyFortuneTagWorkplace),
        new("home", L10nKey.FortuneTellingTagHome),
        new("travel", L10nKey.DailyFortuneTagTravel)
    ];
}
