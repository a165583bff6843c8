/*
 * Music playback contracts: playback phases, content types, stream formats, integer query codes,
 * an audio player that streams from a URI and raises change and end events, and a service that
 * skips to the next track for a pet character.
 */
namespace ZenDesktop.Core.Music;

public enum MusicPlaybackPhase
{
    Ready,
    Loading,
    Playing,
    Paused,
    Failed,
}

public enum MusicPlaybackType
{
    Healing,
    SingingBowl,
    SutraRecitation,
}

public enum MusicStreamFormat
{
    Mp3,
    Pcm24KMono,
}

/// <summary>
/// These are plain int constants rather than an enum, which matches the int audioQueryType
/// parameter of IMusicPlayerService.SkipToNextMusicAndPlayAsync.
/// </summary>
public static class MusicAudioQueryType
{
    public const int HealingMusic = 0;
    public const int SingingBowl = 1;
}

public interface IMusicAudioPlayer
{
    event EventHandler Changed;

    event EventHandler PlaybackEnded;

    bool IsPlaying { get; }

    bool IsPaused { get; }

    TimeSpan Progress { get; }

    TimeSpan Duration { get; }

    bool HasReachedEnd { get; }

    bool IsDownloadFinished { get; }

    Task StartAsync(
        Uri source,
        MusicStreamFormat format,
        CancellationToken cancellationToken = default);

    void Pause();

    bool Resume();

    void Stop();
}

public interface IMusicPlayerService
{
    bool IsMusicPlayerAuthenticated { get; }

    Task<SkipToNextMusicResponse> SkipToNextMusicAndPlayAsync(
        Core.Characters.PetCharacter character,
        int audioQueryType,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<BuddhaSutraAudio>> FetchAllBuddhaSutraRecitationAudiosAsync(
        CancellationToken cancellationToken = default);

}
