/*
 * Says what a conversation quick action does: send a prompt or open a fortune view.
 */
namespace ZenDesktop.Core.Characters;

public enum PetConversationQuickActionBehaviorKind
{
    SendPrompt,
    OpenDailyFortune,
    OpenFortuneTelling
}
