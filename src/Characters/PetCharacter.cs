/*
 * Lists the pet characters; only one is defined.
 */
namespace ZenDesktop.Core.Characters;

public enum PetCharacter
{
    EasternSage
}
