namespace ZenDesktop.Core.Conversation;

/// <summary>
/// Remembers each reply's generated-image info per device, so history shows the image again.
/// </summary>
public sealed class ConversationImageStore
{
    private readonly ConversationRecordIndex<ConversationImageRecord> _index;

    /// <summary>
    /// Without a folder, the index goes under the user's local application-data folder, "The
    /// Inward Pioneer".
    /// </summary>
    public ConversationImageStore(string? directory = null)
    {
        _index = new(directory ?? ConversationRecordIndex<ConversationImageRecord>.DefaultDirectory("ConversationImages"));
    }

    public void Save(
        TaoistConversationImageKind kind,
        TaoistConversationImageInfo info,
        string imei,
        string? chatItemId,
        string responseId,
        string text,
        DateTimeOffset createdAt) =>
        _index.Put(imei, new(chatItemId, responseId, text, createdAt, new ConversationImageRecord(kind, info)));

    /// <summary>
    /// Keyed by history item id.
    /// </summary>
    public IReadOnlyDictionary<string, ConversationImageRecord> Records(IReadOnlyList<ChatHistoryItem> history, string imei) =>
        _index.Find(history, imei);
}
