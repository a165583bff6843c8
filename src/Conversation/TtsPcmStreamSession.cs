namespace ZenDesktop.Core.Conversation;

/// <summary>
/// Accumulates one backend TTS response as raw PCM markers arrive in separate
/// binary WebSocket frames. Marker metadata and inter-marker chunks stay
/// playable from one shared byte stream.
/// </summary>
public sealed class TtsPcmStreamSession
{
    public const int SampleRate = 24_000;

    public const int Channels = 1;

    public const int BitsPerSample = 16;

    /// <summary>
    /// 24,000 × 1 × 16 / 8 = 48,000 bytes per second, so 96,000 buffered bytes report a Duration of
    /// 2 s.
    /// </summary>
    public const int BytesPerSecond =
        SampleRate * Channels * BitsPerSample / 8;

    public Guid MessageId { get; }

    public DateTimeOffset CreatedAt { get; }

    public string? ChatItemId { get; private set; }

    public MemoryStream Pcm { get; } = new();

    public bool IsFinished { get; private set; }

    public TtsPcmStreamSession(Guid messageId, DateTimeOffset? createdAt = null)
    {
        MessageId = messageId;
        CreatedAt = createdAt ?? DateTimeOffset.Now;
    }

    public TimeSpan Duration => TimeSpan.FromSeconds(Pcm.Length / (double)BytesPerSecond);

    public static readonly TimeSpan StreamingThreshold =
        TimeSpan.FromSeconds(30);

    /// <summary>
    /// Playable once there is audio and either the stream is finished or at least 30 s (1,440,000
    /// bytes) is buffered.
    /// </summary>
    public bool IsPlayable =>
        Pcm.Length > 0 && (Duration >= StreamingThreshold || IsFinished);

    public void Append(byte[] data)
    {
        if (data.Length == 0)
        {
            return;
        }

        Pcm.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Blank values are ignored, so an earlier ID is kept.
    /// </summary>
    public void SetChatItemId(string value)
    {
        var text = value.Trim();
        if (text.Length == 0)
        {
            return;
        }

        ChatItemId = text;
    }

    public void Finish()
    {
        IsFinished = true;
    }

    /// <summary>
    /// Copies the retained PCM.
    /// </summary>
    public byte[] PcmBytes => Pcm.ToArray();
}
