/*
 * Persists, per device, the sutra audio catalogue and the ID of the current sutra audio in the
 * preference store, under keys built from a prefix and the device IMEI. When
 * ImeiScopedStorage.PreferenceKey yields null for the given IMEI, loads return an empty list or
 * null and saves do nothing, so callers need no separate device check.
 */
using ZenDesktop.Core.Persistence;

namespace ZenDesktop.Core.Music;

/// <summary>
/// <para xml:lang="en">Stores the sutra audio catalogue and the current audio per device.</para>
/// </summary>
public static class BuddhaSutraAudioCache
{
    public const string CatalogKeyPrefix = "desktopPet.musicPlayer.buddhaSutraAudioCatalog";
    public const string CurrentAudioIdKeyPrefix = "desktopPet.musicPlayer.buddhaSutraCurrentAudioID";
    /// <summary>
    /// Read and written by MusicPlayerStore, not by this class, to keep the selected playback type
    /// per device.
    /// </summary>
    public const string SelectedTypeKeyPrefix = "desktopPet.musicPlayer.selectedType";

    public static IReadOnlyList<BuddhaSutraAudio> LoadCatalog(PreferenceStore preferences, string deviceImei)
    {
        var key = ImeiScopedStorage.PreferenceKey(CatalogKeyPrefix, deviceImei);
        if (key is null)
        {
            return [];
        }

        // A null result from GetJson also becomes an empty list.
        return preferences.GetJson<List<BuddhaSutraAudio>>(key) ?? [];
    }

    public static void SaveCatalog(PreferenceStore preferences, string deviceImei, IReadOnlyList<BuddhaSutraAudio> audios)
    {
        var key = ImeiScopedStorage.PreferenceKey(CatalogKeyPrefix, deviceImei);
        if (key is null)
        {
            return;
        }

        preferences.SetJson(key, audios);
    }

    public static string? CurrentAudioId(PreferenceStore preferences, string deviceImei)
    {
        var key = ImeiScopedStorage.PreferenceKey(CurrentAudioIdKeyPrefix, deviceImei);
        return key is null ? null : preferences.GetString(key);
    }

    public static void SaveCurrentAudioId(PreferenceStore preferences, string deviceImei, string? audioId)
    {
        var key = ImeiScopedStorage.PreferenceKey(CurrentAudioIdKeyPrefix, deviceImei);
        if (key is null)
        {
            return;
        }

        preferences.SetString(key, audioId);
    }
}
