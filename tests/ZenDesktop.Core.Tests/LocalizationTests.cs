/*
 * Checks reading, formatting and switching of localized strings, and that LanguageChanged fires
 * only when the language really changes.
 */
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Tests;

public class LocalizationTests
{
    [Fact]
    public void ReadsFormatsAndSwitchesLanguage()
    {
        var localization = new LocalizationService(AppLanguage.English);
        var changes = 0;
        localization.LanguageChanged += (_, _) => changes++;

        Assert.Equal("Quit", localization[L10nKey.Quit]);
        // Text with an explicit language ignores the current one.
        Assert.Equal("退出", localization.Text(L10nKey.Quit, AppLanguage.SimplifiedChinese));
        Assert.Equal(
            "I want to start meditating. The meditation theme is: Calm",
            localization.Format(L10nKey.MeditationThemeRequestCommandFormat, "Calm"));

        localization.SetLanguage(AppLanguage.SimplifiedChinese);
        // Setting the language already in use raises no event, so only one change is counted.
        localization.SetLanguage(AppLanguage.SimplifiedChinese);

        Assert.Equal(1, changes);
        Assert.Equal("退出", localization[L10nKey.Quit]);
        Assert.Equal("我想要开始冥想，冥想主题为 ： 静", localization.Format(L10nKey.MeditationThemeRequestCommandFormat, "静"));
    }
}
