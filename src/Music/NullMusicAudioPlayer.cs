/*
 * Stands in for a real player: it tracks play, pause and stop flags but produces no audio, never
 * advances Progress and never raises events, since both event accessors discard handlers.
 */
namespace ZenDesktop.Core.Music;

/// <summary>
/// <para xml:lang="en">A silent player used when no audio output is supplied.</para>
/// </summary>
public sealed class NullMusicAudioPlayer : IMusicAudioPlayer
{
    public event EventHandler? Changed
    {
        add { }
        remove { }
    }

    public event EventHandler? PlaybackEnded
    {
        add { }
        remove { }
    }

    public bool IsPlaying { get; private set; }
    public bool IsPaused { get; private set; }
    public TimeSpan Progress { get; private set; }
    public TimeSpan Duration { get; private set; } = TimeSpan.FromSeconds(1);
    /// <summary>
    /// With Duration fixed at 1 second and Progress left at zero, this is false (0 ms is less than
    /// 950 ms), so Resume always succeeds and MusicPlayerStore never sees a track end from this
    /// player.
    /// </summary>
    public bool HasReachedEnd => Progress >= Duration - TimeSpan.FromMilliseconds(50);
    public bool IsDownloadFinished { get; private set; }

    public Task StartAsync(Uri source, MusicStreamFormat format, CancellationToken cancellationToken = default)
    {
        IsPlaying = true;
        IsPaused = false;
        IsDownloadFinished = true;
        Progress = TimeSpan.Zero;
        return Task.CompletedTask;
    }

    public void Pause()
    {
        IsPlaying = false;
        IsPaused = true;
    }

    public bool Resume()
    {
        if (HasReachedEnd)
        {
            return false;
        }

        IsPlaying = true;
        IsPaused = false;
        return true;
    }

    public void Stop()
    {
        IsPlaying = false;
        IsPaused = false;
        Progress = TimeSpan.Zero;
        IsDownloadFinished = false;
    }
}
