/*
 * Builds one update-check result from a JSON object and decides whether it names a newer version
 * that can be fetched over HTTPS. Parsing reads only fields of the right JSON kind and never
 * throws for missing ones.
 */
using System.Text.Json;

namespace ZenDesktop.Core.AppUpdate;

public sealed record AppUpdateInfo(
    string Version,
    Uri? Link,
    string Content,
    bool IsUpdate,
    bool IsForceUpdate)
{
    /// <summary>
    /// Empty result for when nothing is offered; IsValidUpdate is false for it because IsUpdate is
    /// false.
    /// </summary>
    public static AppUpdateInfo NoUpdate { get; } = new("", null, "", false, false);

    /// <summary>
    /// All three must hold: the flag is set, the link's scheme is https in any letter case, and
    /// Version compares above the running version.
    /// </summary>
    public bool IsValidUpdate =>
        IsUpdate &&
        Link is { Scheme: var scheme } &&
        scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
        AppVersion.Compare(Version, AppVersion.Current) > 0;

    public static AppUpdateInfo FromJson(JsonElement data)
    {
        var version = ReadString(data, "version") ?? "";
        var content = ReadString(data, "content") ?? "";
        var isUpdate = ReadBool(data, "isUpdate");
        var isForced = ReadBool(data, "isForceUpdate");
        var linkText = ReadString(data, "link") ?? "";
        Uri? link = null;
        // A missing, non-string or empty link leaves Link null; only a non-empty string that fails
        // to parse as an absolute URI aborts the read.
        if (linkText.Length > 0 &&
            !Uri.TryCreate(linkText, UriKind.Absolute, out link))
        {
            throw new JsonException("The update link is invalid.");
        }

        return new AppUpdateInfo(version, link, content, isUpdate, isForced);
    }

    private static string? ReadString(JsonElement data, string name)
    {
        return data.TryGetProperty(name, out var value) &&
            value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Only a JSON true counts, so a missing field, false, or the string "true" all yield false.
    /// </summary>
    private static bool ReadBool(JsonElement data, string name)
    {
        return data.TryGetProperty(name, out var value) &&
            value.ValueKind == JsonValueKind.True;
    }
}
