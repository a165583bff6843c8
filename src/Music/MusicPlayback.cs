/*
 * Maps each music playback type to its wire string, localized title key, icon name and audio query
 * code, and builds the camelCase JSON body for a skip-to-next request. RawValue and TryParse are
 * inverses over the three defined types, so a stored value reads back unchanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Music;

public static class MusicPlaybackTypes
{
    /// <summary>
    /// Only Healing and SingingBowl are offered; SutraRecitation can still be parsed and titled but
    /// is left out of this list.
    /// </summary>
    public static readonly MusicPlaybackType[] Available =
    {
        MusicPlaybackType.Healing,
        MusicPlaybackType.SingingBowl
    };

    /// <summary>
    /// Throws for any value outside the three defined members, such as an integer cast to the enum.
    /// </summary>
    public static string RawValue(this MusicPlaybackType type) => type switch
    {
        MusicPlaybackType.Healing => "healing",
        MusicPlaybackType.SingingBowl => "singingBowl",
        MusicPlaybackType.SutraRecitation => "sutraRecitation",
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
    };

    /// <summary>
    /// Returns null rather than throwing for null or unknown strings; matching is case-sensitive,
    /// so "Healing" gives null.
    /// </summary>
    public static MusicPlaybackType? TryParse(string? raw) => raw switch
    {
        "healing" => MusicPlaybackType.Healing,
        "singingBowl" => MusicPlaybackType.SingingBowl,
        "sutraRecitation" => MusicPlaybackType.SutraRecitation,
        _ => null
    };

    public static L10nKey TitleKey(this MusicPlaybackType type) => type switch
    {
        MusicPlaybackType.Healing => L10nKey.MusicTypeHealing,
        MusicPlaybackType.SingingBowl => L10nKey.MusicTypeSingingBowl,
        MusicPlaybackType.SutraRecitation => L10nKey.MusicTypeSutraRecitation,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
    };

    public static string SystemImage(this MusicPlaybackType type) => type switch
    {
        MusicPlaybackType.Healing => "music.note",
        MusicPlaybackType.SingingBowl => "bell.and.waves.left.and.right.fill",
        MusicPlaybackType.SutraRecitation => "book.closed.fill",
        _ => "music.note"
    };

    /// <summary>
    /// SutraRecitation has no query code and yields null.
    /// </summary>
    public static int? AudioQueryType(this MusicPlaybackType type) => type switch
    {
        MusicPlaybackType.Healing => MusicAudioQueryType.HealingMusic,
        MusicPlaybackType.SingingBowl => MusicAudioQueryType.SingingBowl,
        _ => null
    };
}

public sealed record SkipToNextMusicRequest(
    string DeviceId,
    int OpusVoiceChatRequestType,
    string RoleName,
    int AudioQueryType)
{
    /// <summary>
    /// Shared options so the properties serialize as deviceId, opusVoiceChatRequestType, roleName
    /// and audioQueryType.
    /// </summary>
    private static readonly JsonSerializerOptions CamelCase = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public string ToJson() => JsonSerializer.Serialize(this, CamelCase);
}
