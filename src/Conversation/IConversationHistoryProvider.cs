/*
 * Fetches one page of a device's conversation history dated before a given time.
 */
namespace ZenDesktop.Core.Conversation;

public interface IConversationHistoryProvider
{
    Task<ChatHistoryPage> FetchConversationHistoryAsync(
        string deviceImei,
        DateTimeOffset before,
        int page,
        int pageSize,
        CancellationToken cancellationToken = default);
}
