/*
 * Tells whether a plugin action is shown always or only when an app update is available.
 */
namespace ZenDesktop.Core.Characters;

public enum PetPluginActionAvailability
{
    Always,
    AppUpdateAvailable
}
