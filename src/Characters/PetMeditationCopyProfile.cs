using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Characters;

/// <summary>Maps the pet-meditation workflow onto L10n keys.</summary>
public sealed record PetMeditationCopyProfile(
    bool ShowsCharacterIdentity,
    L10nKey WindowTitleKey,
    L10nKey SubtitleKey,
    L10nKey TopicLabelKey,
    L10nKey NoTopicKey,
    L10nKey StartKey,
    L10nKey PreparingKey,
    L10nKey PauseKey,
    L10nKey ResumeKey,
    L10nKey ReplayKey,
    L10nKey TryAgainKey,
    L10nKey NextKey,
    L10nKey IdleHintKey,
    L10nKey BufferingHintKey,
    L10nKey BufferProgressFormatKey,
    L10nKey PlayingHintKey,
    L10nKey PausedHintKey,
    L10nKey CompletedHintKey,
    L10nKey CharacterUnavailableKey,
    L10nKey ConnectionErrorKey,
    L10nKey AudioTooShortKey,
    L10nKey PlaybackFailedKey,
    L10nKey RequestCommandKey,
    L10nKey ThemedRequestCommandFormatKey);
