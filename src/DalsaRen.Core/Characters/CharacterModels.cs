/*
 * Defines the serializable character records, the catalog of definitions and integer parameters
 * that each character carries with it, and the static rules that derive and validate a character.
 * Derive reads the character's embedded Catalog for its ancestry, class and background
 * definitions, and reads the ResolutionRules die ladder. From these it builds a CharacterView with
 * maximum HP, movement, reach, willpower and each attribute's die after strain. Validate checks
 * names, levels, ranks, tethers, passions, items and pools against catalog parameters, calling
 * ValidateTethers and then Derive for the HP bound. In creation mode it also checks step budgets
 * and starting choices. Every failure surfaces as an exception.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using DalsaRen.Core.Configuration;

namespace DalsaRen.Core.Characters
{
    /// <summary>
    /// ValidateTethers lowercases these names to build the catalog keys minor_max, major_max and
    /// defining_max. Enum.IsDefined in validation rejects any value outside 1..3, including the
    /// default 0.
    /// </summary>
    public enum SoulRank { Minor = 1, Major = 2, Defining = 3 }
    [DataContract]
    public sealed class Tether
    {
        /// <summary>
        /// ValidateTethers requires Kind to be exactly "Attachment" or "Conviction" and Direction
        /// to be in the matching directions array, both case-sensitive.
        /// </summary>
        [DataMember] public string Id; [DataMember] public string Kind; [DataMember] public string Subject;
        [DataMember] public string Direction; [DataMember] public SoulRank Rank;
    }
    [DataContract]
    public sealed class Passion { [DataMember] public string Id; [DataMember] public string Urge; [DataMember] public SoulRank Rank; }
    [DataContract]
    public sealed class CharacterItem
    {
        /// <summary>
        /// DefinitionId is resolved through CharacterCatalog.Get. Equipped items must not share a
        /// non-empty Slot, and the first equipped weapon overrides the ancestry's reach.
        /// </summary>
        [DataMember] public string Id; [DataMember] public string DefinitionId; [DataMember] public bool Equipped;
        [DataMember] public int Wear;
    }
    [DataContract]
    public sealed class CharacterDefinition
    {
        /// <summary>
        /// One shape serves every definition kind, told apart by Kind. StartingHp is summed across
        /// ancestry, class and background, HpPerLevel is read from the class only, movement from
        /// the ancestry, and reach from the ancestry or an equipped weapon.
        /// </summary>
        [DataMember] public string Id; [DataMember] public string Kind; [DataMember] public string Name;
        [DataMember] public string Description; [DataMember] public string Slot; [DataMember] public string Size;
        [DataMember] public int MinimumLevel; [DataMember] public int StartingHp; [DataMember] public int HpPerLevel;
        [DataMember] public int Quality; [DataMember] public double SpeedFeet; [DataMember] public double StepFeet;
        [DataMember] public double ReachFloorFeet; [DataMember] public double ReachCeilingFeet;
    }
    [DataContract]
    public sealed class CharacterCatalog
    {
        [DataMember] public string Version; [DataMember] public string Fingerprint; [DataMember] public int Schema = 1;
        [DataMember] public Dictionary<string, int> Parameters = new Dictionary<string, int>();
        [DataMember] public List<CharacterDefinition> Definitions = new List<CharacterDefinition>();
        /// <summary>
        /// A missing key throws ArgumentException instead of defaulting, so absent parameters such
        /// as tether_min or wp_cap stop validation.
        /// </summary>
        public int Value(string id)
        {
            if (!Parameters.TryGetValue(id, out var value)) throw new System.ArgumentException("Missing character parameter: " + id);
            return value;
        }
        /// <summary>
        /// Duplicate Ids resolve to the first entry. A null kind skips the kind check, leaving only
        /// the existence check.
        /// </summary>
        public CharacterDefinition Get(string id, string kind = null)
        {
            var d = Definitions.FirstOrDefault(x => x.Id == id);
            if (d == null || (kind != null && d.Kind != kind)) throw new System.ArgumentException("Missing " + kind + " definition: " + id);
            return d;
        }
        /// <summary>
        /// If epic_level were 11 and legendary_level 21, then level 10 returns heroic_cap, levels
        /// 11 to 20 return epic_cap, and level 21 and above return legendary_cap.
        /// </summary>
        public int Cap(int level) => level < Value("epic_level") ? Value("heroic_cap") :
            level < Value("legendary_level") ? Value("epic_cap") : Value("legendary_cap");
    }
    [DataContract]
    public sealed class CharacterData
    {
        [DataMember] public string Name = "New hero"; [DataMember] public int Level = 1;
        [DataMember] public string AncestryId; [DataMember] public string ClassId; [DataMember] public string BackgroundId;
        [DataMember] public int Xp; [DataMember] public int Hp; [DataMember] public int Willpower;
        /// <summary>
        /// Maps an attribute id to how many ladder steps its die drops in Derive.
        /// </summary>
        [DataMember] public int Recoveries; [DataMember] public Dictionary<string, int> Strain = new Dictionary<string, int>();
        [DataMember] public List<Tether> Tethers = new List<Tether>();
        [DataMember] public List<Passion> Passions = new List<Passion>();
        [DataMember] public List<CharacterItem> Items = new List<CharacterItem>();
        [DataMember] public List<string> Choices = new List<string>();
        [DataMember] public List<string> Conditions = new List<string>();
        [DataMember] public List<string> PendingAdjudications = new List<string>();
        [DataMember] public List<string> Journal = new List<string>();
        [DataMember] public List<string> AwardIds = new List<string>();
        /// <summary>
        /// Derive dereferences this without a null check, so Validate's null check must run first
        /// on untrusted input.
        /// </summary>
        [DataMember] public CharacterCatalog Catalog;
    }
    public sealed class AttributeView
    {
        public string Id; public string BaseRank; public int BaseSides; public string EffectiveRank;
        /// <summary>
        /// When Broken is true, EffectiveRank and Defense are null and EffectiveSides is 2.
        /// </summary>
        public int EffectiveSides; public int? Defense; public bool Broken; public string Explanation;
    }
    public sealed class CharacterView
    {
        public int MaximumHp; public int BaseWillpower; public string Size; public string Provenance;
        public double SpeedFeet; public double StepFeet; public double ReachFloorFeet; public double ReachCeilingFeet;
        public List<AttributeView> Attributes = new List<AttributeView>();
    }
    public static class CharacterRules
    {
        public static readonly string[] AttachmentDirections = { "Protect", "Change", "Destroy" };
        public static readonly string[] ConvictionDirections = { "Preserve", "Enforce", "Overturn", "Achieve" };
        /// <summary>
        /// Dice sides are unique, as the ResolutionRules constructor enforces, so sorting by Sides
        /// gives a strict order. A die's index here is its step position for strain, willpower and
        /// creation budgets.
        /// </summary>
        public static DiceRank[] Ladder(ResolutionRules rules) => rules.Dice.Values.OrderBy(d => d.Sides).ToArray();
        public static CharacterView Derive(CharacterData character, IDictionary<string, string> attributes, ResolutionRules rules)
        {
            var catalog = character.Catalog;
            var ancestry = catalog.Get(character.AncestryId, "ancestry");
            var @class = catalog.Get(character.ClassId, "class");
            var background = catalog.Get(character.BackgroundId, "background");
            var ladder = Ladder(rules);
            // Class 10, ancestry 2 and background 1 starting HP with 5 HpPerLevel at level 3 give
            // 13 + 2 × 5 = 23. The checked block throws OverflowException rather than wrapping.
            var result = new CharacterView { MaximumHp = checked(@class.StartingHp + ancestry.StartingHp + background.StartingHp + (character.Level - 1) * @class.HpPerLevel),
                Size = ancestry.Size, SpeedFeet = ancestry.SpeedFeet, StepFeet = ancestry.StepFeet,
                ReachFloorFeet = ancestry.ReachFloorFeet, ReachCeilingFeet = ancestry.ReachCeilingFeet,
                Provenance = catalog.Version + " / " + catalog.Fingerprint };
            foreach (var id in ResolutionRules.AttributeIds)
            {
                // The indexer throws KeyNotFoundException if the attribute is missing. FindIndex
                // returns -1 for a rank id not on the ladder.
                var baseIndex = System.Array.FindIndex(ladder, d => d.Id == attributes[id]);
                if (baseIndex < 0) throw new System.ArgumentException("Unknown attribute rank.");
                var strain = character.Strain.TryGetValue(id, out var s) ? s : 0;
                // A base index of 2 with strain 3 gives -1, which marks the attribute Broken.
                var effectiveIndex = baseIndex - strain;
                var view = new AttributeView { Id = id, BaseRank = attributes[id], BaseSides = ladder[baseIndex].Sides, Broken = effectiveIndex < 0 };
                view.EffectiveRank = effectiveIndex < 0 ? null : ladder[effectiveIndex].Id;
                view.EffectiveSides = effectiveIndex < 0 ? 2 : ladder[effectiveIndex].Sides;
                // No item bonus is applied here, which matches the explanation text below.
                view.Defense = effectiveIndex < 0 ? null : rules.Defense(view.EffectiveRank, 0);
                view.Explanation = effectiveIndex < 0 ? "d2 / Broken: Defense awaits GM ruling" :
                    rules.DefenseBase + " base + " + ladder[effectiveIndex].DefenseStep + " attribute; no passive shield bonus";
                result.Attributes.Add(view);
            }
            // Uses base ranks, ignoring strain. Wits at index 1 and empathy at index 3 give a
            // willpower of 4.
            result.BaseWillpower = System.Math.Max(System.Array.FindIndex(ladder, d => d.Id == attributes["wits"]),
                System.Array.FindIndex(ladder, d => d.Id == attributes["empathy"])) + 1;
            // LINQ evaluates lazily, so equipped items are looked up in catalog order only until
            // the first weapon is found. An unknown definition reached before that point throws.
            var weapon = character.Items.Where(i => i.Equipped).Select(i => catalog.Get(i.DefinitionId))
                .FirstOrDefault(d => d.Kind == "weapon");
            // The weapon's reach replaces the ancestry's reach rather than adding to it.
            if (weapon != null) { result.ReachFloorFeet = weapon.ReachFloorFeet; result.ReachCeilingFeet = weapon.ReachCeilingFeet; }
            return result;
        }
        public static void ValidateTethers(IList<Tether> tethers, CharacterCatalog catalog)
        {
            // The count bounds come from the catalog parameters tether_min and tether_max. The
            // null test runs before Select, so a null entry cannot reach t.Id.
            if (tethers == null || tethers.Count < catalog.Value("tether_min") || tethers.Count > catalog.Value("tether_max") ||
                tethers.Any(t => t == null) || tethers.Select(t => t.Id).Distinct().Count() != tethers.Count)
                throw new System.ArgumentException("Tethers require unique IDs and 3..10 active entries.");
            // Requires at least defining_min tethers of Defining rank.
            if (tethers.Count(t => t.Rank == SoulRank.Defining) < catalog.Value("defining_min")) throw new System.ArgumentException("At least one Defining Tether is required.");
            foreach (SoulRank rank in new[] { SoulRank.Minor, SoulRank.Major, SoulRank.Defining })
                if (tethers.Count(t => t.Rank == rank) > catalog.Value(rank.ToString().ToLowerInvariant() + "_max")) throw new System.ArgumentException("Too many " + rank + " Tethers.");
            foreach (var t in tethers)
            {
                string[] directions = t.Kind == "Attachment" ? AttachmentDirections : t.Kind == "Conviction" ? ConvictionDirections : null;
                // Subject is limited to 500 characters, and Direction must appear in the array
                // chosen by Kind.
                if (string.IsNullOrWhiteSpace(t.Id) || string.IsNullOrWhiteSpace(t.Subject) || t.Subject.Length > 500 ||
                    directions == null || !directions.Contains(t.Direction) ||
                    !System.Enum.IsDefined(typeof(SoulRank), t.Rank)) throw new System.ArgumentException("Complete each Tether's kind, subject, direction and rank.");
            }
        }
        /// <summary>
        /// Throws ArgumentException at the first broken rule. creation adds the builder's level-1
        /// rules: each die costs its index in the ladder from d4 up, within the demo step budgets.
        /// </summary>
        public static void Validate(CharacterData c, IDictionary<string, string> attributes, IDictionary<string, string> skills, ResolutionRules rules, bool creation)
        {
            // Both a null character and a null catalog produce the same ArgumentException.
            var catalog = c?.Catalog ?? throw new System.ArgumentException("A character with its definition catalog is required.");
            if (string.IsNullOrWhiteSpace(c.Name)) throw new System.ArgumentException("Name the character.");
            if (c.Level < 1 || c.Level > catalog.Value("level_cap")) throw new System.ArgumentException("Level must be 1.." + catalog.Value("level_cap") + ".");
            if (creation && c.Level != 1) throw new System.ArgumentException("A new character starts at level 1.");
            // These calls run only for their throwing side effect, confirming that each id exists
            // with the expected Kind.
            catalog.Get(c.AncestryId, "ancestry"); catalog.Get(c.ClassId, "class"); catalog.Get(c.BackgroundId, "background");
            // Every skill in rules.Skills must be rated. Extra skill keys are not rejected, but
            // their dice still pass through the cap check below.
            if (attributes == null || skills == null || ResolutionRules.AttributeIds.Any(id => !attributes.ContainsKey(id)) || rules.Skills.Keys.Any(id => !skills.ContainsKey(id)))
                throw new System.ArgumentException("Rate all four attributes and every skill.");
            foreach (var pair in attributes.Concat(skills))
                if (rules.GetDie(pair.Value).Sides > catalog.Cap(c.Level)) throw new System.ArgumentException(pair.Key + " cannot exceed d" + catalog.Cap(c.Level) + " at level " + c.Level + ".");
            ValidateTethers(c.Tethers, catalog);
            // The Any check short-circuits first, so a null passion throws this ArgumentException
            // before Select reads p.Id. No passion is required.
            if (c.Passions.Any(p => p == null || string.IsNullOrWhiteSpace(p.Id) || string.IsNullOrWhiteSpace(p.Urge) || !System.Enum.IsDefined(typeof(SoulRank), p.Rank)) ||
                c.Passions.Select(p => p.Id).Distinct().Count() != c.Passions.Count) throw new System.ArgumentException("Passions require unique IDs, an urge and a rank.");
            // Get throws for an item or choice missing from the catalog.
            foreach (var id in c.Items.Select(i => i.DefinitionId).Concat(c.Choices)) catalog.Get(id);
            if (c.Items.Select(i => i.Id).Distinct().Count() != c.Items.Count) throw new System.ArgumentException("Item IDs must be unique.");
            // Items with a null or empty Slot never conflict with each other.
            var slots = c.Items.Where(i => i.Equipped).Select(i => catalog.Get(i.DefinitionId).Slot).Where(s => !string.IsNullOrEmpty(s)).ToList();
            if (slots.Distinct().Count() != slots.Count) throw new System.ArgumentException("Two equipped items share a slot.");
            // Runs after the attribute and catalog checks so that Derive's lookups cannot fail on
            // missing keys.
            var maximumHp = Derive(c, attributes, rules).MaximumHp;
            if (c.Hp < 0 || c.Hp > maximumHp) throw new System.ArgumentException("HP must be 0.." + maximumHp + ".");
            if (c.Willpower < 0 || c.Willpower > catalog.Value("wp_cap")) throw new System.ArgumentException("Willpower must be 0.." + catalog.Value("wp_cap") + ".");
            if (c.Recoveries < 0) throw new System.ArgumentException("Recoveries cannot be negative.");
            // Everything after this point applies only to a newly created character.
            if (!creation) return;
            // Dice under 4 sides are dropped, so the smallest die of at least 4 sides costs 0.
            // With d4, d6 and d8, the costs are 0, 1 and 2.
            var steps = Ladder(rules).Where(d => d.Sides >= 4).ToArray();
            foreach (var (ranks, kind) in new[] { (attributes, "attribute"), (skills, "skill") })
            {
                // The budgets come from demo_attribute_steps and demo_skill_steps. Attributes at
                // d6, d6, d8 and d4 use 1 + 1 + 2 + 0 = 4 steps.
                int used = ranks.Sum(p => System.Array.FindIndex(steps, d => d.Id == p.Value)), budget = catalog.Value("demo_" + kind + "_steps");
                if (used > budget) throw new System.ArgumentException("Starting " + kind + " dice use " + used + " of " + budget + " steps.");
            }
            foreach (var kind in new[] { "class_feat", "ancestry_perk" })
                if (c.Choices.Count(id => catalog.Get(id).Kind == kind) != 1) throw new System.ArgumentException("Choose one " + kind.Replace('_', ' ') + ".");
        }
    }
}
