using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Characters;

/// <summary>
/// Shell-neutral primary action embedded by a mounted character plugin.
/// </summary>
public sealed record PetPluginAction(
    string Id,
    L10nKey TitleKey,
    string SystemSymbolName,
    bool RequiresAuthentication = false,
    bool RequiresIdleConversation = false,
    PetPluginActionAvailability Availability = PetPluginActionAvailability.Always);
