/*
 * Defines what a pet character supplies to the app: its skin, edge-dock and blink appearance, and
 * its conversation and voice-chat identifiers. It also supplies copy text, reminder localization
 * keys, hover and card actions, and conversation starters and quick actions. Perform runs a chosen
 * action with its context.
 */
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Characters;

public interface IPetCharacterPlugin
{
    PetCharacter Character { get; }
    PetSkin Skin { get; }
    PetEdgeDockAppearance EdgeDockAppearance { get; }
    PetBlinkProfile BlinkProfile { get; }
    string ConversationSerialNumber { get; }
    int VoiceChatRequestType { get; }
    string VoiceChatRoleName { get; }
    PetCharacterCopyProfile Copy { get; }
    PetMeditationCopyProfile MeditationCopy { get; }
    L10nKey DailyAlmanacReminderPromptKey { get; }
    L10nKey DailyAlmanacReminderUnavailableKey { get; }
    IReadOnlyList<PetPluginAction> HoverActions { get; }
    IReadOnlyList<PetPluginAction> CardActions { get; }
    IReadOnlyList<PetConversationStarter> ConversationStarters { get; }
    IReadOnlyList<PetConversationQuickAction> ConversationQuickActions { get; }
    PetConversationGuidance ConversationGuidance { get; }
    void Perform(PetPluginAction action, PetPluginActionContext context);
}
