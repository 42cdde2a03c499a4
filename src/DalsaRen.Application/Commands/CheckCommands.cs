/*
 * Commands for resolving checks and the Banes they produce. ResolveCheckCommand validates the ids,
 * the pairing and the DC, rolls the attribute die and the skill die at sizes taken from the rules,
 * resolves the total through CheckResolver, and stores a PendingCheck. An adversary's Banes turn
 * straight into Destiny and the check completes. For any other entity, each Bane becomes an empty
 * slot that GrantMaliceForBaneCommand fills with "grant_malice", adding Malice. A check that is
 * not complete blocks new checks for the same entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalsaRen.Application.State;
using DalsaRen.Core.Configuration;
using DalsaRen.Core.Resolution;
using DalsaRen.Core.Spatial;

namespace DalsaRen.Application.Commands
{
    /// <summary>Rolls an attribute/skill check and records the Bane choices it leaves open.</summary>
    public sealed class ResolveCheckCommand : IGameCommand
    {
        private readonly string _checkId;
        private readonly string _entityId;
        private readonly string _attributeId;
        private readonly string _skillId;
        private readonly int _difficulty;
        private readonly RollModifier[] _modifiers;

        public ResolveCheckCommand(
            string checkId, string entityId, string attributeId, string skillId, int difficulty,
            IEnumerable<RollModifier> modifiers = null)
        {
            _checkId = checkId;
            _entityId = entityId;
            _attributeId = attributeId;
            _skillId = skillId;
            _difficulty = difficulty;
            // Modifiers are copied one by one so the caller cannot change them later. A null entry
            // stays null.
            _modifiers = (modifiers ?? Array.Empty<RollModifier>()).Select(m => m == null ? null : new RollModifier(m.Type, m.Value, m.Source)).ToArray();
        }

        public void Apply(CommandContext context)
        {
            context.RequireGameMaster();
            var entity = context.ControlledEntity(_entityId);
            CommandContext.RequireId(_checkId);
            // Check ids must be unique across all stored checks, including completed ones.
            CommandContext.Require(!context.State.Checks.ContainsKey(_checkId), "duplicate_check", "Check ID has already been used.");
            // Each entity may have at most one check that is not complete.
            CommandContext.Require(!context.State.Checks.Values.Any(c => c.EntityId == _entityId && c.Phase != CheckPhase.Complete), "choice_pending", "Resolve this entity's outstanding Bane choices first.");
            CommandContext.Require(_attributeId != null && entity.Attributes.ContainsKey(_attributeId), "unknown_attribute", "Unknown attribute.");
            // The skill must be configured in the rules and also rated on the entity.
            CommandContext.Require(_skillId != null && context.Rules.Skills.ContainsKey(_skillId) && entity.Skills.ContainsKey(_skillId), "unknown_skill", "Entity has no configured rating for this skill.");
            CommandContext.Require(_difficulty >= 0, "invalid_difficulty", "DC cannot be negative.");
            // This runs before any dice are drawn from context.Random.
            CheckResolver.StackModifiers(_modifiers);

            var attributeRank = entity.Attributes[_attributeId];
            var skillRank = entity.Skills[_skillId];
            // For characters, the effective rank from the derived view replaces the stored rank,
            // and a Broken attribute stops the check.
            if (entity.Character != null)
            {
                // Core Rules: Broken
                var attribute = DalsaRen.Core.Characters.CharacterRules.Derive(entity.Character, entity.Attributes, context.Rules).Attributes.First(v => v.Id == _attributeId);
                CommandContext.Require(!attribute.Broken, "broken_adjudication", "Broken attribute: voluntary action and d2 resolution require an explicit GM ruling.");
                attributeRank = attribute.EffectiveRank;
            }
            // The attribute die uses the possibly adjusted rank; the skill die uses the stored
            // skill rank.
            var attributeSides = context.Rules.GetDie(attributeRank).Sides;
            var skillSides = context.Rules.GetDie(skillRank).Sides;
            // The attribute die is rolled before the skill die, so a seeded source gives the same
            // pair on every run.
            var result = CheckResolver.Resolve(context.Rules, attributeRank, skillRank, context.Random.Roll(attributeSides), context.Random.Roll(skillSides), _difficulty, _modifiers);
            var check = new PendingCheck
            {
                Id = _checkId,
                EntityId = _entityId,
                AttributeId = _attributeId,
                SkillId = _skillId,
                Result = result,
                Modifiers = _modifiers.Select(m => new RollModifier(m.Type, m.Value, m.Source)).ToList()
            };

            if (entity.IsAdversary)
            {
                // Destiny grows by Banes × DestinyPerBane; for example, 2 Banes at 1 per Bane add
                // 2. checked makes an overflow throw.
                context.State.Destiny = checked(context.State.Destiny + result.Banes * context.Rules.DestinyPerBane);
                check.Phase = CheckPhase.Complete;
                context.Emit("destiny_granted", "banes=" + result.Banes + "; pool=" + context.State.Destiny);
            }
            else
            {
                // One null slot is created per Bane. With zero Banes the list is empty and the
                // check completes at once.
                check.BaneDecisions = Enumerable.Repeat<string>(null, result.Banes).ToList();
                check.Phase = result.Banes == 0 ? CheckPhase.Complete : CheckPhase.AwaitingBaneChoices;
            }
            context.State.Checks.Add(_checkId, check);
            context.Emit("check_rolled",
                _checkId + "; pair=" + _attributeId + "/" + _skillId + "; dice=" + result.AttributeRoll + "/" + attributeSides + "," +
                result.SkillRoll + "/" + skillSides + "; modifier=" + result.ModifierTotal + "; dc=" + _difficulty +
                "; total=" + result.Total + "; tier=" + (int)result.Tier + "; boons=" + result.Boons + "; banes=" + result.Banes +
                "; phase=" + check.Phase);
            // A pairing that differs from the skill's configured attribute is allowed; it only
            // produces an extra event.
            if (context.Rules.Skills[_skillId].AttributeId != _attributeId)
            {
                context.Emit("pairing_approved", "GM alternate pairing: " + _attributeId + "/" + _skillId);
            }
        }
    }


    /// <summary>Records optional player malice without changing check resolution [Core Rules: Player and GM Malice].</summary>
    public sealed class GrantMaliceForBaneCommand : IGameCommand
    {
        private readonly string _checkId;
        private readonly int _baneIndex;

        public GrantMaliceForBaneCommand(string checkId, int baneIndex)
        {
            _checkId = checkId;
            _baneIndex = baneIndex;
        }

        public void Apply(CommandContext context)
        {
            // No GM check runs here; control of the check's entity, tested on the next line, is
            // the permission gate.
            CommandContext.Require(_checkId != null && context.State.Checks.ContainsKey(_checkId), "check_missing", "Unknown check.");
            var check = context.State.Checks[_checkId];
            context.ControlledEntity(check.EntityId);
            CommandContext.Require(_baneIndex >= 0 && _baneIndex < check.BaneDecisions.Count, "invalid_bane", "Bane index out of range.");
            CommandContext.Require(check.BaneDecisions[_baneIndex] == null, "bane_resolved", "This Bane is already resolved.");
            // Each granted Bane adds MalicePerBane to the shared Malice pool.
            context.State.Malice = checked(context.State.Malice + context.Rules.MalicePerBane);
            check.BaneDecisions[_baneIndex] = "grant_malice";
            // The check completes only when every slot is filled. With 3 Banes it stays
            // AwaitingBaneChoices after the second grant.
            if (check.BaneDecisions.All(c => c != null)) check.Phase = CheckPhase.Complete;
            context.Emit("bane_resolved", _checkId + "; bane=" + _baneIndex + "; choice=grant_malice; malice=" + context.State.Malice + "; phase=" + check.Phase);
        }
    }
}
