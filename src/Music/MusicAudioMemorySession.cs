namespace ZenDesktop.Core.Music;

/// <summary>
/// <para xml:lang="en">Caching and cookie policy for music streaming sessions.</para>
/// </summary>
public static class MusicAudioMemorySession
{
    /// <summary>
    /// These are fixed values that streaming callers read. They are not set per session.
    /// </summary>
    public static bool DisableUrlCache => true;

    public static bool ReloadIgnoringLocalCacheData => true;

    public static bool UseCookies => false;
}
