using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Characters;

/// <summary>
/// Presentation copy owned by a mounted character provider. Shells resolve these
/// localization keys through their normal catalogs instead of assuming a fixed
/// product persona.
/// </summary>
public sealed record PetCharacterCopyProfile(
    L10nKey GlyphKey,
    L10nKey CardTitleKey,
    L10nKey CardPromptKey,
    L10nKey ConversationTitleKey,
    L10nKey ConversationPromptKey,
    L10nKey InitialGreetingKey,
    L10nKey ThinkingKey);

/// <summary>
/// Short replyable suggestion embedded by a character guidance workflow.
/// Shells handle the product-specific affordance for replying, but core owns
/// the stable identity and localized prompt.
/// </summary>
public sealed record PetConversationStarter(string Id, L10nKey PromptKey);

/// <summary>
/// Compact shell-neutral conversation action. Send actions become character
/// consultations; shell actions are translated by native shells into their
/// existing conversation, configuration, or catalog affordances.
/// </summary>
public sealed record PetConversationQuickAction(
    string Id,
    L10nKey TitleKey,
    string SystemSymbolName,
    PetConversationQuickActionBehaviorKind BehaviorKind,
    L10nKey? PromptKey = null)
{
    /// <summary>
    /// Always pairs SendPrompt with a prompt key. The positional constructor lets PromptKey default
    /// to null, so only actions built here are guaranteed to carry one.
    /// </summary>
    public static PetConversationQuickAction Send(
        string id,
        L10nKey titleKey,
        L10nKey promptKey,
        string systemImage) => new(id, titleKey, systemImage, PetConversationQuickActionBehaviorKind.SendPrompt, promptKey);

    /// <summary>
    /// Fixed to true for every quick action, whatever its Behavior. It is computed rather than
    /// positional, so neither constructor arguments nor a with-expression can change it.
    /// </summary>
    public bool RequiresIdleConversation => true;
}

/// <summary>
/// Titled guidance step with a localized tip.
/// </summary>
public sealed record PetConversationGuidanceStep(
    string Id,
    L10nKey TitleKey,
    L10nKey TipKey);
