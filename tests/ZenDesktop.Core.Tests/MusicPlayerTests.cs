/*
 * Drives MusicPlayerStore for one signed-in device. The tests cover healing music as the default,
 * walking the sutra catalogue by category, and resuming a saved sutra track through shared
 * preferences. They also cover advancing when a track ends and failing on an expired balance.
 * NewStore builds each store over a fresh preferences file unless one is passed in. EndingPlayer
 * lets a test end a track on demand and see which sources were started.
 */
using ZenDesktop.Core.Characters;
using ZenDesktop.Core.Localization;
using ZenDesktop.Core.Music;
using ZenDesktop.Core.Persistence;

namespace ZenDesktop.Core.Tests;

[Collection("stand-in")]
public sealed class MusicPlayerTests(StandIn standIn)
{
    private const PetCharacter Sage = PetCharacter.EasternSage;

    private (MusicPlayerStore Store, PreferenceStore Preferences, SignedIn Account) NewStore(
        SignedIn account, PreferenceStore? preferences = null, IMusicAudioPlayer? player = null)
    {
        preferences ??= new PreferenceStore(Path.Combine(standIn.NewFolder(), "preferences.json"));
        var store = new MusicPlayerStore(account.Manager, preferences, player);
        store.SelectDeviceImei(account.Imei);
        return (store, preferences, account);
    }

    [Fact]
    public async Task PlaysHealingMusicAndWalksTheSutraCatalogue()
    {
        var (store, preferences, account) = NewStore(await standIn.SignInAsync());
        // With no type selected, a toggle starts healing music.
        await store.TogglePlaybackAsync(Sage);
        Assert.Equal((MusicPlaybackType.Healing, MusicPlaybackPhase.Playing), (store.PlaybackType, store.Phase));

        await store.PrepareSutraCatalogAsync(AppLanguage.English);
        Assert.Equal(["Avatamsaka", "Prajna", "Pure Land"], store.SutraCategories);
        store.SelectType(MusicPlaybackType.SutraRecitation);
        await store.SelectSutraCategoryAsync("Pure Land", Sage);
        await store.TogglePlaybackAsync(Sage);
        // This is the first track of the Pure Land category, numbered within that category's two
        // tracks.
        Assert.Equal(("Amitabha_Sutra", "Pure Land", 1, 2),
            (store.CurrentTrackTitle, store.CurrentTrackCategory, store.SutraTrackNumber, store.SutraTrackCount));
        await store.LoadNextTrackAsync(Sage);
        // Two steps through a two-track category wrap back to the first track.
        await store.LoadNextTrackAsync(Sage);
        Assert.Equal("Amitabha_Sutra", store.CurrentTrackTitle);
        // Going back from the first track wraps to the category's last.
        await store.LoadPreviousSutraTrackAsync(Sage);
        Assert.Equal(("Infinite_Life_Sutra", MusicPlaybackPhase.Playing), (store.CurrentTrackTitle, store.Phase));
        // The current sutra audio id is stored in the preferences under this device's IMEI.
        var saved = BuddhaSutraAudioCache.CurrentAudioId(preferences, account.Imei);
        Assert.Equal(store.CurrentSutraAudio?.Id, saved);

        // Another start on the same preferences resumes at the saved track.
        var (again, _, _) = NewStore(account, preferences);
        again.SelectType(MusicPlaybackType.SutraRecitation);
        await again.TogglePlaybackAsync(Sage);
        // With no category chosen, the track is counted among five tracks rather than the
        // category's two.
        Assert.Equal((saved, 4, 5), (again.CurrentSutraAudio?.Id, again.SutraTrackNumber, again.SutraTrackCount));
    }

    [Fact]
    public async Task AdvancesToTheNextTrackWhenOneEnds()
    {
        var player = new EndingPlayer();
        var (store, _, _) = NewStore(await standIn.SignInAsync(), player: player);
        store.SelectType(MusicPlaybackType.SingingBowl);
        await store.TogglePlaybackAsync(Sage);

        player.End();
        // PlaybackEnded makes the store start the next singing bowl track on its own.
        await Eventually.TrueAsync(() => player.Sources.Count == 2 && store.Phase == MusicPlaybackPhase.Playing);
        Assert.EndsWith("/1_1_Morning_bowl.mp3", player.Sources[0].AbsoluteUri);
        Assert.EndsWith("/1_2_Deep_bowl.mp3", player.Sources[1].AbsoluteUri);
    }

    [Fact]
    public async Task AnExpiredTrialFailsPlaybackWithTheFreeQuotaMessage()
    {
        var (store, _, account) = NewStore(await standIn.SignInAsync());
        await standIn.ExpireBalanceAsync(account.Imei);
        var keys = new List<L10nKey>();
        store.SubscriptionExpired += (_, key) => keys.Add(key);

        await store.TogglePlaybackAsync(Sage);

        Assert.Equal([L10nKey.MembershipFreeQuotaExpiredMessage], keys);
        // The type is cleared along with the failure, and the account stays signed in.
        Assert.Equal((MusicPlaybackPhase.Failed, null), (store.Phase, store.PlaybackType));
        Assert.True(account.Manager.IsAuthenticated);
    }

    /// <summary>
    /// Plays nothing, remembers what it was given, and ends the track when told.
    /// </summary>
    private sealed class EndingPlayer : IMusicAudioPlayer
    {
        public event EventHandler? Changed;
        /// <summary>
        /// Raised only from End, never by StartAsync.
        /// </summary>
        public event EventHandler? PlaybackEnded;

        public List<Uri> Sources { get; } = [];
        public bool IsPlaying { get; private set; }
        public bool IsPaused => false;
        public TimeSpan Progress => TimeSpan.Zero;
        public TimeSpan Duration => TimeSpan.FromSeconds(2);
        /// <summary>
        /// Never reports an end on its own; only End finishes a track.
        /// </summary>
        public bool HasReachedEnd => false;
        public bool IsDownloadFinished => true;

        public Task StartAsync(Uri source, MusicStreamFormat format, CancellationToken cancellationToken = default)
        {
            // Each started source is logged in order, which the advance test reads.
            Sources.Add(source);
            IsPlaying = true;
            Changed?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public void End()
        {
            IsPlaying = false;
            PlaybackEnded?.Invoke(this, EventArgs.Empty);
        }

        public void Pause() => IsPlaying = false;
        public bool Resume() => IsPlaying = true;
        public void Stop() => IsPlaying = false;
    }
}
