/*
 * Plays conversation message audio, either from a file or from in-memory PCM that may still be
 * arriving with a final flag. It tracks which message is active, whether it is playing or paused,
 * and its progress. The Changed event is raised so listeners can follow that state.
 */
namespace ZenDesktop.Core.Conversation;

public interface IConversationAudioPlayer
{
    event EventHandler? Changed;

    Guid? MessageId { get; }
    bool IsPlaying { get; }
    bool IsPaused { get; }
    TimeSpan Progress { get; }
    TimeSpan Duration { get; }

    void Stop();
    void PauseIfPlaying();
    void ToggleFile(Guid messageId, string filePath);
    void ToggleMemory(Guid messageId, byte[] pcm, bool isFinal);
    void SeekFile(Guid messageId, string filePath, TimeSpan time);
    void SeekMemory(Guid messageId, byte[] pcm, bool isFinal, TimeSpan time);
    void AppendMemory(Guid messageId, byte[] pcm, bool isFinal);
    void AppendMemoryChunk(Guid messageId, byte[] pcm, bool isFinal);
}
