/*
 * Resolves a two-die check. Each die's size comes from the rules by rank, and the two faces plus
 * the stacked modifiers form a total. The total is then compared with a difficulty to pick the
 * outcome tier. StackModifiers keeps only the strongest bonus and the strongest penalty for each
 * modifier type. Resolve also counts how many of the two faces are in the rules' boon and bane
 * face sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using DalsaRen.Core.Configuration;

namespace DalsaRen.Core.Resolution {
    [DataContract] public sealed class RollModifier {
        public RollModifier(ModifierType type,int value,string source){Type=type;Value=value;Source=source;}
        [DataMember] public ModifierType Type;[DataMember] public int Value;[DataMember] public string Source;
    }
    [DataContract] public sealed class CheckResult {
        [DataMember] public int AttributeSides,SkillSides,AttributeRoll,SkillRoll,ModifierTotal,Difficulty,Total,Boons,Banes;
        [DataMember] public OutcomeTier Tier;
    }
    public static class CheckResolver {
        /// Equal modifier types are replaced by their highest favorable or harshest unfavorable value.
        public static int StackModifiers(IEnumerable<RollModifier> modifiers){
            if(modifiers==null) throw new ArgumentNullException(nameof(modifiers)); var values=modifiers.ToArray();
            if(values.Any(m=>m==null||!Enum.IsDefined(typeof(ModifierType),m.Type)||string.IsNullOrWhiteSpace(m.Source))) throw new ArgumentException("Every modifier needs a valid type and source.");
            // Within one type the largest positive value and the most negative value both count,
            // so values +2, +1 and -3 give 2 + -3 = -1; an all-positive group adds no negative
            // part because Math.Min with zero is zero.
            int total=0;foreach(var group in values.GroupBy(m=>m.Type))total=checked(total+Math.Max(0,group.Max(m=>m.Value))+Math.Min(0,group.Min(m=>m.Value)));return total;
        }
        public static CheckResult Resolve(ResolutionRules rules,string attributeRank,string skillRank,int attributeRoll,int skillRoll,int difficulty,IEnumerable<RollModifier> modifiers){
            if(rules==null) throw new ArgumentNullException(nameof(rules));int attributeSides=rules.GetDie(attributeRank).Sides,skillSides=rules.GetDie(skillRank).Sides;
            if(attributeRoll<1||attributeRoll>attributeSides||skillRoll<1||skillRoll>skillSides) throw new ArgumentOutOfRangeException(nameof(attributeRoll),"Die result is outside its face range.");
            if(difficulty<0) throw new ArgumentOutOfRangeException(nameof(difficulty));int mod=StackModifiers(modifiers);int total=checked(attributeRoll+skillRoll+mod);
            // The critical threshold is computed as long so difficulty plus margin cannot
            // overflow; with difficulty 10 and margin 5, a total of 9 fails, 10 to 14 succeed and
            // 15 or more is critical.
            var tier=total<difficulty?OutcomeTier.Failure:total>=checked((long)difficulty+rules.CriticalMargin)?OutcomeTier.Critical:OutcomeTier.Success;
            return new CheckResult{AttributeSides=attributeSides,SkillSides=skillSides,AttributeRoll=attributeRoll,SkillRoll=skillRoll,ModifierTotal=mod,Difficulty=difficulty,Total=total,Tier=tier,
                Boons=(rules.BoonFaces.Contains(attributeRoll)?1:0)+(rules.BoonFaces.Contains(skillRoll)?1:0),Banes=(rules.BaneFaces.Contains(attributeRoll)?1:0)+(rules.BaneFaces.Contains(skillRoll)?1:0)};
        }
    }
}
