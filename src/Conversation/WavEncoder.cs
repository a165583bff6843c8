/*
 * Builds a complete WAV file in memory by writing the 44-byte RIFF header for uncompressed PCM
 * followed by the sample bytes, with format defaults taken from TtsPcmStreamSession.
 */
using System.Buffers.Binary;
using System.Text;

namespace ZenDesktop.Core.Conversation;

/// <summary>Wraps raw PCM in a standard WAV header for replay.</summary>
public static class WavEncoder
{
    public static byte[] Encode(byte[] pcmData, int sampleRate = TtsPcmStreamSession.SampleRate,
        int channels = TtsPcmStreamSession.Channels, int bitsPerSample = TtsPcmStreamSession.BitsPerSample)
    {
        // With the defaults: 24000 × 1 × 16 / 8 = 48,000 bytes per second and a block align of 2
        // bytes per frame.
        var byteRate = sampleRate * channels * bitsPerSample / 8;
        var blockAlign = (ushort)(channels * bitsPerSample / 8);
        var output = new byte[44 + pcmData.Length];
        var span = output.AsSpan();
        Encoding.ASCII.GetBytes("RIFF").CopyTo(span);
        // The RIFF size counts everything after this field: the remaining 36 header bytes plus the
        // data.
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], (uint)(36 + pcmData.Length));
        Encoding.ASCII.GetBytes("WAVE").CopyTo(span[8..]);
        Encoding.ASCII.GetBytes("fmt ").CopyTo(span[12..]);
        BinaryPrimitives.WriteUInt32LittleEndian(span[16..], 16);
        // A format chunk length of 16 and a format code of 1 mark plain integer PCM.
        BinaryPrimitives.WriteUInt16LittleEndian(span[20..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(span[22..], (ushort)channels);
        BinaryPrimitives.WriteUInt32LittleEndian(span[24..], (uint)sampleRate);
        BinaryPrimitives.WriteUInt32LittleEndian(span[28..], (uint)byteRate);
        BinaryPrimitives.WriteUInt16LittleEndian(span[32..], blockAlign);
        BinaryPrimitives.WriteUInt16LittleEndian(span[34..], (ushort)bitsPerSample);
        Encoding.ASCII.GetBytes("data").CopyTo(span[36..]);
        BinaryPrimitives.WriteUInt32LittleEndian(span[40..], (uint)pcmData.Length);
        pcmData.CopyTo(output, 44);
        return output;
    }
}
