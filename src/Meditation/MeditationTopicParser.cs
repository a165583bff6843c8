using System.Text.RegularExpressions;

namespace ZenDesktop.Core.Meditation;

/// <summary>
/// Reads the theme out of a streamed meditation reply. The reply names it the way the request
/// does, such as "The meditation theme is: Letting go." or "冥想主题为：放下。"; the theme is
/// returned once the sentence that names it has ended, and only once.
/// </summary>
public sealed class MeditationTopicParser
{
    private static readonly Regex TopicPattern = new(
        @"(?:theme(?:\s+is)?|主题(?:为|是)?)\s*[:：]\s*(?<topic>[^\r\n。.!！?？]+?)\s*[\r\n。.!！?？]",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private readonly System.Text.StringBuilder _text = new();
    private bool _hasFound;

    public string? Append(string fragment)
    {
        if (_hasFound)
            return null;
        _text.Append(fragment);
        var match = TopicPattern.Match(_text.ToString());
        if (!match.Success)
            return null;
        _hasFound = true;
        return match.Groups["topic"].Value;
    }
}
