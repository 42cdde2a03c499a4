/*
 * Holds immutable configuration records: a dice rank pairs an ID with its die size and defense
 * step, and a skill definition links a skill ID to an attribute ID.
 */
namespace DalsaRen.Core.Configuration {
    /// Open rank. Sides and the defense movement step are data.
    public sealed class DiceRank {
        public DiceRank(string id,int sides,int defenseStep){Id=id;Sides=sides;DefenseStep=defenseStep;}
        public string Id { get; }
        public int Sides { get; }
        public int DefenseStep { get; }
    }
    public sealed class SkillDefinition {
        public SkillDefinition(string id,string attributeId){Id=id;AttributeId=attributeId;}
        public string Id { get; } public string AttributeId { get; }
    }
}
