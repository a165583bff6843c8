/*
 * Two pure checks on playback position: whether a fully downloaded track has stopped near its end,
 * and the position as a fraction of the duration.
 */
namespace ZenDesktop.Core.Music;

public static class MusicPlaybackCompletionPolicy
{
    public static bool HasFinished(
        TimeSpan currentTime,
        TimeSpan duration,
        bool isActivelyPlaying,
        bool isDownloadFinished)
    {
        if (!isDownloadFinished || isActivelyPlaying || duration <= TimeSpan.Zero)
            return false;

        // A half-second tolerance counts a 60 s track stopped at 59.6 s as finished.
        return currentTime >= duration - TimeSpan.FromSeconds(0.5);
    }
}

public static class MusicPlaybackProgressPolicy
{
    public static double Normalized(TimeSpan currentTime, TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero)
            return 0;
        return Math.Clamp(currentTime.TotalSeconds / duration.TotalSeconds, 0, 1);
    }
}
