/*
 * Contracts for a chat client that sends text or MP3 voice for a device IMEI and reports each
 * result through an async event callback, and for a provider of the current IMEI.
 */
namespace ZenDesktop.Core.Conversation;

public interface ITextChatClient
{
    Task SendTextAsync(
        string text,
        string deviceImei,
        Func<TextChatSocketEvent, Task> onEvent,
        CancellationToken cancellationToken = default);

    Task SendVoiceAsync(
        byte[] mp3Data,
        string deviceImei,
        Func<TextChatSocketEvent, Task> onEvent,
        CancellationToken cancellationToken = default);

    Task AbortActiveRequestAsync();

    Task CancelCurrentRequestAsync();

    Task CancelActiveRequestAsync();
}

public interface ITextChatIdentityProvider
{
    Task<string> CurrentTextChatDeviceImeiAsync(CancellationToken cancellationToken = default);
}
