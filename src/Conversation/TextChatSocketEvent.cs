/*
 * Defines the events a text chat socket stream produces, such as transcriptions, started and
 * finished markers, text fragments, PCM audio, raw OPUS packets and image generation hints, as a
 * closed set of nested records. It also defines the exception raised for socket failures, which
 * carries an error kind and an optional subscription expiration kind and maps them to a localized
 * message key.
 */
using ZenDesktop.Core.Conversation;
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Conversation
{
    /// <summary>
    /// 文字聊天 WebSocket 事件
    /// </summary>
    public abstract record TextChatSocketEvent
    {
        /// <summary>
        /// Started, Finished and Drained carry no data, so records of the same type compare equal
        /// and only their type tells them apart.
        /// </summary>
        public sealed record Transcription(string Text) : TextChatSocketEvent;

        public sealed record Started : TextChatSocketEvent;

        public sealed record TextFragment(string Fragment) : TextChatSocketEvent;

        public sealed record Audio(byte[] Pcm) : TextChatSocketEvent;

        public sealed record Opus(byte[] Packet) : TextChatSocketEvent;

        public sealed record ChatItemId(string Value) : TextChatSocketEvent;

        public sealed record TaoistImageGeneration(
            TaoistConversationImageKind Kind,
            TaoistImageGenerationMethod Method
        ) : TextChatSocketEvent;

        public sealed record Finished : TextChatSocketEvent;

        public sealed record Drained : TextChatSocketEvent;
    }

    public sealed class TextChatSocketException : Exception
    {
        /// <summary>
        /// The base exception message is just the error kind's name; user-facing text comes from
        /// MessageKey instead.
        /// </summary>
        public TextChatSocketException(
            TextChatSocketErrorKind kind,
            AiSubscriptionExpirationKind? subscriptionKind = null
        ) : base(kind.ToString())
        {
            Kind = kind;
            SubscriptionKind = subscriptionKind;
        }

        public TextChatSocketErrorKind Kind { get; }
        public AiSubscriptionExpirationKind? SubscriptionKind { get; }

        /// <summary>
        /// SubscriptionExpired maps to a subscription-specific key only when SubscriptionKind is
        /// set; without it, that kind falls through to ChatConnectionError, like any other unlisted
        /// kind.
        /// </summary>
        public L10nKey MessageKey => Kind switch
        {
            TextChatSocketErrorKind.MissingDeviceImei => L10nKey.ChatCharacterUnavailable,
            TextChatSocketErrorKind.ResponseTimedOut => L10nKey.ChatResponseTimeout,
            TextChatSocketErrorKind.SubscriptionExpired
                when SubscriptionKind is { } kind => AiSubscriptionExpiration.MessageKey(kind),
            _ => L10nKey.ChatConnectionError
        };
    }
}
