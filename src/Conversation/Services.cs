/*
 * Enumerations for conversation: the two Taoist image kinds, the image generation states, and the
 * error kinds a text chat socket can report.
 */
namespace ZenDesktop.Core.Conversation;

public enum TaoistConversationImageKind
{
    DailyPersonalFortune,
    DailyAlmanac,
}

public enum TaoistImageGenerationMethod
{
    Started,
    Succeeded,
    Failed,
}

public enum TextChatSocketErrorKind
{
    MissingDeviceImei,
    ConnectionFailed,
    ResponseTimedOut,
    InvalidResponse,
    ServerRejected,
    ResponseInterrupted,
    SubscriptionExpired,
}
