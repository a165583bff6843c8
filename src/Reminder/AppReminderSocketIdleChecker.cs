/*
 * Reports the shared WebSocket channel as externally busy while either the conversation card state
 * or the meditation card state says it is using it, so reminder fetchers can wait until both
 * release it.
 */
using ZenDesktop.Core.Conversation;
using ZenDesktop.Core.Meditation;

namespace ZenDesktop.Core.Reminder;

/// <summary>
/// 应用内固定定时提醒socket空闲检测器。
///
/// 应用内定时提醒和聊天界面共享 WebSocket 通道，只要以下任一界面正在使用该通道，
/// 即视为外部占用：
/// - <see cref="ConversationActivityState"/>：聊天界面卡片
/// - <see cref="MeditationActivityState"/>：冥想专注界面卡片
/// </summary>
public sealed class AppReminderSocketIdleChecker : IReminderSocketIdleChecker
{
    public static AppReminderSocketIdleChecker Shared { get; } = new AppReminderSocketIdleChecker();

    public AppReminderSocketIdleChecker()
    {
    }

    /// <summary>
    /// Evaluated on each read, so repeated polling sees either card starting or stopping its socket
    /// use.
    /// </summary>
    public bool IsExternalSocketBusy =>
        ConversationActivityState.Shared.IsUsingWebSocket
        || MeditationActivityState.Shared.IsUsingWebSocket;
}
