namespace ZenDesktop.Core.Music;

/// <summary>
/// <para xml:lang="en">Measures the near-silent 16-bit PCM bytes at the start of a stream, up to a time limit.</para>
/// </summary>
public static class PcmLeadingSilencePolicy
{
    public const int AmplitudeThreshold = 32;

    public static readonly TimeSpan MaximumTrimDuration = TimeSpan.FromSeconds(15);

    public static int LeadingSilentByteCount(byte[] data, int bytesPerSecond)
    {
        // The scan stops at an even byte count and at 15 seconds. For example, 48000 bytes per
        // second gives at most 720000 bytes.
        var scanLength = Math.Min(
            data.Length - data.Length % 2,
            (int)(MaximumTrimDuration.TotalSeconds * bytesPerSecond));
        var offset = 0;
        while (offset + 1 < scanLength)
        {
            // Samples are little-endian. A sample whose magnitude is at most 32 counts as silent,
            // and the result is always even.
            var sample = (short)(data[offset] | (data[offset + 1] << 8));
            if (sample > AmplitudeThreshold || sample < -AmplitudeThreshold)
            {
                break;
            }

            offset += 2;
        }

        return offset;
    }
}
