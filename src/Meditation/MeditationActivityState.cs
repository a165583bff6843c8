namespace ZenDesktop.Core.Meditation;

/// <summary>
/// Whether the meditation screen holds the shared chat socket, as ConversationActivityState
/// tells it for the chat screen.
/// </summary>
public sealed class MeditationActivityState
{
    /// <summary>
    /// One process-wide instance, set by MeditationStore.
    /// </summary>
    public static MeditationActivityState Shared { get; } = new();

    public bool IsUsingWebSocket { get; private set; }

    public void SetUsingWebSocket(bool isUsingWebSocket) => IsUsingWebSocket = isUsingWebSocket;
}
