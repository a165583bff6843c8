namespace ZenDesktop.Core.Conversation;

public sealed partial class ConversationStore
{
    /// <summary>
    /// New sends wait while a request is active, a reply is streaming or an image is still being
    /// generated.
    /// </summary>
    public bool IsInteractionLocked => _activeRequestId is not null || IsReplying || IsGeneratingImage;
}
