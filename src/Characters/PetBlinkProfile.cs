/*
 * Immutable record bundling blink timing settings with a second-blink chance and gap.
 */
using System;

namespace ZenDesktop.Core.Characters;

/// <summary>
/// Record equality compares all eight values member by member.
/// </summary>
public sealed record PetBlinkProfile(
    TimeSpan FirstDelay,
    TimeSpan IntervalMin,
    TimeSpan IntervalMax,
    TimeSpan ClosedDuration,
    TimeSpan CloseAnimationDuration,
    TimeSpan OpenAnimationDuration,
    double SecondBlinkChance,
    TimeSpan SecondBlinkGap);
