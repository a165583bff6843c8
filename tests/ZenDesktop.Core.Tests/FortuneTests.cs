/*
 * Tests the two fortune request types, which turn a form's answers into a prompt, and the stores
 * that keep each form's draft and custom topics in preferences for each device. A prompt is
 * written in the service's language unless another one is passed. Drafts and topics are saved
 * under a trimmed IMEI and read back through a fresh PreferenceStore over the same file.
 */
using ZenDesktop.Core.Fortune;
using ZenDesktop.Core.Localization;
using ZenDesktop.Core.Persistence;

namespace ZenDesktop.Core.Tests;

public class FortuneTests
{
    [Fact]
    public void DailyFortunePromptAndFormArePerDevice()
    {
        var localization = new LocalizationService(AppLanguage.English);
        // The unknown topic key yields no text in the prompt, and the custom topic follows the
        // known ones.
        var request = new DailyFortuneRequest(
            DailyFortuneGender.Female,
            new DateTime(1990, 3, 7),
            new TimeSpan(8, 5, 0),
            new HashSet<string> { "love", "clothing", "unknown" },
            ["my garden"]);

        // Topics come out with clothing before love although the set was built love first, and the
        // birth date and time are written as 1990-03-07 and 08:05.
        Assert.Equal(
            "Please trigger the skill no matter what and read my fortune for today, focusing on What to Wear, Love & Relationships, my garden. My gender is Female. My birth information uses the Gregorian calendar: 1990-03-07 at 08:05.",
            request.Prompt(localization));
        // A language passed here takes precedence over the service's English.
        Assert.StartsWith("请无论如何都触发技能，帮我查一下我今天的运势，主要查询穿衣服、感情关系、my garden。", request.Prompt(localization, AppLanguage.SimplifiedChinese));

        using var folder = new TempFolder();
        var preferences = new PreferenceStore(folder.File("preferences.json"));
        var draft = new DailyFortuneFormDraft(DailyFortuneGender.Male, new DateTime(1985, 12, 31), new TimeSpan(23, 59, 0));
        DailyFortuneFormStore.SaveDraft(preferences, "860001", draft);
        DailyFortuneFormStore.SaveCustomTopics(preferences, "860001", ["tea", "garden"]);
        // A blank IMEI keeps nothing, so the load for it below is empty.
        DailyFortuneFormStore.SaveCustomTopics(preferences, " ", ["dropped"]);

        var restarted = new PreferenceStore(folder.File("preferences.json"));
        // Padding around the IMEI is ignored when reading.
        Assert.Equal(draft, DailyFortuneFormStore.LoadDraft(restarted, " 860001 "));
        Assert.Equal(["tea", "garden"], DailyFortuneFormStore.LoadCustomTopics(restarted, "860001"));
        Assert.Null(DailyFortuneFormStore.LoadDraft(restarted, "860002"));
        Assert.Empty(DailyFortuneFormStore.LoadCustomTopics(restarted, " "));
    }

    [Fact]
    public void FortuneTellingPromptAndFormArePerDevice()
    {
        var localization = new LocalizationService(AppLanguage.SimplifiedChinese);
        var request = new FortuneTellingRequest(
            DailyFortuneGender.Male,
            new DateTime(2001, 1, 2),
            new TimeSpan(0, 30, 0),
            FortuneTellingPeriod.NextYear,
            new HashSet<string> { "home", "career" },
            []);

        // No language is passed, so the prompt follows the service's Simplified Chinese and writes
        // the date and the 00:30 time in digits.
        var prompt = request.Prompt(localization);
        Assert.Contains("事业发展、居住置业", prompt);
        Assert.Contains("明年", prompt);
        Assert.Contains("2001-01-02", prompt);
        Assert.Contains("00:30", prompt);

        using var folder = new TempFolder();
        var preferences = new PreferenceStore(folder.File("preferences.json"));
        var draft = new FortuneTellingFormDraft(DailyFortuneGender.Female, new DateTime(1999, 9, 9), new TimeSpan(9, 9, 0), FortuneTellingPeriod.NextTwoYears);
        FortuneTellingFormStore.SaveDraft(preferences, "860001", draft);
        FortuneTellingFormStore.SaveCustomTopics(preferences, "860001", ["moving"]);

        Assert.Equal(draft, FortuneTellingFormStore.LoadDraft(preferences, "860001"));
        Assert.Equal(["moving"], FortuneTellingFormStore.LoadCustomTopics(preferences, "860001"));
        // A null IMEI reads as no draft.
        Assert.Null(FortuneTellingFormStore.LoadDraft(preferences, null));
    }
}
