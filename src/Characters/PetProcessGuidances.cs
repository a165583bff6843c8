/*
 * Holds localization keys for a pet conversation guidance's title, intro, principle and process
 * texts, plus its steps.
 */
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Characters;

public sealed record PetConversationGuidance(
    L10nKey TitleKey,
    L10nKey IntroKey,
    L10nKey PrincipleTitleKey,
    L10nKey PrincipleBodyKey,
    L10nKey ProcessTitleKey,
    L10nKey ProcessSubtitleKey,
    IReadOnlyList<PetConversationGuidanceStep> Steps);
