using ZenDesktop.Core.Conversation;

namespace ZenDesktop.Core.Persistence;

/// <summary>
/// Scopes preference keys to one device. A blank IMEI gives no key, so reads return empty and
/// writes are dropped.
/// </summary>
public static class ImeiScopedStorage
{
    /// <summary>
    /// The same rule the chat socket uses: null or whitespace-only input gives null; anything else
    /// is returned trimmed.
    /// </summary>
    public static string? NormalizedImei(string? imei) => TextChatProtocol.NormalizedDeviceImei(imei);

    /// <summary>
    /// For example, prefix "a.b" and IMEI " 860 " give "a.b.860".
    /// </summary>
    public static string? PreferenceKey(string prefix, string? imei) =>
        NormalizedImei(imei) is { } normalized ? $"{prefix}.{normalized}" : null;
}
