/*
 * Decodes Opus packets per stream and lets callers finish a stream.
 */
namespace ZenDesktop.Core.Conversation;

public interface IOpusPacketDecoder
{
    byte[] Decode(byte[] packet, Guid streamId);
    void FinishStream(Guid streamId);
}
