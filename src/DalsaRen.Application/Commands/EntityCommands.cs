/*
 * Game-master commands that add an entity, hand its control to another actor or to no one, and
 * replace one attribute rank. Each command captures its arguments at construction and does all
 * checking inside Apply against the CommandContext's working state. A failed check throws, and
 * GameSession then discards the whole working copy, so partial changes are never committed.
 * Successful commands record one event through Emit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalsaRen.Application.Characters;
using DalsaRen.Application.State;
using DalsaRen.Core.Spatial;

namespace DalsaRen.Application.Commands
{
    public sealed class CreateEntityCommand : IGameCommand
    {
        /// <summary>
        /// Private copy taken in the constructor, so later edits to the caller's EntityState or its
        /// dictionaries do not change what gets created.
        /// </summary>
        private readonly EntityState _entity;

        public CreateEntityCommand(EntityState entity)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            // Only Id, ControllerId, IsAdversary and the two rank maps are carried over; Spatial
            // and Character start null on the created entity.
            _entity = new EntityState { Id = entity.Id, ControllerId = entity.ControllerId, IsAdversary = entity.IsAdversary, Attributes = new Dictionary<string, string>(entity.Attributes), Skills = new Dictionary<string, string>(entity.Skills) };
        }

        public void Apply(CommandContext context)
        {
            context.RequireGameMaster();
            CommandContext.RequireId(_entity.Id);
            if (_entity.ControllerId != null) CommandContext.RequireId(_entity.ControllerId);
            CommandContext.Require(!context.State.Entities.ContainsKey(_entity.Id), "duplicate_entity", "Entity already exists.");
            // Requires exactly the configured attribute ids: the count match rules out extra keys
            // and All rules out missing ones, so a map holding every id plus one more still fails.
            CommandContext.Require(_entity.Attributes.Count == DalsaRen.Core.Configuration.ResolutionRules.AttributeIds.Count && DalsaRen.Core.Configuration.ResolutionRules.AttributeIds.All(a => _entity.Attributes.ContainsKey(a)), "invalid_attributes", "All four core attributes are required.");
            // The die lookup's result is unused; the call stands as a check that every attribute
            // rank resolves.
            foreach (var die in _entity.Attributes.Values) context.Rules.GetDie(die);
            foreach (var skill in _entity.Skills)
            {
                CommandContext.Require(context.Rules.Skills.ContainsKey(skill.Key), "unknown_skill", "Unknown skill: " + skill.Key);
                context.Rules.GetDie(skill.Value);
            }
            // Stores a second copy rather than _entity itself, so the state and this command
            // instance never share dictionaries.
            context.State.Entities.Add(_entity.Id, new EntityState { Id = _entity.Id, ControllerId = _entity.ControllerId, IsAdversary = _entity.IsAdversary, Attributes = new Dictionary<string, string>(_entity.Attributes), Skills = new Dictionary<string, string>(_entity.Skills) });
            // A null controller is reported as GM.
            context.Emit("entity_created", _entity.Id + "; controller=" + (_entity.ControllerId ?? "GM"));
        }
    }

    public sealed class TransferControlCommand : IGameCommand
    {
        private readonly string _entityId;
        private readonly string _controllerId;
        public TransferControlCommand(string entityId, string controllerId) { _entityId = entityId; _controllerId = controllerId; }
        public void Apply(CommandContext context)
        {
            context.RequireGameMaster();
            var entity = context.ControlledEntity(_entityId);
            // A null id is accepted and leaves the entity with no controller, which
            // HostPermissionPolicy.CanControl grants only to the GM.
            if (_controllerId != null) CommandContext.RequireId(_controllerId);
            var previous = entity.ControllerId;
            entity.ControllerId = _controllerId;
            context.Emit("control_transferred", _entityId + "; from=" + previous + "; to=" + (_controllerId ?? "GM"));
        }
    }

    public sealed class OverrideAttributeCommand : IGameCommand
    {
        private readonly string _entityId;
        private readonly string _attributeId;
        private readonly string _rankId;
        private readonly string _reason;
        public OverrideAttributeCommand(string entityId, string attributeId, string rankId, string reason)
        {
            _entityId = entityId; _attributeId = attributeId; _rankId = rankId; _reason = reason;
        }
        public void Apply(CommandContext context)
        {
            context.RequireGameMaster();
            var entity = context.ControlledEntity(_entityId);
            // The reason is checked after the entity lookup and must contain non-whitespace text;
            // it ends up in the audited event.
            CommandContext.Require(!string.IsNullOrWhiteSpace(_reason), "reason_required", "GM overrides require an audit reason.");
            CommandContext.Require(_attributeId != null && entity.Attributes.ContainsKey(_attributeId), "unknown_attribute", "Unknown attribute.");
            context.Rules.GetDie(_rankId);
            var previous = entity.Attributes[_attributeId];
            entity.Attributes[_attributeId] = _rankId;
            // Entities with character data are revalidated and reprojected after the new rank is
            // written; if that step throws, the session discards the working copy including the
            // new rank.
            if (entity.Character != null) CharacterOperations.ValidateAndProject(context, entity);
            context.Emit("attribute_overridden", _entityId + "/" + _attributeId + "; from=" + previous + "; to=" + _rankId + "; reason=" + _reason);
        }
    }
}
