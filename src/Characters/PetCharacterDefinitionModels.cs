/*
 * Immutable records carry a character's closed-eye mask geometry and edge-dock colors. Records
 * give them value equality, and SourceOffsetX and SourceOffsetY default to 0 when callers omit
 * them.
 */
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Characters;

public sealed record PetClosedEyeProfile(
    string ResourceName,
    double MaskOffsetX,
    double MaskOffsetY,
    double BlinkMaskWidth,
    double BlinkMaskHeight,
    double SleepMaskWidth,
    double SleepMaskHeight,
    double MaskFeatherRadius,
    double SourceOffsetX = 0,
    double SourceOffsetY = 0);

public sealed record PetColorComponents(
    double Red,
    double Green,
    double Blue,
    double Opacity);

public sealed record PetEdgeDockAppearance(
    PetColorComponents Opening,
    PetColorComponents WoodLight,
    PetColorComponents WoodMid,
    PetColorComponents WoodDark);
