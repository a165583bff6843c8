using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Authentication;

/// <summary>
/// Result of a login.
/// </summary>
/// <param name="CharacterSyncWarningKey">Optional character sync warning; null when there is none.</param>
public sealed record AuthenticationLoginResult(
    L10nKey? CharacterSyncWarningKey);
