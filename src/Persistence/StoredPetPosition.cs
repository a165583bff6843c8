using ZenDesktop.Core.Pet;

namespace ZenDesktop.Core.Persistence;

/// <summary>
/// The pet window's place as fractions of the screen's free area, and the edge it is docked to,
/// if any.
/// </summary>
public sealed record StoredPetPosition(double RelativeX, double RelativeY, PetScreenEdge? DockedEdge = null);
