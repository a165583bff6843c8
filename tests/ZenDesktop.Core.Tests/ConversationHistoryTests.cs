/*
 * Checks paged history loading end to end against the shared collection fixture. A signed-in
 * account is seeded with thirteen question-and-answer exchanges, and a ConversationStore is built
 * over voice and image stores in a temporary folder. The first request shows the newest ten user
 * questions and reports that more history is left. LoadMoreHistory then prepends the remaining
 * three and reports no more history. Media saved earlier under a chat item id is joined onto the
 * matching loaded message, on either page.
 */
using ZenDesktop.Core.Characters;
using ZenDesktop.Core.Conversation;
using ZenDesktop.Core.Localization;
using ZenDesktop.Core.Persistence;

namespace ZenDesktop.Core.Tests;

[Collection("stand-in")]
public sealed class ConversationHistoryTests(StandIn standIn)
{
    [Fact]
    public async Task LoadsTheNewestPageThenOlderOnesWithSavedAudioAndImages()
    {
        var account = await standIn.SignInAsync();
        // The returned ids follow seed order, so ids[0] belongs to exchange 1 and ids[12] to
        // exchange 13.
        var ids = await standIn.SeedHistoryAsync(
            account.Imei, Enumerable.Range(1, 13).Select(n => ($"question {n}", $"answer {n}")).ToArray());
        var folder = standIn.NewFolder();
        var voices = new ConversationVoiceStore(Path.Combine(folder, "voices"));
        var images = new ConversationImageStore(Path.Combine(folder, "images"));
        // Saved with replies earlier: audio for the oldest exchange (page 2), an image for the newest.
        voices.Save(new byte[48_000], account.Imei, ids[0], Guid.NewGuid().ToString(), "answer 1", DateTimeOffset.Now);
        images.Save(TaoistConversationImageKind.DailyAlmanac, new TaoistConversationImageInfo { ImageUrl = "https://images.example/a.png" },
            account.Imei, ids[12], Guid.NewGuid().ToString(), "answer 13", DateTimeOffset.Now);
        var store = new ConversationStore(
            new TextChatWebSocketClient(new TextChatWebSocketConfiguration(standIn.ChatEndpoint, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5))),
            account.Manager,
            account.Manager,
            account.Manager,
            new LocalizationService(AppLanguage.English),
            PetCharacterPluginRegistry.Get(PetCharacter.EasternSage),
            voiceStore: voices,
            imageStore: images,
            preferences: new PreferenceStore(Path.Combine(folder, "preferences.json")));

        store.RequestHistoryIfAuthenticated(account.Manager.IsAuthenticated);
        await Eventually.TrueAsync(() => !store.IsLoadingHistory);
        Assert.False(store.HistoryLoadFailed);
        // Thirteen were seeded and ten are shown: questions 4 through 13, oldest first, which
        // leaves exchanges 1 to 3 for the next page.
        Assert.Equal(Enumerable.Range(4, 10).Select(n => $"question {n}"), Texts(store, ConversationRole.User));
        Assert.True(store.HasMoreHistory);
        var newest = store.Messages[^1];
        Assert.Equal(("answer 13", ids[12]), (newest.Text, newest.ServerItemId));
        Assert.Equal("https://images.example/a.png", newest.Image?.Info?.ImageUrl);
        var firstShown = store.Messages[0].Id;

        store.LoadMoreHistory();
        await Eventually.TrueAsync(() => !store.IsLoadingMoreHistory);
        Assert.Equal(Enumerable.Range(1, 13).Select(n => $"answer {n}"), Texts(store, ConversationRole.ZenMaster));
        Assert.False(store.HasMoreHistory);
        // The anchor names the message that headed the list before the prepend, question 4.
        Assert.Equal(firstShown, store.HistoryPrependAnchorId);
        var oldest = store.Messages.Single(message => message.ServerItemId == ids[0]);
        Assert.Equal(TimeSpan.FromSeconds(1), oldest.Audio?.Duration);
        Assert.True(File.Exists(oldest.Audio?.FilePath));
    }

    /// <summary>
    /// Keeps the order of Messages, so these asserts also check chronological order.
    /// </summary>
    private static IEnumerable<string> Texts(ConversationStore store, ConversationRole role) =>
        store.Messages.Where(message => message.Role == role).Select(message => message.Text);
}
