/*
 * One page of history items with a total count, null when absent.
 */
namespace ZenDesktop.Core.Conversation
{
    public sealed record ChatHistoryPage(
        IReadOnlyList<ChatHistoryItem> History,
        int? TotalCount);
}
