/*
 * Runs the conversation, meditation and reminder stores over the chat socket against the shared
 * fixture. Each test signs in a fresh account. A per-test temp folder holds the voice, image,
 * reminder-image and preferences files, and localization is English. The tests use the one
 * character plugin and a NullConversationAudioPlayer, whose IsPlaying, Duration and Progress stand
 * for real playback. Most checks wait on store events or poll with Eventually, because replies,
 * images and reminders arrive asynchronously.
 */
using ZenDesktop.Core.Characters;
using ZenDesktop.Core.Conversation;
using ZenDesktop.Core.Localization;
using ZenDesktop.Core.Meditation;
using ZenDesktop.Core.Persistence;
using ZenDesktop.Core.Reminder;

namespace ZenDesktop.Core.Tests;

/// <summary>
/// The jobs that run over the chat socket, through the stores as a shell joins them, against the
/// stand-in.
/// </summary>
[Collection("stand-in")]
public sealed class ChatSocketTests(StandIn standIn) : IDisposable
{
    private static readonly IPetCharacterPlugin Plugin = PetCharacterPluginRegistry.Get(PetCharacter.EasternSage);
    /// <summary>
    /// The same 50 ms polling steps are shared by conversation image generation and the reminder
    /// fetcher.
    /// </summary>
    private static readonly TaoistImagePollingConfiguration Polling =
        new(TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(50), TimeSpan.FromSeconds(10));

    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own folder, removed
    /// in Dispose.
    /// </summary>
    private readonly TempFolder _folder = new();
    private readonly LocalizationService _localization = new(AppLanguage.English);

    public void Dispose() => _folder.Dispose();

    private TextChatWebSocketClient Client(bool receivesOpus = false) =>
        new(new TextChatWebSocketConfiguration(standIn.ChatEndpoint, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30)), receivesOpus);

    /// <summary>
    /// The account's manager fills three constructor parameters. The preferences file is the same
    /// one the J4 test reads back.
    /// </summary>
    private ConversationStore Conversation(SignedIn account, NullConversationAudioPlayer? player = null) =>
        new(Client(), account.Manager, account.Manager, account.Manager, _localization, Plugin, player ?? new NullConversationAudioPlayer(),
            new ConversationVoiceStore(_folder.File("voices")), new ConversationImageStore(_folder.File("images")),
            new PreferenceStore(_folder.File("preferences.json")), Polling);

    private static ConversationMessage LastReply(ConversationStore store) =>
        store.Messages.Last(message => message.Role == ConversationRole.ZenMaster);

    [Fact]
    public async Task J4_TheReplyStreamsInAndAnExpiredSubscriptionBecomesAServiceMessage()
    {
        var account = await standIn.SignInAsync();
        var store = Conversation(account);
        // Registering a use with an IMEI bumps a starter-use counter stored under a key scoped to
        // that IMEI.
        store.BeginConversation(registersUse: true, deviceImei: account.Imei);
        Assert.Equal(_localization[Plugin.Copy.InitialGreetingKey], Assert.Single(store.Messages).Text);
        Assert.True(store.ShowsConversationStarters);
        // A fresh PreferenceStore over the same file reads 1, so the count was written to disk.
        Assert.Equal(1, new PreferenceStore(_folder.File("preferences.json"))
            .GetInt(ImeiScopedStorage.PreferenceKey(ConversationStore.StarterUseKeyPrefix, account.Imei)!));
        // LanguageDidChange re-renders the greeting in the new language. English is restored so
        // later lookups match the store's text.
        _localization.SetLanguage(AppLanguage.SimplifiedChinese);
        store.LanguageDidChange();
        Assert.Equal(_localization.Text(Plugin.Copy.InitialGreetingKey, AppLanguage.SimplifiedChinese), store.Messages[0].Text);
        _localization.SetLanguage(AppLanguage.English);

        // The fixture's reply begins by echoing the question, and its audio is saved to a file
        // when the reply completes.
        await store.SendAsync("How do I find calm?");
        var reply = LastReply(store);
        Assert.StartsWith("You said: \u201cHow do I find calm?\u201d.", reply.Text);
        Assert.False(reply.IsStreaming);
        Assert.Equal(ConversationAudioState.Complete, reply.Audio!.State);
        Assert.True(reply.Audio.Duration >= TimeSpan.FromSeconds(1) && File.Exists(reply.Audio.FilePath));
        var history = await account.Manager.FetchConversationHistoryAsync(account.Imei, DateTimeOffset.Now, 1, 10);
        // The reply's ServerItemId is the id of the newest history item, which holds the question.
        Assert.Equal((reply.ServerItemId, "How do I find calm?"), (history.History[0].Id, history.History[0].UserMessage));
        Assert.False(store.IsInteractionLocked);

        // After the balance expires, a send raises SubscriptionExpired with the quota key. The
        // localized notice becomes the last message, placed after the user's text.
        await standIn.ExpireBalanceAsync(account.Imei);
        L10nKey? expired = null;
        store.SubscriptionExpired += (_, key) => expired = key;
        await store.SendAsync("Are you there?");
        Assert.Equal(L10nKey.MembershipFreeQuotaExpiredMessage, expired);
        Assert.Equal(_localization[L10nKey.MembershipFreeQuotaExpiredMessage], store.Messages[^1].Text);
        Assert.Equal("Are you there?", store.Messages[^2].Text);

        // Signing out empties the message list.
        store.ClearForSignOut();
        Assert.Empty(store.Messages);
    }

    [Fact]
    public async Task J5_AVoiceMessageIsShownAsItsTranscriptionAndAnswered()
    {
        var account = await standIn.SignInAsync();
        var store = Conversation(account);
        store.BeginConversation();

        // The fixture's transcription names the voice message's byte count. It is shown as the
        // user's message and echoed in the reply.
        await store.SendVoiceAsync(new byte[70_000]);

        Assert.Equal("Voice message of 70000 bytes", store.Messages[^2].Text);
        Assert.Contains("Voice message of 70000 bytes", LastReply(store).Text);
        Assert.NotNull(LastReply(store).Audio);
    }

    [Fact]
    public async Task J7_ReplyAudioPlaysFromMemoryWhileStreamingThenFromTheSavedWav()
    {
        var account = await standIn.SignInAsync();
        var player = new NullConversationAudioPlayer();
        var store = Conversation(account, player);
        store.BeginConversation();
        var toggled = false;
        TimeSpan? startedWith = null;
        // A reply of over 30 seconds is playable before it ends; it is started the moment it is.
        store.Changed += (_, _) =>
        {
            // Playback is started the first time the last message's audio is Ready with no file
            // yet, that is, while it is still streaming. The player's duration at that moment is
            // recorded.
            if (!toggled && store.Messages[^1].Audio is { State: ConversationAudioState.Ready, FilePath: null })
            {
                toggled = true;
                store.ToggleAudioPlayback(store.Messages[^1].Id);
                startedWith = player.Duration;
            }
        };

        await store.SendAsync(_localization[L10nKey.MeditationRequestCommand]);
        var reply = LastReply(store);
        // Audio becomes playable only once at least StreamingThreshold has been buffered.
        Assert.True(startedWith >= TtsPcmStreamSession.StreamingThreshold);
        Assert.True(player.IsPlaying && player.MessageId == reply.Id);
        // A longer duration later shows that streamed chunks kept reaching the player after
        // playback began.
        Assert.True(player.Duration > startedWith, "chunks after the start reach the player");

        // Toggling a playing message pauses it.
        store.ToggleAudioPlayback(reply.Id);
        Assert.True(player.IsPaused);
        store.StopAudioPlayback();
        // After stopping, the saved reply is a WAV file, which starts with "RIFF".
        Assert.StartsWith("RIFF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(reply.Audio!.FilePath!), 0, 4));
        // Toggling now plays from the saved file, whose length matches the reply's duration to two
        // decimal places.
        store.ToggleAudioPlayback(reply.Id);
        Assert.True(player.IsPlaying);
        Assert.Equal(reply.Audio.Duration.TotalSeconds, player.Duration.TotalSeconds, 2);
        store.SeekAudioPlayback(reply.Id, TimeSpan.FromSeconds(10));
        Assert.Equal(TimeSpan.FromSeconds(10), player.Progress);
    }

    [Fact]
    public async Task J8_TheGeneratedImageLandsOnTheBubbleAndInHistoryEvenAfterTheChatIsClosed()
    {
        var account = await standIn.SignInAsync();
        var store = Conversation(account);
        store.BeginConversation();
        // Continuations run asynchronously, so TrySetResult inside the Changed handler does not
        // resume the test inline.
        var generating = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        store.Changed += (_, _) =>
        {
            if (store.Messages[^1].Image?.State == ConversationImageState.Generating)
                generating.TrySetResult();
        };

        // The send is not awaited yet, so the test can close the chat while the image is being
        // generated.
        var send = store.SendAsync(_localization[L10nKey.DailyAlmanacPrompt]);
        await generating.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The window closes while the image is still being made; its notices keep coming.
        store.CancelActiveConversation(preservingImageGeneration: true);
        await send;
        var reply = LastReply(store);
        // Eventually polls until the image becomes Ready, which happens after the send has
        // returned.
        await Eventually.TrueAsync(() => reply.Image?.State == ConversationImageState.Ready);
        Assert.Equal(TaoistConversationImageKind.DailyAlmanac, reply.Image!.Kind);
        Assert.NotNull(reply.Image.Info!.NormalizedImageUrl);

        // A new store over the same folders and account shows that the finished image was also
        // recorded in the server history.
        var reopened = Conversation(account);
        reopened.RequestHistoryIfAuthenticated(isAuthenticated: true);
        await Eventually.TrueAsync(() => !reopened.IsLoadingHistory);
        var fromHistory = reopened.Messages.Single(message => message.ServerItemId == reply.ServerItemId);
        Assert.Equal(ConversationImageState.Ready, fromHistory.Image?.State);
        Assert.Equal(reply.Image.Info.ImageUrl, fromHistory.Image!.Info!.ImageUrl);
    }

    [Fact]
    public async Task J9_OpusMeditationPlaysAfterThePrerollPausesMovesOnAndStops()
    {
        var account = await standIn.SignInAsync();
        var player = new NullConversationAudioPlayer();
        // Meditation uses an Opus client, and the account's manager fills two separate parameters.
        var store = new MeditationStore(Client(receivesOpus: true), account.Manager, player, account.Manager, _localization);
        var heldSocket = false;
        // `|=` keeps the flag true once any change has seen the shared socket in use.
        store.Changed += (_, _) => heldSocket |= MeditationActivityState.Shared.IsUsingWebSocket;
        await store.LoadGuidancesAsync(AppLanguage.English);
        Assert.True(store.Guidances.Count >= 2);

        // The first primary action starts a guidance, which buffers until enough audio has arrived
        // to play.
        store.PerformPrimaryAction(AppLanguage.English);
        Assert.Equal(MeditationPlaybackPhase.Buffering, store.Phase);
        await Eventually.TrueAsync(() => store.IsPlaying, 30_000);
        Assert.True(heldSocket);
        Assert.Equal("Letting go", store.Topic);
        Assert.True(player.Duration >= TtsPcmStreamSession.StreamingThreshold);

        // Later primary actions toggle between pause and play.
        store.PerformPrimaryAction(AppLanguage.English);
        Assert.True(store.IsPaused);
        store.PerformPrimaryAction(AppLanguage.English);
        Assert.True(store.IsPlaying);

        // Requesting the next guidance after the first moves to the second one, which buffers
        // again under its own name.
        store.SelectGuidance(store.Guidances[0]);
        store.RequestNext(AppLanguage.English);
        Assert.Equal((MeditationPlaybackPhase.Buffering, store.Guidances[1].Name), (store.Phase, store.Topic));
        await Eventually.TrueAsync(() => store.IsPlaying, 30_000);
        Assert.Equal(store.Guidances[1].Id, store.SelectedGuidanceId);

        // Stop returns the store to Idle and stops the player.
        store.Stop();
        Assert.Equal(MeditationPlaybackPhase.Idle, store.Phase);
        Assert.False(player.IsPlaying);
        // The socket-use flag lives in shared process-wide state, so it is checked clear after
        // Stop.
        Assert.False(MeditationActivityState.Shared.IsUsingWebSocket);
    }

    [Fact]
    public async Task J15_AReminderDueInMinutesIsPrefetchedAndDeliveredAtItsTime()
    {
        var account = await standIn.SignInAsync();
        var store = new DailyAlmanacReminderStore(
            new PreferenceStore(_folder.File("preferences.json")), PetReminderContentKind.DailyAlmanac, _folder.File("reminder-images"));
        // The test controls the clock through `now`, which the scheduler reads through its lambda.
        var now = DateTimeOffset.Now;
        var due = now.AddMinutes(25);
        Assert.Equal(DailyAlmanacReminderAddResult.Added, store.Add(
            DailyAlmanacReminderScheduleKind.Once, DateOnly.FromDateTime(due.DateTime), TimeOnly.FromDateTime(due.DateTime), [], now: now));
        // Times below are taken from the store's own occurrence, not from `due`.
        var occurrence = store.OccurrenceDate(store.Reminders[0], due)!.Value;
        using var http = new HttpClient();
        // The fetcher gets a new chat client from the factory for each fetch.
        var fetcher = new DailyAlmanacReminderWebSocketFetcher(() => Client(), account.Manager, account.Manager, http, Polling);
        var center = new DailyAlmanacReminderDeliveryCenter();
        var scheduler = new DailyAlmanacReminderScheduler(
            store, _localization, Plugin, fetcher: fetcher, deliveryCenter: center, now: () => now);

        // Five minutes before the occurrence, inside its 25-minute lead, Process prefetches the
        // payload but delivers nothing.
        now = occurrence - TimeSpan.FromMinutes(5);
        scheduler.Process(now);
        await Eventually.TrueAsync(() => store.Reminders[0].Payload is not null, 15_000);
        Assert.False(center.TryDequeue(out _));

        // At the occurrence time, the prefetched reminder is delivered with its text and a local
        // image file.
        now = occurrence;
        scheduler.Process(now);
        Assert.True(center.TryDequeue(out var delivery));
        Assert.StartsWith("Today's almanac for", delivery.Text);
        Assert.True(delivery.ImageUri is { IsFile: true } image && File.Exists(image.LocalPath));
        // Stop ends the scheduler.
        scheduler.Stop();
    }
}
