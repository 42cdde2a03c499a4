/*
 * Shared helpers for character commands. AdvancementPreview tries an advancement inside a separate
 * throwaway GameSession that receives an imported copy of the entity, so the caller's session is
 * not touched. CharacterOperations resolves a controlled character, rechecks its sheet, rebuilds
 * its spatial profile from the derived view, and rejects a placed token whose new footprint
 * overlaps cells held by other tokens. Character commands call Require, change the character, then
 * call ValidateAndProject.
 */
using System;
using System.Linq;
using DalsaRen.Application.Commands;
using DalsaRen.Application.State;
using DalsaRen.Core.Characters;
using DalsaRen.Core.Configuration;
using DalsaRen.Core.Spatial;

namespace DalsaRen.Application.Characters
{
    /// <summary>Trial advancement does not mutate the participating session.</summary>
    public sealed class AdvancementPreview
    {
        public bool Accepted { get; }
        public string Message { get; }
        public EntityState Proposed { get; }
        private AdvancementPreview(bool accepted, string message, EntityState proposed)
        {
            Accepted = accepted;
            Message = message;
            Proposed = proposed;
        }

        /// <summary>Runs the authoritative command at a disposable revision [Core Rules: Advancement].</summary>
        public static AdvancementPreview Evaluate(
            EntityState entity, ResolutionRules rules,
            string attribute, string skill, string feat, string other)
        {
            // The trial session uses a fixed seed of 1. The actor id "preview" passed to each
            // Execute below is the same string given to the HostPermissionPolicy. Both commands
            // run at the trial's current revision.
            var trial = new GameSession(rules, new Core.Randomness.SeededRandomSource(1), new HostPermissionPolicy("preview"), null);
            // The import must succeed first because the advance command looks up entity.Id inside
            // the trial. If the import is refused, its message is returned and there is no
            // proposed state.
            var imported = trial.Execute("preview", trial.Revision, new ImportCharacterCommand(entity));
            if (!imported.Accepted) return new AdvancementPreview(false, imported.Message, null);
            var result = trial.Execute("preview", trial.Revision, new AdvanceCharacterCommand(entity.Id, attribute, skill, feat, other));
            // The proposed entity is read from the trial snapshot, not from the input entity.
            // Proposed is null whenever the advance is refused.
            return new AdvancementPreview(result.Accepted, result.Message, result.Accepted ? trial.Snapshot.State.Entities[entity.Id] : null);
        }
    }

    public static class CharacterOperations
    {
        /// <summary>
        /// Fails with "not_character" when the controlled entity has no character sheet.
        /// </summary>
        public static EntityState Require(CommandContext context, string id)
        {
            var entity = context.ControlledEntity(id);
            CommandContext.Require(entity.Character != null, "not_character", "Select a character.");
            return entity;
        }

        /// <summary>
        /// Steps run in order: validate the sheet, derive the view, rebuild the profile, then check
        /// overlap. The overlap check runs only when the entity is placed and a board exists.
        /// </summary>
        public static void ValidateAndProject(CommandContext context, EntityState entity)
        {
            CharacterRules.Validate(entity.Character, entity.Attributes, entity.Skills, context.Rules, false);
            if (entity.Spatial == null) return;
            var view = CharacterRules.Derive(entity.Character, entity.Attributes, context.Rules);
            // The profile is replaced before the overlap check, so the occupied cells below come
            // from the newly derived size rather than the old one.
            entity.Spatial.Profile = Profile(entity, view);
            if (context.State.Board == null) return;
            // The entity itself is left out, so its current cells never count as blocking it.
            var other = context.State.Entities.Values.Where(e => e.Id != entity.Id && e.Spatial != null).Select(e => e.Spatial);
            var blocked = MovementValidator.Blocked(context.State.Board, other);
            var overlap = MovementValidator.CheckCells(context.State.Board, blocked, SpatialGeometry.OccupiedCells(entity.Spatial));
            // CheckCells returns a message when a cell collides and null when the token fits.
            CommandContext.Require(overlap == null, "character_placement_invalid", overlap ?? "");
        }

        public static SpatialProfile Profile(EntityState entity, CharacterView view)
        {
            return new SpatialProfile { Id = entity.Id, Size = view.Size, StrideFeet = view.SpeedFeet, StepFeet = view.StepFeet,
                ReachFloorFeet = view.ReachFloorFeet, ReachCeilingFeet = view.ReachCeilingFeet, Provenance = view.Provenance };
        }

        /// <summary>
        /// Null, empty and whitespace-only explanations all fail with ArgumentException.
        /// </summary>
        public static void Reason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("An explanation is required."); // Core Rules: Player and GM Malice/Character Sheet Architecture
        }
    }
}
