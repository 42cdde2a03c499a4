/*
 * Enumerates character ruling kinds with fixed numeric values for serialization.
 */
namespace DalsaRen.Application.Characters;

public enum CharacterRulingKind
{
    Effort = 0,
    BrokenDefense = 1,
    Wear = 2,
    AdvancementResources = 3,
    SocialOutcome = 4,
}
