/*
 * Holds the mutable in-memory form of chat messages and their optional audio and image
 * attachments. It also defines two immutable records that pair a voice file with its length and an
 * image kind with its info. A message's identity, role, creation time and source are fixed at
 * construction. Its text, streaming flag, timestamp flag, attachments and server item id can be
 * changed in place while a reply is still arriving.
 */
namespace ZenDesktop.Core.Conversation;

/// <summary>
/// Kind can only be set when the object is created. State and Info stay settable so that one
/// attachment can follow an image through generation, and Info may remain null.
/// </summary>
public sealed class ConversationImageAttachment {
    public required TaoistConversationImageKind Kind { get; init; }
    public ConversationImageState State { get; set; }
    public TaoistConversationImageInfo? Info { get; set; }
}

public sealed class ConversationAudioAttachment {
    public ConversationAudioState State { get; set; }
    public TimeSpan Duration { get; set; }
    public string? FilePath { get; set; }
    public bool IsTextExpanded { get; set; }
    /// <summary>
    /// With a file path, audio is playable in any state; without one, only Ready or Complete audio
    /// is.
    /// </summary>
    public bool IsPlayable => FilePath != null || State is ConversationAudioState.Ready or ConversationAudioState.Complete;
}

public sealed class ConversationMessage {
    /// <summary>
    /// When id or createdAt is omitted, a new Guid and the local current time are used. Pass both
    /// to rebuild a stored message with its original identity and timestamp.
    /// </summary>
    public ConversationMessage(ConversationRole role, string text, Guid? id = null, DateTimeOffset? createdAt = null, bool isStreaming = false, bool showsTimestamp = false, ConversationSource source = ConversationSource.Live, ConversationAudioAttachment? audio = null, ConversationImageAttachment? image = null, string? serverItemId = null) {
        Id = id ?? Guid.NewGuid();
        Role = role;
        Text = text;
        CreatedAt = createdAt ?? DateTimeOffset.Now;
        IsStreaming = isStreaming;
        ShowsTimestamp = showsTimestamp;
        Source = source;
        Audio = audio;
        Image = image;
        ServerItemId = serverItemId;
    }

    public Guid Id { get; }
    public ConversationRole Role { get; }
    public string Text { get; set; }
    public DateTimeOffset CreatedAt { get; }
    public bool IsStreaming { get; set; }
    public bool ShowsTimestamp { get; set; }
    public ConversationSource Source { get; }
    public ConversationAudioAttachment? Audio { get; set; }
    public ConversationImageAttachment? Image { get; set; }
    public string? ServerItemId { get; set; }
}

public sealed record ConversationVoiceRecord(string FilePath, TimeSpan Duration);
public sealed record ConversationImageRecord(TaoistConversationImageKind Kind, TaoistConversationImageInfo Info);
