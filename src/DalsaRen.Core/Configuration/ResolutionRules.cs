/*
 * Holds one immutable, validated set of resolution rules: numeric parameters, the die ladder,
 * skills with their governing attributes, and boon and bane trigger faces. The constructor checks
 * every input before assigning anything, then wraps the collections read-only. GetDie and Defense
 * are the lookups that character rules use to resolve rank ids and compute defense.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DalsaRen.Core.Configuration
{
    public sealed class ResolutionRules
    {
        public string Version { get; }
        public string Fingerprint { get; }
        public int SchemaVersion { get; }
        public int DefenseBase { get; }
        public int CriticalMargin { get; }
        public int MalicePerBane { get; }
        public int DestinyPerBane { get; }
        public IReadOnlyDictionary<string, DiceRank> Dice { get; }
        public IReadOnlyDictionary<string, SkillDefinition> Skills { get; }
        public IReadOnlyDictionary<string, string> Provenance { get; }
        public IReadOnlyList<int> BoonFaces { get; }
        public IReadOnlyList<int> BaneFaces { get; }

        public ResolutionRules(string version, string fingerprint, int schemaVersion, int defenseBase,
            int criticalMargin, int malicePerBane, int destinyPerBane, IEnumerable<DiceRank> dice,
            IEnumerable<SkillDefinition> skills, IEnumerable<int> boonFaces, IEnumerable<int> baneFaces,
            IDictionary<string, string> provenance)
        {
            if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(fingerprint))
                throw new ArgumentException("Rules version and fingerprint are required.");
            // Only schema 1 is accepted. CriticalMargin must be at least 1, and the other
            // parameters must not be negative.
            if (schemaVersion != 1 || defenseBase < 0 || criticalMargin < 1 || malicePerBane < 0 || destinyPerBane < 0)
                throw new ArgumentException("Unsupported schema or invalid rule parameters.");
            // ToDictionary throws on duplicate or null ids, and ordinal comparison makes ids
            // case-sensitive.
            var ranks = dice.ToDictionary(d => d.Id, StringComparer.Ordinal);
            // Unique sides give the ladder a strict order when sorted by sides.
            if (ranks.Count == 0 || ranks.Values.Any(d => string.IsNullOrWhiteSpace(d.Id) || d.Sides < 2 || d.Sides > 100 || d.DefenseStep < 0) ||
                ranks.Values.Select(d => d.Sides).Distinct().Count() != ranks.Count)
                throw new ArgumentException("Dice IDs and sides must be unique; sides must be 2..100.");
            var skillMap = skills.ToDictionary(s => s.Id, StringComparer.Ordinal);
            // A skill's AttributeId must be one of the four AttributeIds.
            if (skillMap.Count == 0 || skillMap.Values.Any(s => string.IsNullOrWhiteSpace(s.Id) || !AttributeIds.Contains(s.AttributeId)))
                throw new ArgumentException("Skills require IDs and a known governing attribute.");
            var boons = boonFaces.ToArray();
            var banes = baneFaces.ToArray();
            foreach (var faces in new[] { boons, banes })
                if (faces.Distinct().Count() != faces.Length || faces.Any(f => f < 1 || f > ranks.Values.Max(d => d.Sides)))
                    throw new ArgumentException("Trigger faces must be unique and within the configured ladder.");
            // Assignment happens only after every check passes, so a rejected input never yields a
            // partly built object.
            Version = version; Fingerprint = fingerprint; SchemaVersion = schemaVersion; DefenseBase = defenseBase;
            CriticalMargin = criticalMargin; MalicePerBane = malicePerBane; DestinyPerBane = destinyPerBane;
            Dice = new ReadOnlyDictionary<string, DiceRank>(ranks);
            Skills = new ReadOnlyDictionary<string, SkillDefinition>(skillMap);
            BoonFaces = Array.AsReadOnly(boons); BaneFaces = Array.AsReadOnly(banes);
            // Copying into a new dictionary keeps later changes to the caller's dictionary out of
            // Provenance.
            Provenance = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(provenance));
        }

        public static IReadOnlyList<string> AttributeIds { get; } = Array.AsReadOnly(new[] { "might", "finesse", "wits", "empathy" });

        public DiceRank GetDie(string id)
        {
            // A null id is checked first, so it throws the same ArgumentException as an unknown
            // id.
            if (id == null || !Dice.TryGetValue(id, out var rank)) throw new ArgumentException("Unknown die rank: " + id);
            return rank;
        }

        public int Defense(string attributeRankId, int applicableItemBonus = 0) =>
            checked(DefenseBase + GetDie(attributeRankId).DefenseStep + applicableItemBonus);
    }
}
