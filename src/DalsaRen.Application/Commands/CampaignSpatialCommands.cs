/*
 * Commands and queries for the board and for token positions. ConfigureBoardCommand must run
 * before any entity has a spatial body. PlaceEntityCommand then gives a body to an unplaced
 * entity, and MoveEntityCommand moves a placed body along a path that MovementValidator judges
 * through SpatialQueries.Preview. SpatialQueries builds the blocked cells from every other placed
 * entity, so a token never blocks itself. Each placement and move emits an event recording the
 * positions and the ruling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalsaRen.Core.Spatial;

namespace DalsaRen.Application.Commands
{
    /// <summary>Saves the locally authored board policy snapshot [Product Decisions].</summary>
    public sealed class ConfigureBoardCommand : IGameCommand
    {
        private readonly SpatialBoard _board;

        public ConfigureBoardCommand(SpatialBoard board)
        {
            // A null board fails at construction, not at Apply. The copy keeps later caller edits
            // out of the command.
            _board = board?.Copy() ?? throw new ArgumentNullException(nameof(board));
        }

        public void Apply(CommandContext context)
        {
            context.RequireGameMaster();
            _board.Validate();
            // The board is refused once any entity is placed, since existing placements were
            // checked against the board in state at that time.
            CommandContext.Require(!context.State.Entities.Values.Any(e => e.Spatial != null), "board_in_use", "Configure the board before placing entities.");
            // State receives its own copy, separate from the command's field.
            context.State.Board = _board.Copy();
            context.Emit("board_configured", _board.WidthFeet + "x" + _board.HeightFeet + "; policy=" + _board.PolicyVersion);
        }
    }

    /// <summary>Places a local token without derived characters or scene rules [Product Decisions].</summary>
    public sealed class PlaceEntityCommand : IGameCommand
    {
        private readonly string _id;
        private readonly SpatialBody _body;

        public PlaceEntityCommand(string id, SpatialProfile profile, GridPoint position, double facing = 0)
        {
            _id = id;
            // The profile is copied here but only validated in Apply.
            _body = new SpatialBody { Profile = profile.Copy(), Position = position, FacingDegrees = facing };
        }

        public void Apply(CommandContext context)
        {
            context.RequireGameMaster();
            var entity = context.ControlledEntity(_id);
            CommandContext.Require(context.State.Board != null, "board_missing", "Configure a board first.");
            // Placing an entity that already has a body is refused; moving it goes through
            // MoveEntityCommand instead.
            CommandContext.Require(entity.Spatial == null, "already_placed", "Use a movement/placement override for an existing token.");
            _body.Profile.Validate(); // Core Rules: Area and Sizes
            var body = _body.Copy();
            // Facing is normalized on the copy before it is stored or reported.
            body.FacingDegrees = SpatialGeometry.Normalize(body.FacingDegrees); // Core Rules: Facing and Arcs
            // X, Y and Z must each lie within -100000..100000 inclusive; for example, X = 100001
            // is rejected.
            CommandContext.Require(Math.Abs((long)body.Position.X) <= 100000 && Math.Abs((long)body.Position.Y) <= 100000 && Math.Abs((long)body.Position.Z) <= 100000, "invalid_position", "Position exceeds the supported coordinate range.");
            var blocked = SpatialQueries.Blocked(context.State, _id);
            var overlap = MovementValidator.CheckCells(context.State.Board, blocked, SpatialGeometry.OccupiedCells(body)); // Core Rules: Area and Sizes/Movement and Relative Plane
            // The overlap message from CheckCells becomes the failure message.
            CommandContext.Require(overlap == null, "blocked_placement", overlap);
            // The body is assigned only after every check has passed.
            entity.Spatial = body;
            context.Emit("entity_placed", _id + "; anchor=" + body.Position + "; facing=" + body.FacingDegrees + "; profile=" + body.Profile.Id + "; source=" + body.Profile.Provenance);
        }
    }

    public static class SpatialQueries
    {
        public static HashSet<GridPoint> Blocked(Application.State.CampaignState state, string entityId)
        {
            // Cells of all other placed entities are gathered, leaving out entityId.
            return MovementValidator.Blocked(state.Board, state.Entities.Values.Where(e => e.Id != entityId && e.Spatial != null).Select(e => e.Spatial));
        }

        public static MovementPreview Preview(Application.State.CampaignState state, string id, IReadOnlyList<GridPoint> path, double facing, MovementKind kind, bool gm)
        {
            // The id is used as a direct dictionary index, so it must name an existing entity that
            // has a spatial body.
            return MovementValidator.Evaluate(state.Board, state.Entities[id].Spatial, Blocked(state, id), path, facing, kind, gm);
        }
    }


    /// <summary>Persists a player-submittable movement path with the movement ruling [Core Rules: Movement and Relative Plane].</summary>
    public sealed class MoveEntityCommand : IGameCommand
    {
        private readonly string _id;
        private readonly string _reason;
        private readonly GridPoint[] _path;
        private readonly double _facing;
        private readonly MovementKind _kind;

        public MoveEntityCommand(string id, IEnumerable<GridPoint> path, double facing, MovementKind kind = MovementKind.Ordinary, string reason = null)
        {
            _id = id;
            // A null path is kept as null. Otherwise ToArray copies the sequence, so later changes
            // to the source do not affect it.
            _path = path == null ? null : path.ToArray();
            _facing = facing;
            _kind = kind;
            _reason = reason;
        }

        public void Apply(CommandContext context)
        {
            var entity = context.ControlledEntity(_id);
            CommandContext.Require(context.State.Board != null && entity.Spatial != null, "not_placed", "Entity is not placed on a board.");
            // Core Rules: Availability and Movement Restrictions/Movement and Relative Plane
            if (_kind == MovementKind.GameMasterPlacement)
            {
                context.RequireGameMaster();
                CommandContext.Require(!string.IsNullOrWhiteSpace(_reason), "reason_required", "GM placement requires a reason.");
            }
            // The gm flag comes from the actor's permissions, not from the movement kind.
            var preview = SpatialQueries.Preview(context.State, _id, _path, _facing, _kind, context.Permissions.IsGameMaster(context.ActorId));
            CommandContext.Require(preview.Legal, "invalid_movement", preview.Message);
            // The old body is kept so the event can report the starting position and facing.
            var before = entity.Spatial;
            // The new position is the last point of the path, with the requested facing
            // normalized.
            entity.Spatial = before.At(_path[_path.Length - 1], SpatialGeometry.Normalize(_facing));
            // Action points are not deducted; the event records only the estimated cost, with
            // AP_spent=none.
            context.Emit("entity_moved", _id + "; from=" + before.Position + "/" + before.FacingDegrees + "; to=" + entity.Spatial.Position + "/" + entity.Spatial.FacingDegrees + "; kind=" + _kind + "; distance_ft=" + preview.DistanceFeet.ToString("0.###") + "; estimated_AP=" + preview.EstimatedActionPoints + "; AP_spent=none; path=" + string.Join(" > ", _path) + "; reason=" + _reason);
        }
    }
}
