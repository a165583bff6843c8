using System.Reflection;

namespace ZenDesktop.Core.AppUpdate;

public static class AppVersion
{
    /// <summary>
    /// The running app's version, read from this library's informational version without any
    /// "+commit" suffix, such as "1.4.2".
    /// </summary>
    public static string Current { get; } =
        (typeof(AppVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(AppVersion).Assembly.GetName().Version?.ToString()
            ?? "0").Split('+')[0];

    /// <summary>
    /// Compares dotted numeric versions part by part; missing parts count as 0, so "1.2" equals
    /// "1.2.0", and "1.10" is newer than "1.9". A part that is not a number counts as 0. Returns a
    /// negative number, zero or a positive number as for string comparison.
    /// </summary>
    public static int Compare(string a, string b)
    {
        var left = Parts(a);
        var right = Parts(b);
        for (var index = 0; index < Math.Max(left.Length, right.Length); index++)
        {
            var difference = left.ElementAtOrDefault(index).CompareTo(right.ElementAtOrDefault(index));
            if (difference != 0)
                return difference;
        }
        return 0;
    }

    private static long[] Parts(string version) =>
        version.Trim().TrimStart('v', 'V').Split('.')
            .Select(part => long.TryParse(part, out var number) ? number : 0)
            .ToArray();
}
