using System.Text.RegularExpressions;
using ZenDesktop.Core.Networking;

namespace ZenDesktop.Core.Authentication;

public static class EmailAddress
{
    private static readonly Regex Pattern = new(
        @"^[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static string Normalize(string email) => email.Trim().ToLowerInvariant();

    /// <summary>
    /// Validates the trimmed, lowercased form, so surrounding spaces do not fail it.
    /// </summary>
    public static bool IsValid(string email) => Pattern.IsMatch(Normalize(email));
}
