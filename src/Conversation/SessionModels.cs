/*
 * Enumerations shared by conversation sessions: who spoke, where a message came from, image and
 * audio progress states, and which quota kind expired.
 */
using System.Text.Json.Serialization;
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Conversation;

public enum ConversationRole
{
    User,
    ZenMaster
}

public enum ConversationSource
{
    Greeting,
    History,
    Live
}

public enum ConversationImageState
{
    Generating,
    Ready,
    Failed
}

public enum ConversationAudioState
{
    Receiving,
    Ready,
    Complete,
    Failed
}

public enum AiSubscriptionExpirationKind
{
    FreeQuota,
    RechargeQuota
}
