namespace ZenDesktop.Core.Meditation;

/// <summary>
/// Meditation audio asks for the output before it starts or resumes; a host that plays other audio
/// (such as the music player) listens and pauses it.
/// </summary>
public static class MeditationAudioFocus
{
    public static event EventHandler? Requested;

    public static void Request() => Requested?.Invoke(null, EventArgs.Empty);
}
