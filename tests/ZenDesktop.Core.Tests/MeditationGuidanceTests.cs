using ZenDesktop.Core.Conversation;
using ZenDesktop.Core.Localization;
using ZenDesktop.Core.Meditation;

namespace ZenDesktop.Core.Tests;

[Collection("stand-in")]
public sealed class MeditationGuidanceTests(StandIn standIn)
{
    [Fact]
    public async Task LoadsTheThemesInTheAppLanguage()
    {
        var account = await standIn.SignInAsync();
        var store = new MeditationStore(
            new TextChatWebSocketClient(new TextChatWebSocketConfiguration(standIn.ChatEndpoint, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5))),
            account.Manager,
            new NullConversationAudioPlayer(),
            account.Manager,
            new LocalizationService(AppLanguage.English));
        store.SelectDeviceImei(account.Imei);

        await store.LoadGuidancesAsync(AppLanguage.English);
        Assert.Null(store.GuidanceFailureKey);
        Assert.Equal(["Watching the breath", "Body scan", "Loving kindness", "Counting breaths"], store.Guidances.Select(item => item.Name));

        await store.LoadGuidancesAsync(AppLanguage.SimplifiedChinese);
        Assert.Equal("观呼吸", store.Guidances[0].Name);
    }
}
