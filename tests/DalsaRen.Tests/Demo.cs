using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using DalsaRen.Core.Characters;
using DalsaRen.Core.Configuration;

namespace DalsaRen.Tests
{
    /// <summary>The demo rules and catalog the program ships, as the tests read them.</summary>
    public static class Demo
    {
        public static ResolutionRules Rules() => new ResolutionRules("demo-1", "demo-fingerprint", 1, 10, 5, 1, 1,
            new[] { new DiceRank("novice", 4, 0), new DiceRank("apprentice", 6, 1), new DiceRank("journeyman", 8, 2), new DiceRank("expert", 10, 3), new DiceRank("master", 12, 4) },
            new[] { new SkillDefinition("melee", "might"), new SkillDefinition("athletics", "might"), new SkillDefinition("ranged", "finesse"), new SkillDefinition("stealth", "finesse"),
                new SkillDefinition("medicine", "wits"), new SkillDefinition("lore", "wits"), new SkillDefinition("insight", "empathy"), new SkillDefinition("persuasion", "empathy") },
            new[] { 12 }, new[] { 1 }, new Dictionary<string, string> { ["rules"] = "demo" });

        public static CharacterCatalog Catalog()
        {
            using (var stream = File.OpenRead(Path.Combine(System.AppContext.BaseDirectory, "demo-catalog.json")))
                return (CharacterCatalog)new DataContractJsonSerializer(typeof(CharacterCatalog)).ReadObject(stream);
        }
    }
}
