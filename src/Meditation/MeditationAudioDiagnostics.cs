/*
 * Writes a captured PCM pre-roll to disk for inspection, but only when the
 * ZEN_MEDITATION_AUDIO_DIAGNOSTICS environment variable is exactly "1". Each stream gets a WAV
 * file and a text report that share a name built from the stream id. The report gives the format,
 * length and duration, then one peak and RMS line for each second of audio.
 */
using System.IO;
using System.Text;
using ZenDesktop.Core.Conversation;

namespace ZenDesktop.Core.Meditation;

internal static class MeditationAudioDiagnostics
{
    private const string EnabledVariable = "ZEN_MEDITATION_AUDIO_DIAGNOSTICS";

    public static void SavePreroll(Guid streamId, byte[] pcm)
    {
        // The comparison is ordinal and exact, so values such as "true" or " 1" leave diagnostics
        // off.
        if (!string.Equals(Environment.GetEnvironmentVariable(EnabledVariable), "1",
                StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            var directory = Path.Combine(Path.GetTempPath(), "The Inward Pioneer", "MeditationAudioDiagnostics");
            Directory.CreateDirectory(directory);
            // The "N" format writes the Guid as 32 hex digits with no hyphens, so the name is safe
            // in a path.
            var basePath = Path.Combine(directory, $"{streamId:N}-preroll");
            File.WriteAllBytes($"{basePath}.wav", WavEncoder.Encode(pcm));
            File.WriteAllText($"{basePath}.txt", BuildAmplitudeReport(pcm), new UTF8Encoding(false));
        }
        catch (Exception)
        {
            // Diagnostics must never influence playback.
        }
    }

    private static string BuildAmplitudeReport(byte[] pcm)
    {
        const int bytesPerSecond = TtsPcmStreamSession.BytesPerSecond;
        // A final partial second still gets its own line, so a buffer 2.5 seconds long produces
        // lines for seconds 00, 01 and 02.
        var secondCount = (int)Math.Ceiling(pcm.Length / (double)bytesPerSecond);
        var report = new StringBuilder();
        report.AppendLine($"format={TtsPcmStreamSession.SampleRate}Hz mono 16-bit PCM");
        report.AppendLine($"bytes={pcm.Length}");
        report.AppendLine($"durationSeconds={pcm.Length / (double)bytesPerSecond:F3}");

        for (var second = 0; second < secondCount; second++)
        {
            var start = second * bytesPerSecond;
            var end = Math.Min(pcm.Length, start + bytesPerSecond);
            var peak = 0;
            double sumOfSquares = 0;
            var sampleCount = 0;
            // The "offset + 1 < end" test skips a trailing odd byte rather than reading past the
            // bucket.
            for (var offset = start; offset + 1 < end; offset += 2)
            {
                // The two bytes are combined little-endian into a signed 16-bit sample.
                short sample = (short)(pcm[offset] | (pcm[offset + 1] << 8));
                // The cast to int comes first because Math.Abs on a short of -32768 throws; as an
                // int the peak can reach 32768.
                peak = Math.Max(peak, Math.Abs((int)sample));
                sumOfSquares += sample * (double)sample;
                sampleCount++;
            }

            // A bucket with no complete sample, such as a lone trailing byte, reports an RMS of 0.
            var rms = sampleCount == 0 ? 0 : Math.Sqrt(sumOfSquares / sampleCount);
            report.AppendLine($"second={second:00} peak={peak} rms={rms:F2}");
        }

        return report.ToString();
    }
}
