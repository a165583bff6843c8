/*
 * Process-wide flags for whether a reply is in progress and whether a WebSocket is in use. Changed
 * fires only when a flag actually flips.
 */
namespace ZenDesktop.Core.Conversation
{
    public sealed class ConversationActivityState
    {
        public static ConversationActivityState Shared { get; } = new();

        public bool IsReplying { get; private set; }
        public bool IsUsingWebSocket { get; private set; }

        public event EventHandler? Changed;

        public void SetReplying(bool isReplying)
        {
            // Setting the current value returns early, so subscribers see no duplicate
            // notifications.
            if (IsReplying == isReplying)
            {
                return;
            }

            IsReplying = isReplying;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void SetUsingWebSocket(bool isUsingWebSocket)
        {
            if (IsUsingWebSocket == isUsingWebSocket)
            {
                return;
            }

            IsUsingWebSocket = isUsingWebSocket;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
