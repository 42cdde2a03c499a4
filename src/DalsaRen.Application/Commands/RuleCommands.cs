/*
 * Holds the command that swaps in an authored scene, the exception commands throw to reject input,
 * and the host-based permission rule. GameSession turns a CommandValidationException's Code into
 * the rejected outcome's error code. HostPermissionPolicy grants the GM every entity, while other
 * actors control only entities naming them.
 */
using System;
using System.Linq;
using DalsaRen.Application.Characters;
using DalsaRen.Application.Authoring;
using DalsaRen.Application.State;
using DalsaRen.Core.Resolution;

namespace DalsaRen.Application.Commands
{
    public sealed class ApplyPlayspaceCommand : IGameCommand
    {
        private readonly PlayspaceDocument _document;
        /// <summary>
        /// The document is copied on construction, so caller edits after creating the command have
        /// no effect.
        /// </summary>
        public ApplyPlayspaceCommand(PlayspaceDocument document) { _document = PlayspaceCodec.Copy(document); }
        public void Apply(CommandContext context)
        {
            context.RequireGameMaster();
            _document.Validate(true);
            // Both id lists are sorted before comparing, so order does not matter but duplicates
            // do: ids a,b in state never match a document listing a,b,b.
            CommandContext.Require(context.State.Entities.Keys.OrderBy(id => id).SequenceEqual(_document.Entities.Select(e => e.Id).OrderBy(id => id)), "entity_set_mismatch", "Scene application requires the same token identities. Add/remove tokens in the creator draft before starting play.");
            // Tokens already placed keep their existing spatial profile except Size, which comes
            // from the document; position and the other fields come from the definition.
            foreach (var definition in _document.Entities) if (context.State.Entities[definition.Id].Spatial != null)
            {
                var profile = context.State.Entities[definition.Id].Spatial.Profile.Copy();
                profile.Size = definition.Spatial.Profile.Size;
                var replacement = definition.Spatial.Copy();
                replacement.Profile = profile;
                context.State.Entities[definition.Id].Spatial = replacement;
            }
            else context.State.Entities[definition.Id].Spatial = definition.Spatial.Copy();
            // Board and characters are replaced before the layout; a throw from any of them leaves
            // the session's committed state untouched.
            context.State.Board = _document.Board();
            foreach (var entity in context.State.Entities.Values.Where(e => e.Character != null))
                CharacterOperations.ValidateAndProject(context, entity);
            context.State.Playspace = PlayspaceCodec.Copy(_document.Layout);
            context.Emit("playspace_applied", "scene=" + _document.Id + "; name=" + _document.Name + "; geometry and artwork updated atomically");
        }
    }

    public sealed class CommandValidationException : Exception
    {
        public string Code { get; }
        public CommandValidationException(string code, string message) : base(message) { Code = code; }
    }

    public sealed class HostPermissionPolicy : IPermissionPolicy
    {
        private readonly string _gameMasterId;
        public HostPermissionPolicy(string gameMasterId)
        {
            if (string.IsNullOrWhiteSpace(gameMasterId)) throw new ArgumentException("GM identity is required.");
            _gameMasterId = gameMasterId;
        }
        public bool IsGameMaster(string actorId) { return actorId == _gameMasterId; }
        public bool CanControl(string actorId, EntityState entity) { return IsGameMaster(actorId) || (!string.IsNullOrWhiteSpace(actorId) && entity.ControllerId == actorId); }
    }
}
