/*
 * Keeps a forced update that is still pending, so it can be reloaded later. One implementation
 * holds it in a field; the other writes it as JSON into the preference store and rebuilds an
 * AppUpdateInfo when loading.
 */
using ZenDesktop.Core.Persistence;

namespace ZenDesktop.Core.AppUpdate;

public interface IPendingForcedUpdateStore
{
    AppUpdateInfo? Load();
    void Save(AppUpdateInfo? info);
}

/// <summary>
/// Holds the value only inside this object, so nothing is written to preferences.
/// </summary>
public sealed class MemoryPendingForcedUpdateStore : IPendingForcedUpdateStore
{
    private AppUpdateInfo? _value;

    public AppUpdateInfo? Load() => _value;

    public void Save(AppUpdateInfo? info) => _value = info;
}

public sealed class PreferencePendingForcedUpdateStore(PreferenceStore preferences)
    : IPendingForcedUpdateStore
{
    /// <summary>
    /// Preference key under which the JSON record is kept.
    /// </summary>
    public const string Key = "desktopPet.appUpdate.pendingForcedUpdate";

    /// <summary>
    /// Flat copy of AppUpdateInfo that keeps the link as text, so it serializes as a plain string.
    /// </summary>
    private sealed record StoredUpdate(
        string Version,
        string? Link,
        string Content,
        bool IsUpdate,
        bool IsForceUpdate);
    private readonly PreferenceStore _preferences = preferences;

    public AppUpdateInfo? Load()
    {
        var stored = _preferences.GetJson<StoredUpdate>(Key);
        // A stored record with a blank link still loads, with a null Link, instead of being
        // dropped.
        if (stored is null || string.IsNullOrWhiteSpace(stored.Link))
        {
            return stored is null
                ? null
                : new AppUpdateInfo(
                    stored.Version,
                    null,
                    stored.Content,
                    stored.IsUpdate,
                    stored.IsForceUpdate);
        }

        // A non-blank link that fails to parse as absolute discards the whole record, so Load
        // returns null as if nothing were stored.
        return !Uri.TryCreate(stored.Link, UriKind.Absolute, out var link)
            ? null
            : new AppUpdateInfo(
                stored.Version,
                link,
                stored.Content,
                stored.IsUpdate,
                stored.IsForceUpdate);
    }

    public void Save(AppUpdateInfo? info)
    {
        if (info is null)
        {
            // Null is passed through to the preference store in place of a record.
            _preferences.SetJson<StoredUpdate>(Key, null);
            return;
        }

        _preferences.SetJson(
            Key,
            new StoredUpdate(
                info.Version,
                info.Link?.AbsoluteUri,
                info.Content,
                info.IsUpdate,
                info.IsForceUpdate));
    }
}
