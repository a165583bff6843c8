/*
 * Defines the session record that is saved and reloaded: the token, email, login time and linked
 * devices. Each device is kept as a plain snapshot record.
 */
using System.Collections.Concurrent;
using ZenDesktop.Core.Characters;
using ZenDesktop.Core.Conversation;
using ZenDesktop.Core.Meditation;
using ZenDesktop.Core.Membership;
using ZenDesktop.Core.Localization;
using ZenDesktop.Core.Music;
using ZenDesktop.Core.Networking;

namespace ZenDesktop.Core.Authentication;

/// <summary>
/// LoginDate holds the original login time, and session age is measured from it.
/// </summary>
public sealed record PersistedAuthenticationSession(
    string Token,
    string Email,
    DateTimeOffset LoginDate,
    VirtualCharacterInfoSnapshot[] VirtualCharacterInfos);

/// <summary>
/// A linked device as saved with the session; the fields mirror VirtualCharacterInfo.
/// </summary>
public sealed record VirtualCharacterInfoSnapshot(
    string? InstanceId,
    string? DeviceCode,
    string? MachineInstanceName,
    string? Imei,
    string SerialNumber);
