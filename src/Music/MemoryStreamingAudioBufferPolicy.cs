/*
 * Estimates playing time from a byte count. PCM uses its fixed byte rate, while other formats need
 * a positive MP3 bitrate and otherwise report zero.
 */
namespace ZenDesktop.Core.Music;

// Startup buffer length and duration estimates for streamed audio.
public static class MemoryStreamingAudioBufferPolicy
{
    public static readonly TimeSpan StartupDuration = TimeSpan.FromSeconds(30);

    public static TimeSpan EstimatedDuration(
        int audioByteCount,
        MusicStreamFormat format,
        int? mp3BitrateKbps = null)
    {
        if (format == MusicStreamFormat.Pcm24KMono)
        {
            // 16-bit mono at 24 kHz is 48,000 bytes per second, so 480,000 bytes estimate 10
            // seconds.
            var bytesPerSecond = 24_000 * sizeof(short);
            return bytesPerSecond > 0
                ? TimeSpan.FromSeconds(audioByteCount / (double)bytesPerSecond)
                : TimeSpan.Zero;
        }

        return (mp3BitrateKbps is > 0)
            ? TimeSpan.FromSeconds(audioByteCount * 8.0 / (mp3BitrateKbps.Value * 1000.0))
            : TimeSpan.Zero;
    }
}
