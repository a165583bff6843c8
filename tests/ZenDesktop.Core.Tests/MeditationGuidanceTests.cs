/*
 * Covers loading meditation guidance themes in a requested language, and how
 * MeditationAudioPipeline behaves when its output never starts. The pipeline is fed PCM, told that
 * the stream has ended, and then awaited for its playback decision and decode completion, while
 * the output logs what it was handed.
 */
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

        // The argument, not the service's English, picks the language of the names.
        await store.LoadGuidancesAsync(AppLanguage.SimplifiedChinese);
        Assert.Equal("观呼吸", store.Guidances[0].Name);
    }

    [Fact]
    public async Task APlayerThatDoesNotStartIsHandedThePrerollOnceAndNothingAfter()
    {
        var player = new UnstartedPlayer();
        var failures = 0;
        // Actions run inline rather than being posted to a UI thread.
        var pipeline = new MeditationAudioPipeline(player, Guid.NewGuid(), action => action());
        pipeline.PlaybackFailed += (_, _) => failures++;
        // The streaming threshold in bytes, at 48,000 bytes per second; the int cast drops any
        // fraction of a second.
        var preroll = (int)TtsPcmStreamSession.StreamingThreshold.TotalSeconds * 48_000;
        // After the preroll come two 4,800-byte chunks, a tenth of a second each.
        foreach (var size in new[] { preroll, 4_800, 4_800 })
            pipeline.EnqueuePcm(new byte[size]);
        pipeline.MarkReceiveFinished();

        Assert.False(await pipeline.WaitForPlaybackDecisionAsync());
        await pipeline.WaitForDecodeCompletedAsync();
        // Leaves time for any late handoff to the output to show up in Loaded before the asserts.
        await Task.Delay(300);
        pipeline.Dispose();
        // Only the preroll was loaded, no chunk was appended after it, and the failure was
        // reported once.
        Assert.Equal([preroll], player.Loaded);
        Assert.Equal(1, failures);
    }

    /// <summary>
    /// An output that takes the audio it is given and never reports playing.
    /// </summary>
    private sealed class UnstartedPlayer : IConversationAudioPlayer
    {
        public event EventHandler? Changed { add { } remove { } }
        public List<int> Loaded { get; } = [];
        public Guid? MessageId => null;
        public bool IsPlaying => false;
        public bool IsPaused => false;
        public TimeSpan Progress => TimeSpan.Zero;
        public TimeSpan Duration => TimeSpan.Zero;
        public void Stop() { }
        public void PauseIfPlaying() { }
        public void ToggleFile(Guid messageId, string filePath) { }
        /// <summary>
        /// Loads are logged as positive lengths and chunk appends as negative ones, so one list
        /// records both kinds and their order.
        /// </summary>
        public void ToggleMemory(Guid messageId, byte[] pcm, bool isFinal) => Loaded.Add(pcm.Length);
        public void SeekFile(Guid messageId, string filePath, TimeSpan time) { }
        public void SeekMemory(Guid messageId, byte[] pcm, bool isFinal, TimeSpan time) { }
        public void AppendMemory(Guid messageId, byte[] pcm, bool isFinal) { }
        public void AppendMemoryChunk(Guid messageId, byte[] pcm, bool isFinal) => Loaded.Add(-pcm.Length);
    }
}
