using System.Buffers.Binary;
using System.Collections.Concurrent;
using Concentus;
using ZenDesktop.Core.Conversation;

namespace ZenDesktop.Core.Meditation;

/// <summary>
/// Decodes Opus packets to 24 kHz mono 16-bit little-endian PCM, the 48,000 bytes a second the
/// pipeline counts with. Each stream id keeps its own decoder state until FinishStream.
/// </summary>
public sealed class ConcentusOpusDecoder : IOpusPacketDecoder
{
    private const int SampleRate = 24_000;
    /// <summary>
    /// 120 ms at 24 kHz, the longest frame a packet can carry.
    /// </summary>
    private const int MaximumFrameSamples = SampleRate * 120 / 1000;
    private readonly ConcurrentDictionary<Guid, IOpusDecoder> _decoders = new();

    public byte[] Decode(byte[] packet, Guid streamId)
    {
        var decoder = _decoders.GetOrAdd(streamId, _ => OpusCodecFactory.CreateDecoder(SampleRate, 1));
        var samples = new short[MaximumFrameSamples];
        int count;
        // One stream's packets arrive in order on one thread, but the lock keeps a shared decoder
        // safe if they do not.
        lock (decoder)
            count = decoder.Decode(packet, samples, MaximumFrameSamples, false);
        var pcm = new byte[count * 2];
        for (var index = 0; index < count; index++)
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(index * 2), samples[index]);
        return pcm;
    }

    public void FinishStream(Guid streamId) => _decoders.TryRemove(streamId, out _);
}
