/*
 * Immutable record pairing an idle resource name with a closed-eye profile.
 */
namespace ZenDesktop.Core.Characters;

public sealed record PetSkin(string IdleResourceName, PetClosedEyeProfile ClosedEyeProfile);
