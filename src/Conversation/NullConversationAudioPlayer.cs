namespace ZenDesktop.Core.Conversation;

/// <summary>
/// Stand-in for the audio device: keeps the state a real player would report for one message
/// (playing, paused, position, and the duration of the 24 kHz mono 16-bit PCM or WAV it was given)
/// and makes no sound. Progress moves only by seeking.
/// </summary>
public sealed class NullConversationAudioPlayer : IConversationAudioPlayer
{
    private const int WavHeaderSize = 44;

    public event EventHandler? Changed;

    public Guid? MessageId { get; private set; }
    public bool IsPlaying { get; private set; }
    public bool IsPaused { get; private set; }
    public TimeSpan Progress { get; private set; }
    public TimeSpan Duration { get; private set; }

    public void Stop()
    {
        MessageId = null;
        IsPlaying = false;
        IsPaused = false;
        Progress = TimeSpan.Zero;
        Duration = TimeSpan.Zero;
        Notify();
    }

    public void PauseIfPlaying()
    {
        if (!IsPlaying)
            return;
        IsPlaying = false;
        IsPaused = true;
        Notify();
    }

    public void ToggleFile(Guid messageId, string filePath) =>
        Toggle(messageId, FileDuration(filePath));

    /// <summary>
    /// The same message pauses or resumes; another message starts from the beginning.
    /// </summary>
    public void ToggleMemory(Guid messageId, byte[] pcm, bool isFinal) =>
        Toggle(messageId, PcmDuration(pcm.Length));

    public void SeekFile(Guid messageId, string filePath, TimeSpan time) =>
        Seek(messageId, FileDuration(filePath), time);

    public void SeekMemory(Guid messageId, byte[] pcm, bool isFinal, TimeSpan time) =>
        Seek(messageId, PcmDuration(pcm.Length), time);

    /// <summary>
    /// pcm is the message's whole audio so far; only the message being played takes it.
    /// </summary>
    public void AppendMemory(Guid messageId, byte[] pcm, bool isFinal)
    {
        if (MessageId != messageId)
            return;
        Duration = PcmDuration(pcm.Length);
        Notify();
    }

    /// <summary>
    /// pcm follows what the message already holds.
    /// </summary>
    public void AppendMemoryChunk(Guid messageId, byte[] pcm, bool isFinal)
    {
        if (MessageId != messageId)
            return;
        Duration += PcmDuration(pcm.Length);
        Notify();
    }

    private void Toggle(Guid messageId, TimeSpan duration)
    {
        if (MessageId == messageId && (IsPlaying || IsPaused))
        {
            IsPlaying = !IsPlaying;
            IsPaused = !IsPlaying;
        }
        else
        {
            MessageId = messageId;
            IsPlaying = true;
            IsPaused = false;
            Progress = TimeSpan.Zero;
            Duration = duration;
        }
        Notify();
    }

    private void Seek(Guid messageId, TimeSpan duration, TimeSpan time)
    {
        if (MessageId != messageId)
        {
            MessageId = messageId;
            IsPlaying = false;
            IsPaused = true;
        }
        Duration = duration;
        Progress = time < TimeSpan.Zero ? TimeSpan.Zero : time > duration ? duration : time;
        Notify();
    }

    private static TimeSpan PcmDuration(long byteCount) =>
        TimeSpan.FromSeconds(byteCount / (double)TtsPcmStreamSession.BytesPerSecond);

    private static TimeSpan FileDuration(string filePath) =>
        File.Exists(filePath)
            ? PcmDuration(Math.Max(0, new FileInfo(filePath).Length - WavHeaderSize))
            : TimeSpan.Zero;

    private void Notify() => Changed?.Invoke(this, EventArgs.Empty);
}
