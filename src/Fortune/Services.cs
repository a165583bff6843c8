/*
 * Enumerations for fortune requests: the two genders and three forecast periods.
 */
namespace ZenDesktop.Core.Fortune;

public enum DailyFortuneGender
{
    Male,
    Female,
}

public enum FortuneTellingPeriod
{
    ThisYear,
    NextYear,
    NextTwoYears,
}
