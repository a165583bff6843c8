/*
 * Checks that AppUpdateInfo accepts only a newer update served over HTTPS, and that a forced
 * update saved through PreferencePendingForcedUpdateStore survives a new store over the same
 * preferences file. It also checks which message key each update error kind carries, and that
 * AppVersion compares versions part by part.
 */
using System.Text.Json;
using ZenDesktop.Core.AppUpdate;
using ZenDesktop.Core.Localization;
using ZenDesktop.Core.Persistence;

namespace ZenDesktop.Core.Tests;

public class AppUpdateTests
{
    private static AppUpdateInfo Parse(string json) => AppUpdateInfo.FromJson(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void AcceptsOnlyANewerHttpsUpdateAndKeepsAForcedOneAcrossRestarts()
    {
        var update = Parse("""{"version":"99.1.0","link":"https://updates.example/app.zip","content":"Fixes","isUpdate":true,"isForceUpdate":true}""");
        Assert.True(update.IsValidUpdate);
        // The same newer version is rejected when its link uses plain HTTP.
        Assert.False(Parse("""{"version":"99.1.0","link":"http://updates.example/app.zip","isUpdate":true}""").IsValidUpdate);
        // A version equal to the running one is not an update.
        Assert.False(Parse($$"""{"version":"{{AppVersion.Current}}","link":"https://updates.example/app.zip","isUpdate":true}""").IsValidUpdate);
        Assert.False(Parse("""{"version":"0.0.1","link":"https://updates.example/app.zip","isUpdate":true}""").IsValidUpdate);
        // A link that is not a URI makes parsing itself throw, rather than producing an invalid
        // update.
        Assert.Throws<JsonException>(() => Parse("""{"version":"2.0","link":"not a uri"}"""));

        using var folder = new TempFolder();
        new PreferencePendingForcedUpdateStore(new PreferenceStore(folder.File("preferences.json"))).Save(update);
        // A second store over the same file acts as a restart, and Load returns a record equal to
        // the saved one.
        var restarted = new PreferencePendingForcedUpdateStore(new PreferenceStore(folder.File("preferences.json")));
        Assert.Equal(update, restarted.Load());
        // Saving null clears the pending update.
        restarted.Save(null);
        Assert.Null(restarted.Load());

        Assert.Equal(L10nKey.AppUpdateCheckFailed, new AppUpdateException(AppUpdateErrorKind.ServerCode).MessageKey);
        Assert.Equal(L10nKey.AppUpdateValidationFailed, new AppUpdateException(AppUpdateErrorKind.InvalidSignature).MessageKey);
    }

    /// <summary>
    /// The rows check three rules. "1.10" is above "1.9", so parts compare as numbers and not as
    /// text. "1.2" equals "1.2.0", so missing parts count as zero. A leading "v" is ignored. Only
    /// the sign of the result is compared.
    /// </summary>
    [Theory]
    [InlineData("1.10", "1.9", 1)]
    [InlineData("1.2", "1.2.0", 0)]
    [InlineData("v2.0.1", "2.0.2", -1)]
    public void ComparesVersionsPartByPart(string a, string b, int sign) =>
        Assert.Equal(sign, Math.Sign(AppVersion.Compare(a, b)));
}
