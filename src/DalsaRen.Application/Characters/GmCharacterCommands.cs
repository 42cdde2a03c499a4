/*
 * Commands that create or edit character sheets in campaign state. Commit adds a new validated
 * character and requires the GM. Equip, resource and strain commands change an existing character,
 * then rerun CharacterOperations.ValidateAndProject so the sheet and the board footprint stay
 * consistent, and emit an event describing the change. Strain per attribute is kept between zero
 * and a Broken floor taken from the attribute's die position on the rules ladder. A pending
 * adjudication is queued when strain first reaches that floor.
 */
using System;
using System.Linq;
using DalsaRen.Application.Commands;
using DalsaRen.Application.State;
using DalsaRen.Core.Characters;
using DalsaRen.Core.Configuration;

namespace DalsaRen.Application.Characters
{
    /// <summary>Transfers a locally serialized draft into the central authority [Product Decisions].</summary>
    public sealed class CommitCharacterCommand : IGameCommand
    {
        private readonly EntityState _draft;
        public CommitCharacterCommand(EntityState draft)
        {
            // The draft is copied at construction, so later edits to the caller's object do not
            // change what is committed.
            _draft = Authoring.PlayspaceCodec.Copy(draft); // Core Rules: Character Sheet Architecture
        }

        public void Apply(CommandContext context)
        {
            context.RequireGameMaster();
            CommandContext.RequireId(_draft.Id);
            // This command only creates characters; an id that already exists is refused rather
            // than overwritten.
            CommandContext.Require(!context.State.Entities.ContainsKey(_draft.Id), "duplicate_character", "This character already exists. Use character commands to edit its live state.");
            // Validation here passes true as the last argument, where ValidateAndProject passes
            // false for later edits.
            CharacterRules.Validate(_draft.Character, _draft.Attributes, _draft.Skills, context.Rules, true);
            // A second copy is stored, so campaign state never shares an object with the one this
            // command holds.
            context.State.Entities.Add(_draft.Id, Authoring.PlayspaceCodec.Copy(_draft));
            context.Emit("character_created", _draft.Id + "; demo definitions=" + _draft.Character.Catalog.Fingerprint);
        }
    }

    /// <summary>Updates one supplied item without embedding a catalog subset [Core Rules: Character Sheet Architecture].</summary>
    public sealed class EquipCharacterItemCommand : IGameCommand
    {
        private readonly string _id; private readonly string _item; private readonly bool _equipped;
        public EquipCharacterItemCommand(string id, string item, bool equipped) { _id = id; _item = item; _equipped = equipped; }
        /// <summary>
        /// No GM check runs here. Any actor that passes ControlledEntity can toggle equipment.
        /// </summary>
        public void Apply(CommandContext context)
        {
            var entity = CharacterOperations.Require(context, _id);
            // SingleOrDefault throws if two inventory items share the same id.
            var item = entity.Character.Items.SingleOrDefault(i => i.Id == _item);
            CommandContext.Require(item != null, "item_missing", "Item is not in this inventory.");
            // The flag is set before revalidation, so the derived profile and the overlap check
            // reflect the new loadout.
            item.Equipped = _equipped;
            CharacterOperations.ValidateAndProject(context, entity);
            context.Emit("equipment_changed", _id + "; " + _item + " equipped=" + _equipped);
        }
    }

    /// <summary>Records a non-replay explanation beside a pool adjustment [Core Rules: Player and GM Malice].</summary>
    public sealed class AdjustCharacterResourceCommand : IGameCommand
    {
        private readonly string _id; private readonly string _resource; private readonly string _reason; private readonly int _delta;
        public AdjustCharacterResourceCommand(string id, string resource, int delta, string reason) { _id = id; _resource = resource; _delta = delta; _reason = reason; }
        public void Apply(CommandContext context)
        {
            // Requires the GM and a non-blank reason; both are checked before the entity is looked
            // up.
            context.RequireGameMaster();
            CharacterOperations.Reason(_reason);
            var entity = CharacterOperations.Require(context, _id);
            var c = entity.Character;
            // Only "hp", "wp" and "recovery" are accepted; any other key throws. Delta may be
            // negative, for example Hp 10 with delta -3 gives 7. No clamping happens here;
            // ValidateAndProject decides whether the result is acceptable. checked turns an
            // integer overflow into an OverflowException.
            if (_resource == "hp") c.Hp = checked(c.Hp + _delta); else if (_resource == "wp") c.Willpower = checked(c.Willpower + _delta);
            else if (_resource == "recovery") c.Recoveries = checked(c.Recoveries + _delta); else throw new ArgumentException("Unknown resource.");
            CharacterOperations.ValidateAndProject(context, entity);
            context.Emit("resource_adjudicated", _id + "; " + _resource + " delta=" + _delta + "; " + _reason);
        }
    }

    /// <summary>Represents an explicit strain ruling without automating consequences [Core Rules: Action Procedure].</summary>
    public sealed class CharacterStrainCommand : IGameCommand
    {
        private readonly string _id; private readonly string _attribute; private readonly string _reason; private readonly int _delta;
        public CharacterStrainCommand(string id, string attribute, int delta, string reason) { _id = id; _attribute = attribute; _delta = delta; _reason = reason; }
        public void Apply(CommandContext context)
        {
            context.RequireGameMaster();
            CharacterOperations.Reason(_reason);
            var entity = CharacterOperations.Require(context, _id);
            // ApplyStrain throws on a bad attribute or an out-of-range total before
            // ValidateAndProject runs.
            ApplyStrain(entity, _attribute, _delta, context.Rules);
            CharacterOperations.ValidateAndProject(context, entity);
            context.Emit("strain_changed", _id + "/" + _attribute + " delta=" + _delta + "; " + _reason);
        }

        internal static void ApplyStrain(EntityState entity, string attribute, int delta, ResolutionRules rules)
        {
            if (!entity.Attributes.ContainsKey(attribute)) throw new ArgumentException("Unknown attribute.");
            // An attribute with no strain entry yet counts as zero strain.
            var before = entity.Character.Strain.TryGetValue(attribute, out var strain) ? strain : 0; // Core Rules: Broken
            var ladder = CharacterRules.Ladder(rules);
            // The floor is the 1-based position of the attribute's current die on the ladder; a
            // die at index 2 gives a floor of 3. If the die id is not on the ladder, FindIndex
            // returns -1 and the floor becomes 0.
            var brokenFloor = Array.FindIndex(ladder, d => d.Id == entity.Attributes[attribute]) + 1;
            // Strain must stay within 0..brokenFloor. For example, before 2, delta 2 and floor 3
            // gives 4, which is rejected.
            int after = checked(before + delta); if (after < 0 || after > brokenFloor) throw new ArgumentException("Strain cannot pass the Broken floor or fall below zero; GM adjudication is required.");
            entity.Character.Strain[attribute] = after;
            // The note is added only on the step that first reaches the floor. Might and finesse
            // produce an Injury note; any other attribute produces a Trauma note. Dropping below
            // the floor and reaching it again adds another note.
            if (after == brokenFloor && before < brokenFloor) entity.Character.PendingAdjudications.Add(attribute + " Broken: " + ((attribute == "might" || attribute == "finesse") ? "Injury" : "Trauma") + " outcome and action restrictions require GM ruling."); // Core Rules: Broken
        }
    }
}
