/*
 * Scans up to the first 128 KiB of a buffer, byte by byte, for the first header that passes the
 * sync, version, layer and bitrate checks, and returns its bitrate and start offset, or null.
 */
namespace ZenDesktop.Core.Music;

/// <summary>
/// <para xml:lang="en">Finds the first MPEG Layer III frame header in a buffer and reads its bitrate.</para>
/// </summary>
public static class Mp3FrameHeader
{
    private static readonly int[] Mpeg1Layer3BitrateKbps = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
    private static readonly int[] Mpeg2Layer3BitrateKbps = [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160];

    public static Mp3AudioInfo? TryParse(ReadOnlySpan<byte> data)
    {
        if (data.Length < 4)
        {
            return null;
        }

        var scanLength = Math.Min(data.Length, 128 * 1024);
        for (var offset = 0; offset <= scanLength - 4; offset++)
        {
            // Sync requires a 0xFF byte followed by a byte with its top three bits set.
            if (data[offset] is not 0xff || (data[offset + 1] & 0xe0) is not 0xe0)
            {
                continue;
            }

            var version = (data[offset + 1] & 0x18) >> 3;
            var layer = data[offset + 1] & 0x06;
            if (version is 1 || layer is not 0x02)
            {
                continue;
            }

            var bitrateIndex = (data[offset + 2] & 0xf0) >> 4;
            if (bitrateIndex is 0 or 15)
            {
                continue;
            }

            // For example, a third header byte of 0x90 gives index 9, which is 128 kbps from the
            // MPEG-1 table when version is 3 and 80 kbps from the other table otherwise.
            return new Mp3AudioInfo(
                version is 3 ? Mpeg1Layer3BitrateKbps[bitrateIndex] : Mpeg2Layer3BitrateKbps[bitrateIndex],
                offset);
        }

        return null;
    }
}
