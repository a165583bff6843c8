/*
 * Persists per-device state for the daily fortune form in a preference store: a draft of gender,
 * birth date and birth time, and the user's own topic list. Every load and save first builds a
 * device-scoped key from a fixed base key and the device identifier. When that helper returns no
 * key, loads return an empty array or null, and saves do nothing. The draft is stored as JSON and
 * the topics as a string array.
 */
using System;
using System.Collections.Generic;
using ZenDesktop.Core.Persistence;

namespace ZenDesktop.Core.Fortune;

/// <summary>
/// Saved form state, stored and restored whole through the JSON preference calls below.
/// </summary>
public sealed record DailyFortuneFormDraft(
    DailyFortuneGender Gender,
    DateTime BirthDate,
    TimeSpan BirthTime);

/// <summary>
/// Each property builds a new value on every read: 1990-01-01 and 12:00:00.
/// </summary>
public static class DailyFortuneFormDefaults
{
    public static DateTime BirthDate => new(1990, 1, 1);
    public static TimeSpan BirthTime => new(12, 0, 0);
}

public static class DailyFortuneFormStore
{
    /// <summary>
    /// Base keys only; they are never read or written as-is, but are always passed through the
    /// device-scoped key helper first.
    /// </summary>
    public const string DraftKey = "desktopPet.dailyFortune.formDraft";
    public const string CustomTopicsKey = "desktopPet.dailyFortune.customTopics";

    public static string[] LoadCustomTopics(PreferenceStore preferences, string deviceImei)
    {
        var key = ImeiScopedStorage.PreferenceKey(CustomTopicsKey, deviceImei);
        if (key != null)
        {
            return preferences.GetStringArray(key);
        }

        return Array.Empty<string>();
    }

    public static void SaveCustomTopics(PreferenceStore preferences, string deviceImei, IReadOnlyList<string> topics)
    {
        var key = ImeiScopedStorage.PreferenceKey(CustomTopicsKey, deviceImei);
        if (key != null)
        {
            preferences.SetStringArray(key, topics);
        }
    }

    /// <summary>
    /// Returns null both when no device-scoped key can be built and when the store's JSON lookup
    /// yields nothing.
    /// </summary>
    public static DailyFortuneFormDraft? LoadDraft(PreferenceStore preferences, string deviceImei)
    {
        var key = ImeiScopedStorage.PreferenceKey(DraftKey, deviceImei);
        if (key != null)
        {
            return preferences.GetJson<DailyFortuneFormDraft>(key);
        }

        return null;
    }

    public static void SaveDraft(PreferenceStore preferences, string deviceImei, DailyFortuneFormDraft draft)
    {
        var key = ImeiScopedStorage.PreferenceKey(DraftKey, deviceImei);
        if (key != null)
        {
            preferences.SetJson(key, draft);
        }
    }
}
