/*
 * Computes exact outcome odds by resolving every pair of attribute and skill die faces and
 * counting pairs per tier and per tier, boon and bane combination; Probability divides a tier's
 * count by the pair count.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DalsaRen.Core.Configuration;

namespace DalsaRen.Core.Resolution {
    public sealed class ProbabilityDistribution {
        public int Outcomes { get; internal set; }
        public IReadOnlyDictionary<OutcomeTier,int> TierCounts { get; internal set; }
        public IReadOnlyDictionary<string,int> JointCounts { get; internal set; }
        public double Probability(OutcomeTier tier)=>(double)TierCounts[tier]/Outcomes;
    }
    public static class ProbabilityEnumerator {
        /// Enumerates both Action Dice faces exactly; no Monte Carlo and no approximation.
        public static ProbabilityDistribution Enumerate(ResolutionRules rules,string attributeRank,string skillRank,int difficulty,IEnumerable<RollModifier> modifiers){
            // Materialized once so the same modifiers are reused for every face pair instead of
            // re-enumerating the sequence each time.
            var mods=modifiers.ToArray();
            var tiers=new Dictionary<OutcomeTier,int>{{OutcomeTier.Failure,0},{OutcomeTier.Success,0},{OutcomeTier.Critical,0}};
            var joint=new Dictionary<string,int>();int total=0;
            for(int a=1;a<=rules.GetDie(attributeRank).Sides;a++) for(int s=1;s<=rules.GetDie(skillRank).Sides;s++){
                var r=CheckResolver.Resolve(rules,attributeRank,skillRank,a,s,difficulty,mods);tiers[r.Tier]++;
                // The joint key joins the tier's numeric value with the boon and bane counts by
                // colons, so each distinct combination gets its own counter.
                string key=$"{(int)r.Tier}:{r.Boons}:{r.Banes}";joint[key]=joint.TryGetValue(key,out var n)?n+1:1;total++;
            }
            return new ProbabilityDistribution{Outcomes=total,TierCounts=new ReadOnlyDictionary<OutcomeTier,int>(tiers),JointCounts=new ReadOnlyDictionary<string,int>(joint)};
        }
    }
}
