/*
 * Declares enums for modifier types and ranked outcome tiers, Failure through Critical.
 */
namespace DalsaRen.Core.Resolution
{
    public enum ModifierType { Item, Status, Circumstance, Attribute }
    public enum OutcomeTier { Failure = 1, Success = 2, Critical = 3 }
}
