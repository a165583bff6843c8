/*
 * Persists each device's fortune-telling form state, meaning the user-added topic list and the
 * last filled-in form draft. Each value is kept in the preference store under a key that
 * ImeiScopedStorage derives from a base key and the device IMEI. When that derivation yields null,
 * loads return an empty array or null and saves write nothing.
 */
using System.Text.Json.Serialization;
using ZenDesktop.Core.Persistence;

namespace ZenDesktop.Core.Fortune;

/// <summary>
/// The draft is stored as JSON through GetJson and SetJson, so renaming its members changes the
/// stored shape.
/// </summary>
public sealed record FortuneTellingFormDraft(DailyFortuneGender Gender, DateTime BirthDate, TimeSpan BirthTime, FortuneTellingPeriod Period);

public static class FortuneTellingFormStore {
    public const string CustomTopicsKey = "desktopPet.fortuneTelling.customTopics";
    public const string DraftKey = "desktopPet.fortuneTelling.formDraft";

    public static string[] LoadCustomTopics(PreferenceStore preferences, string? deviceImei) {
        string? key = ImeiScopedStorage.PreferenceKey(CustomTopicsKey, deviceImei);
        return key == null ? [] : preferences.GetStringArray(key);
    }

    public static void SaveCustomTopics(PreferenceStore preferences, string? deviceImei, IReadOnlyList<string> topics) {
        string? key = ImeiScopedStorage.PreferenceKey(CustomTopicsKey, deviceImei);
        if (key != null) preferences.SetStringArray(key, topics);
    }

    public static FortuneTellingFormDraft? LoadDraft(PreferenceStore preferences, string? deviceImei) {
        string? key = ImeiScopedStorage.PreferenceKey(DraftKey, deviceImei);
        return key == null ? null : preferences.GetJson<FortuneTellingFormDraft>(key);
    }

    public static void SaveDraft(PreferenceStore preferences, string? deviceImei, FortuneTellingFormDraft draft) {
        string? key = ImeiScopedStorage.PreferenceKey(DraftKey, deviceImei);
        if (key != null) preferences.SetJson(key, draft);
    }
}
