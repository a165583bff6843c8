/*
 * Checks the music helpers: finding an MPEG audio frame header after junk bytes, counting leading
 * silent PCM bytes, estimating how long a buffer plays, and deciding when playback has finished
 * and how far it has progressed.
 */
using ZenDesktop.Core.Music;

namespace ZenDesktop.Core.Tests;

public class AudioHelperTests
{
    [Fact]
    public void ReadsBitrateSilenceDurationsAndCompletion()
    {
        // Junk, then an MPEG-1 Layer III header with bitrate index 9 (128 kbps).
        byte[] mp3 = [0x00, 0xFF, 0x00, 0xFF, 0xFB, 0x90, 0x64, 0x00];
        // The header is found after the leading junk bytes, and its 128 kbps bitrate is reported.
        Assert.Equal(new Mp3AudioInfo(128, 3), Mp3FrameHeader.TryParse(mp3));
        Assert.Null(Mp3FrameHeader.TryParse([0xFF, 0xFB, 0x00, 0x00]));

        byte[] pcm = [0x10, 0x00, 0xF0, 0xFF, 0x40, 0x00, 0x00, 0x00];
        Assert.Equal(4, PcmLeadingSilencePolicy.LeadingSilentByteCount(pcm, 48_000));

        // 480,000 bytes make 10 seconds of Pcm24KMono, which is 48,000 bytes a second, or two
        // bytes per sample at 24 kHz.
        Assert.Equal(TimeSpan.FromSeconds(10), MemoryStreamingAudioBufferPolicy.EstimatedDuration(480_000, MusicStreamFormat.Pcm24KMono));
        // At 128 kbps, 1,200,000 bytes last 75 seconds: 128,000 bits are 16,000 bytes a second,
        // and 1,200,000 / 16,000 = 75.
        Assert.Equal(TimeSpan.FromSeconds(75), MemoryStreamingAudioBufferPolicy.EstimatedDuration(1_200_000, MusicStreamFormat.Mp3, 128));
        // Without a bitrate, an MP3 buffer's duration cannot be worked out, and the estimate is
        // zero.
        Assert.Equal(TimeSpan.Zero, MemoryStreamingAudioBufferPolicy.EstimatedDuration(1_200_000, MusicStreamFormat.Mp3));

        var track = TimeSpan.FromSeconds(180);
        // A position 0.4 s short of a 180 s track counts as finished only with the first flag
        // false and the second true. Flipping either flag gives false.
        Assert.True(MusicPlaybackCompletionPolicy.HasFinished(TimeSpan.FromSeconds(179.6), track, false, true));
        Assert.False(MusicPlaybackCompletionPolicy.HasFinished(TimeSpan.FromSeconds(179.6), track, true, true));
        Assert.False(MusicPlaybackCompletionPolicy.HasFinished(TimeSpan.FromSeconds(179.6), track, false, false));
        Assert.Equal(0.5, MusicPlaybackProgressPolicy.Normalized(TimeSpan.FromSeconds(90), track));
        // A zero-length track gives 0 instead of dividing by zero.
        Assert.Equal(0, MusicPlaybackProgressPolicy.Normalized(TimeSpan.FromSeconds(90), TimeSpan.Zero));
    }
}
