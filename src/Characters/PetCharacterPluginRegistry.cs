/*
 * Maps pet characters to their plugins in a lookup built once at type load. Callers list every
 * plugin or fetch one by character, and plugins get action contexts bundling callbacks that open
 * app features.
 */
namespace ZenDesktop.Core.Characters;

/// <summary>
/// Every callback is required, so an object initializer must set all eight.
/// </summary>
public sealed class PetPluginActionContext
{
    public required Action OpenConversation { get; init; }
    public required Action OpenMeditation { get; init; }
    public required Action OpenMusicPlayer { get; init; }
    public required Action OpenDailyAlmanacReminder { get; init; }
    public required Action OpenDailyFortune { get; init; }
    public required Action OpenFortuneTelling { get; init; }
    public required Action PresentInteractionCard { get; init; }
    public required Action RequestAppUpdate { get; init; }
}

public static class PetCharacterPluginRegistry
{
    /// <summary>
    /// Only EasternSage is registered, so Get throws for any other character.
    /// </summary>
    private static readonly IReadOnlyDictionary<PetCharacter, IPetCharacterPlugin> Plugins =
        new Dictionary<PetCharacter, IPetCharacterPlugin>
        {
            [PetCharacter.EasternSage] = new EasternSagePlugin()
        };

    /// <summary>
    /// Builds a new array on each access, so changing it leaves the registry untouched.
    /// </summary>
    public static IReadOnlyList<IPetCharacterPlugin> All =>
        Plugins.Values.ToArray();

    public static IPetCharacterPlugin Get(PetCharacter character)
    {
        if (!Plugins.TryGetValue(character, out var plugin))
        {
            throw new KeyNotFoundException($"No pet plugin registered for {character}.");
        }

        return plugin;
    }
}
