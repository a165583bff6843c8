/*
 * Fetches conversation image information of a given kind for a device.
 */
namespace ZenDesktop.Core.Conversation;

public interface ITaoistConversationImageProvider
{
    Task<TaoistConversationImageInfo> FetchTaoistConversationImageAsync(
        TaoistConversationImageKind kind,
        string deviceImei,
        CancellationToken cancellationToken = default);
}
