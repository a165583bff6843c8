using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenDesktop.Core.Persistence;

/// <summary>
/// Key-value preferences kept in one JSON file, so values survive a restart. Every read and write
/// goes to the file under a process-wide lock, so several instances on the same path see each
/// other's values. A missing or unreadable file reads as empty.
/// </summary>
public sealed class PreferenceStore
{
    private static readonly object FileGate = new();
    private readonly string _filePath;

    /// <summary>
    /// Without a path, the file lives in the user's local application-data folder under "The
    /// Inward Pioneer".
    /// </summary>
    public PreferenceStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "The Inward Pioneer",
            "preferences.json");
    }

    public int GetInt(string key, int defaultValue = 0) =>
        Read(key) is JsonValue value && value.TryGetValue<int>(out var number) ? number : defaultValue;

    public void SetInt(string key, int value) => Write(key, JsonValue.Create(value));

    public string? GetString(string key) =>
        Read(key) is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>
    /// Null removes the key.
    /// </summary>
    public void SetString(string key, string? value) => Write(key, value is null ? null : JsonValue.Create(value));

    public string[] GetStringArray(string key) => GetJson<string[]>(key) ?? [];

    public void SetStringArray(string key, IReadOnlyList<string> values) => SetJson(key, values);

    /// <summary>
    /// A value that no longer reads as T gives default, as a missing one does.
    /// </summary>
    public T? GetJson<T>(string key)
    {
        try
        {
            return Read(key) is { } node ? node.Deserialize<T>() : default;
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException)
        {
            return default;
        }
    }

    /// <summary>
    /// Null removes the key.
    /// </summary>
    public void SetJson<T>(string key, T? value) =>
        Write(key, value is null ? null : JsonSerializer.SerializeToNode(value));

    private JsonNode? Read(string key)
    {
        lock (FileGate)
            return Load()[key]?.DeepClone();
    }

    private void Write(string key, JsonNode? value)
    {
        lock (FileGate)
        {
            var root = Load();
            if (value is null)
                root.Remove(key);
            else
                root[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath))!);
            // Written beside the file and moved over it, so a crash never leaves half a file.
            var temporaryPath = _filePath + ".tmp";
            File.WriteAllText(temporaryPath, root.ToJsonString());
            File.Move(temporaryPath, _filePath, overwrite: true);
        }
    }

    private JsonObject Load()
    {
        try
        {
            return File.Exists(_filePath) && JsonNode.Parse(File.ReadAllText(_filePath)) is JsonObject root
                ? root
                : new JsonObject();
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            return new JsonObject();
        }
    }
}
