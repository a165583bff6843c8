/*
 * Bundles the endpoint string and the connection and response timeouts that a chat WebSocket
 * client uses. Production takes all three from TextChatProtocol's shared values, and other
 * instances store the values they are given without validation.
 */
namespace ZenDesktop.Core.Conversation;

/// <summary>Explicit endpoint and deadline configuration for a chat WebSocket client.</summary>
public sealed class TextChatWebSocketConfiguration
{
    public TextChatWebSocketConfiguration(string endpoint, TimeSpan connectionTimeout, TimeSpan responseTimeout)
    {
        Endpoint = endpoint;
        ConnectionTimeout = connectionTimeout;
        ResponseTimeout = responseTimeout;
    }

    public string Endpoint { get; }

    public TimeSpan ConnectionTimeout { get; }

    public TimeSpan ResponseTimeout { get; }

    public static TextChatWebSocketConfiguration Production { get; } = new(
        TextChatProtocol.ProductionEndpoint,
        TextChatProtocol.ConnectionTimeout,
        TextChatProtocol.ResponseTimeout);
}
