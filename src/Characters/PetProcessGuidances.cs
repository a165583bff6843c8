using ZenDesktop.Core.ConversationNames;
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Characters;

/// <summary>
/// Ties one conversation process node to its own title and body keys.
/// </summary>
public sealed record PetConversationGuidanceStep(
    ConversationProcessNodeId Node,
    L10nKey TitleKey,
    L10nKey BodyKey);

/// <summary>
/// Holds localization keys only, not resolved text.
/// </summary>
public sealed record PetConversationGuidance(
    L10nKey TitleKey,
    L10nKey IntroKey,
    L10nKey PrincipleTitleKey,
    L10nKey PrincipleBodyKey,
    L10nKey ProcessTitleKey,
    L10nKey ProcessSubtitleKey,
    IReadOnlyList<PetConversationGuidanceStep> Steps);
