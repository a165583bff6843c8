using System.Text.Json;

namespace ZenDesktop.Core.Conversation;

/// <summary>
/// Reply records saved per device in an "index.json" under the device's own folder, and found
/// again for history items: by chat item id, or, for a reply saved before its id was known, by the
/// same reply text within ten minutes of the item's time.
/// </summary>
internal sealed class ConversationRecordIndex<T>(string directory)
{
    private static readonly object FileGate = new();

    internal sealed record Entry(string? ChatItemId, string ResponseId, string Text, DateTimeOffset CreatedAt, T Value);

    public static string DefaultDirectory(string folderName) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "The Inward Pioneer",
        folderName);

    public string DeviceDirectory(string imei) =>
        Path.Combine(directory, string.Concat(imei.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)));

    /// <summary>
    /// A later save of the same reply replaces the earlier entry, so the chat item id can be added.
    /// </summary>
    public void Put(string imei, Entry entry)
    {
        lock (FileGate)
        {
            var entries = Load(imei).Where(item => item.ResponseId != entry.ResponseId).Append(entry).ToArray();
            Directory.CreateDirectory(DeviceDirectory(imei));
            File.WriteAllText(IndexPath(imei), JsonSerializer.Serialize(entries));
        }
    }

    public IReadOnlyDictionary<string, T> Find(IReadOnlyList<ChatHistoryItem> history, string imei)
    {
        Entry[] entries;
        lock (FileGate)
            entries = Load(imei);
        var found = new Dictionary<string, T>(StringComparer.Ordinal);
        foreach (var item in history)
        {
            var match = entries.FirstOrDefault(entry => entry.ChatItemId == item.Id) ?? MatchByText(item, entries);
            if (match is not null)
                found[item.Id] = match.Value;
        }
        return found;
    }

    private static Entry? MatchByText(ChatHistoryItem item, IEnumerable<Entry> entries)
    {
        var text = item.AssistantMessage?.Trim();
        if (string.IsNullOrEmpty(text))
            return null;
        var date = ConversationHistoryDates.Parse(item.CreatedTime);
        return entries
            .Where(entry => entry.ChatItemId is null && entry.Text.Trim() == text &&
                (date is not { } itemDate || (entry.CreatedAt - itemDate).Duration() <= TimeSpan.FromMinutes(10)))
            .MinBy(entry => date is { } itemDate ? (entry.CreatedAt - itemDate).Duration() : TimeSpan.Zero);
    }

    private string IndexPath(string imei) => Path.Combine(DeviceDirectory(imei), "index.json");

    private Entry[] Load(string imei)
    {
        try
        {
            return File.Exists(IndexPath(imei))
                ? JsonSerializer.Deserialize<Entry[]>(File.ReadAllText(IndexPath(imei))) ?? []
                : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
