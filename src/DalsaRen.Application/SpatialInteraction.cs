/*
 * Tracks one actor's local drag of a token: selection, a ghost and path preview, and the final
 * move request. Begin records the session revision, and each PreviewAt recomputes the path and
 * SpatialQueries preview without spending anything. Commit sends a MoveEntityCommand under that
 * recorded revision, so any change committed meanwhile makes the session reject it as stale.
 * Synchronize runs at the start of each step and cancels a drag once the revision moves or the
 * selection vanishes. Each read of the session's Snapshot is a full serialized copy.
 */
using System;
using System.Collections.Generic;
using DalsaRen.Application.Commands;
using DalsaRen.Core.Resolution;
using DalsaRen.Application.State;
using DalsaRen.Core.Spatial;

namespace DalsaRen.Application
{
    public sealed class SpatialInteraction
    {
        private readonly GameSession _session;
        private readonly IPermissionPolicy _permissions;
        /// <summary>
        /// Revision seen at Begin; used both to detect outdated drags and as the expected revision
        /// on commit.
        /// </summary>
        private long _revision;
        /// <summary>
        /// Non-null exactly while a drag is active; IsDragging and Cancel depend on this.
        /// </summary>
        private GridPoint[] _path;
        private double _facing;
        private MovementKind _kind;

        public string ActorId { get; private set; }
        public string SelectedId { get; private set; }
        public bool IsDragging { get { return _path != null; } }
        public string Message { get; private set; } = "Select a token to inspect its footprint.";
        public MovementPreview Preview { get; private set; }
        public SpatialBody Ghost { get; private set; }
        public IReadOnlyList<GridPoint> Path { get { return _path; } }
        public bool IsGameMaster { get { return _permissions.IsGameMaster(ActorId); } }

        public SpatialInteraction(GameSession session, IPermissionPolicy permissions, string actorId)
        {
            _session = session; _permissions = permissions; ActorId = actorId;
        }

        public void SetActor(string actorId)
        {
            Cancel("Local test identity changed.");
            ActorId = actorId;
        }

        public void Select(string id)
        {
            // Selecting anything ends the current drag and clears the message; an unknown id
            // selects nothing.
            Cancel("");
            SelectedId = id != null && _session.Snapshot.State.Entities.ContainsKey(id) ? id : null;
        }

        public void Synchronize()
        {
            if (!IsDragging && SelectedId == null) return;
            var state = _session.Snapshot.State;
            if (SelectedId != null && !state.Entities.ContainsKey(SelectedId))
            {
                SelectedId = null;
                Cancel("Selection no longer exists after rewind.");
            }
            // Any revision change, including a rewind, invalidates the preview because positions
            // and control may differ.
            if (IsDragging && state.Revision != _revision) Cancel("Preview canceled: authoritative state or control changed. Start a new drag.");
        }

        public bool Begin(MovementKind kind)
        {
            Synchronize();
            var state = _session.Snapshot.State;
            EntityState entity;
            if (SelectedId == null || !state.Entities.TryGetValue(SelectedId, out entity) || entity.Spatial == null) return false;
            // The selection is kept for inspection; no drag state changes.
            if (!_permissions.CanControl(ActorId, entity)) { Message = "Inspect only: this token is controlled by another actor."; return false; }
            _revision = state.Revision;
            _kind = kind;
            _facing = entity.Spatial.FacingDegrees;
            _path = new[] { entity.Spatial.Position };
            PreviewAt(entity.Spatial.Position);
            return true;
        }

        public void PreviewAt(GridPoint destination, double? facing = null)
        {
            Synchronize();
            if (!IsDragging) return;
            var state = _session.Snapshot.State;
            var subject = state.Entities[SelectedId].Spatial;
            _facing = facing ?? _facing;
            // Crawl and Slithering preview a straight two-point segment; other kinds use the
            // validator's direct path from the current position.
            _path = _kind == MovementKind.Crawl || _kind == MovementKind.Slithering ? new[] { subject.Position, destination } : MovementValidator.DirectPath(subject.Position, destination).ToArray();
            // The ghost uses the last facing when none is given, since _facing is only replaced by
            // a non-null argument.
            Ghost = subject.At(destination, _facing);
            Preview = SpatialQueries.Preview(state, SelectedId, _path, _facing, _kind, IsGameMaster);
            Message = string.Format("{0}: {1:0.##} ft / estimated {2} AP (not spent)\nAnchor {3} / facing {4:0.#}°\n{5}",
                _kind, Preview.DistanceFeet, Preview.EstimatedActionPoints, destination, SpatialGeometry.Normalize(_facing), Preview.Message);
        }

        public CommandOutcome Commit(string reason = "Tabletop GM placement")
        {
            Synchronize();
            // Returns null, not a rejection, when no drag is active.
            if (!IsDragging) return null;
            var outcome = _session.Execute(ActorId, _revision, new MoveEntityCommand(SelectedId, _path, _facing, _kind, reason));
            // The drag ends whether the session accepted or rejected the move.
            Cancel(outcome.Accepted ? "Committed. " + Preview.Message : outcome.ErrorCode + ": " + outcome.Message);
            return outcome;
        }

        public void Cancel(string message = "Move canceled.")
        {
            _path = null; Ghost = null; Preview = null; Message = message;
        }
    }
}
