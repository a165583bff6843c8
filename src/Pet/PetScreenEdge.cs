/*
 * A pet screen edge, which System.Text.Json writes as its name rather than a number.
 */
using System.Text.Json.Serialization;

namespace ZenDesktop.Core.Pet;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PetScreenEdge
{
    Left,
    Right,
}
