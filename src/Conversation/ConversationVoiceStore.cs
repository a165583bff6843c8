namespace ZenDesktop.Core.Conversation;

/// <summary>
/// Saves each reply's TTS audio per device as a WAV file, so history can play it again.
/// </summary>
public sealed class ConversationVoiceStore
{
    private readonly ConversationRecordIndex<VoiceFile> _index;

    /// <summary>
    /// Without a folder, files go under the user's local application-data folder, "The Inward
    /// Pioneer".
    /// </summary>
    public ConversationVoiceStore(string? directory = null)
    {
        _index = new(directory ?? ConversationRecordIndex<VoiceFile>.DefaultDirectory("ConversationVoices"));
    }

    public ConversationVoiceRecord Save(
        byte[] pcm,
        string imei,
        string? chatItemId,
        string responseId,
        string text,
        DateTimeOffset createdAt)
    {
        var fileName = responseId + ".wav";
        var directory = _index.DeviceDirectory(imei);
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(Path.Combine(directory, fileName), WavEncoder.Encode(pcm));
        var duration = TimeSpan.FromSeconds(pcm.Length / (double)TtsPcmStreamSession.BytesPerSecond);
        _index.Put(imei, new(chatItemId, responseId, text, createdAt, new VoiceFile(fileName, duration)));
        return new ConversationVoiceRecord(Path.Combine(directory, fileName), duration);
    }

    /// <summary>
    /// Keyed by history item id; records whose file is gone are left out.
    /// </summary>
    public IReadOnlyDictionary<string, ConversationVoiceRecord> Records(IReadOnlyList<ChatHistoryItem> history, string imei)
    {
        var directory = _index.DeviceDirectory(imei);
        return _index.Find(history, imei)
            .Select(pair => (pair.Key, Record: new ConversationVoiceRecord(Path.Combine(directory, pair.Value.FileName), pair.Value.Duration)))
            .Where(pair => File.Exists(pair.Record.FilePath))
            .ToDictionary(pair => pair.Key, pair => pair.Record, StringComparer.Ordinal);
    }

    internal sealed record VoiceFile(string FileName, TimeSpan Duration);
}
