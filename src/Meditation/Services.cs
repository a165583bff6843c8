/*
 * Declares meditation playback states, a service that reports authentication and fetches the
 * meditation guidance list for an app language, and the enumeration of app features.
 */
namespace ZenDesktop.Core.Meditation;

public enum MeditationPlaybackPhase
{
    Idle,
    Buffering,
    Playable,
    Failed,
}

public interface IMeditationGuidanceService
{
    bool IsMeditationGuidanceAuthenticated { get; }
    Task<IReadOnlyList<MeditationGuidance>> FetchMeditationGuidancesAsync(
        Localization.AppLanguage language,
        CancellationToken cancellationToken = default);
}

public enum AppFeature
{
    Conversation,
    Meditation,
    DailyFortune,
    FortuneTelling,
    Login,
    MusicPlayer,
    DailyAlmanacReminder,
    PetQuickActions,
    PetInteractionCard,
}
