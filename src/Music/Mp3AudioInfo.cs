namespace ZenDesktop.Core.Music;

/// <summary>
/// <para xml:lang="en">The MP3 stream's first decodable audio facts.</para>
/// </summary>
public readonly record struct Mp3AudioInfo(int BitrateKbps, int FirstFrameOffset);
