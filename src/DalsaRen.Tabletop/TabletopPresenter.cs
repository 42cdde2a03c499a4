/*
 * Connects a GameSession to the Unity scene. It keeps one TokenView per spatial entity, draws
 * overlays for the selection, fills HUD text and button states, and turns HUD and pointer actions
 * into SpatialInteraction calls or session commands. Update redraws whenever the session revision
 * differs from the last one rendered, so changes from any source reach the screen. Refresh is the
 * single redraw path: it synchronizes the interaction, reconciles views with the snapshot, updates
 * the HUD, rebuilds overlays and raises Refreshed. Facing and elevation edits run Begin, PreviewAt
 * and Commit in one step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DalsaRen.Application;
using DalsaRen.Application.Commands;
using DalsaRen.Application.State;
using DalsaRen.Core.Spatial;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DalsaRen.Tabletop
{
    public sealed class TabletopPresenter : MonoBehaviour
    {
        public GameSession Session { get; private set; }
        public SpatialInteraction Interaction { get; private set; }
        public TabletopHud Hud { get { return _hud; } }

        /// <summary>
        /// Supplies the initial session in Awake until LoadSession replaces it.
        /// </summary>
        [SerializeField] private TabletopFixture _fixture;
        [SerializeField] private TabletopHud _hud;
        /// <summary>
        /// Searched by profile id for each token's prefab, and the first entry is the fallback.
        /// </summary>
        [SerializeField] private TokenPrefabEntry[] _tokens;
        /// <summary>
        /// Used in place of a profile entry for entities with character data, but only when both
        /// its prefab and its ghost prefab are set.
        /// </summary>
        [SerializeField] private TokenPrefabEntry _characterToken;
        [SerializeField] private Transform _tokenRoot;
        [SerializeField] private Transform _overlayRoot;
        [SerializeField] private LineRenderer _path;
        [SerializeField] private LineRenderer _cellPrefab;
        [SerializeField] private LineRenderer _arcPrefab;
        [SerializeField] private LineRenderer _reachPrefab;

        /// <summary>
        /// Token views keyed by entity id; Refresh adds and removes entries to match the snapshot.
        /// </summary>
        private readonly Dictionary<string, TokenView> _views = new Dictionary<string, TokenView>();
        private readonly List<GameObject> _overlays = new List<GameObject>();
        private TokenView _ghost;
        /// <summary>
        /// Starting at -1 makes the first Update call Refresh.
        /// </summary>
        private long _renderedRevision = -1;
        private string _renderedSelection;
        /// <summary>
        /// The history index when the session was loaded; Rewind never targets an index below it,
        /// and the Rewind button stays disabled at it.
        /// </summary>
        private int _initialHistory;
        private string _lastAction = "Tabletop ready. Select a token to begin.";
        public CampaignState State { get; private set; }
        public event Action Refreshed;
        /// <summary>
        /// Maps an artwork asset id to a sprite; when unset, tokens keep the sprite they already
        /// show.
        /// </summary>
        public Func<string, Sprite> ResolveArtwork { get; set; }

        /// <summary>
        /// Views from the previous session are destroyed before switching, so no stale tokens
        /// remain. Here the actor defaults to "gm", while Awake starts as "player".
        /// </summary>
        public void LoadSession(GameSession session, string actor = "gm")
        {
            ClearGhost();
            foreach (var view in _views.Values) if (view != null) Destroy(view.gameObject);
            _views.Clear();
            Session = session; _initialHistory = session.HistoryIndex;
            Interaction = new SpatialInteraction(session, new HostPermissionPolicy("gm"), actor);
            _lastAction = "Scene opened."; Refresh();
        }

        private void Awake()
        {
            // The fixture session lets the component work before any LoadSession call.
            Session = _fixture.CreateSession();
            _initialHistory = Session.HistoryIndex;
            Interaction = new SpatialInteraction(Session, new HostPermissionPolicy("gm"), "player");
            _hud.SwitchIdentity.onClick.AddListener(SwitchActor);
            _hud.Rewind.onClick.AddListener(Rewind);
            _hud.TransferControl.onClick.AddListener(Transfer);
            _hud.ApplyFacing.onClick.AddListener(ApplyFacing);
            _hud.ApplyElevation.onClick.AddListener(ApplyElevation);
            Refresh();
        }

        private void Update()
        {
            if (Session.Revision != _renderedRevision) Refresh();
            _hud.Feedback.text = Interaction.Message;
            // The drag ended through the interaction itself, so the leftover ghost is removed.
            if (!Interaction.IsDragging && _ghost != null) ClearGhost();
        }

        public void Refresh()
        {
            Interaction.Synchronize();
            State = Session.Snapshot.State;
            // The keys are copied with ToArray so entries can be removed from the dictionary
            // inside the loop.
            foreach (var removed in _views.Keys.Where(id => !State.Entities.ContainsKey(id)).ToArray()) { Destroy(_views[removed].gameObject); _views.Remove(removed); }
            foreach (var entity in State.Entities.Values.Where(e => e.Spatial != null))
            {
                TokenView view;
                // A view is created once per entity id and reused on later refreshes, so its
                // prefab is chosen only at creation.
                if (!_views.TryGetValue(entity.Id, out view)) { view = Instantiate(TokenFor(entity.Id, entity.Spatial.Profile.Id).Prefab, _tokenRoot); _views.Add(entity.Id, view); }
                // When the playspace is null or holds no artwork entry, artwork stays null. A null
                // asset id or resolver passes a null sprite, and the view keeps its current one.
                DalsaRen.Application.Authoring.ArtworkTransform artwork = null; State.Playspace?.TokenArtwork.TryGetValue(entity.Id, out artwork); view.Render(entity.Id, entity.Spatial, artwork, artwork?.AssetId == null ? null : ResolveArtwork?.Invoke(artwork.AssetId));
            }
            _renderedRevision = State.Revision;
            // DrawSelection draws the selection recorded here.
            _renderedSelection = Interaction.SelectedId;
            _hud.Identity.text = "DALSAREN / M2\nLocal test identity: " + Interaction.ActorId.ToUpperInvariant();
            // Rewind is offered only to the GM and only when there is history beyond the point
            // where the session was loaded.
            _hud.Rewind.interactable = Interaction.IsGameMaster && Session.HistoryIndex > _initialHistory;
            _hud.TransferControl.interactable = Interaction.IsGameMaster && Interaction.SelectedId != null;
            _hud.ApplyElevation.interactable = Interaction.IsGameMaster && Interaction.SelectedId != null;
            _hud.Selection.text = "Select a token\n\n1 square = 1 foot\nHorizontal overlap is blocked at every elevation.";
            if (Interaction.SelectedId != null) { var e = State.Entities[Interaction.SelectedId]; var b = e.Spatial;
                _hud.Selection.text = string.Format("{0} / {1}\nController: {2}\nAnchor: {3} ft\nFacing: {4:0.#}°\nOccupied: {5} cells\nStride: {6} ft / STEP: {7} ft\nReach: {8}–{9} ft\nDead Zone: < {10} ft ({11})", e.Id.ToUpperInvariant(), b.Profile.Size, e.ControllerId ?? "GM only", b.Position, b.FacingDegrees, SpatialGeometry.OccupiedCells(b).Count, b.Profile.StrideFeet, b.Profile.StepFeet, b.Profile.ReachFloorFeet, b.Profile.ReachCeilingFeet, b.Profile.DeadZoneFeet, b.Profile.DeadZonePenalty);
                // SetTextWithoutNotify updates the fields without firing their listeners.
                // Invariant formatting matches the parsing in ApplyFacing.
                _hud.FacingDegrees.SetTextWithoutNotify(b.FacingDegrees.ToString("0.#", CultureInfo.InvariantCulture)); _hud.ElevationFeet.SetTextWithoutNotify(b.Position.Z.ToString(CultureInfo.InvariantCulture));
            }
            _hud.Recent.text = "RECENT ACTION  /  " + _lastAction;
            _hud.Target.text = "Hover another token to inspect reach and facing.";
            DrawSelection();
            Refreshed?.Invoke();
        }
        /// <summary>
        /// The character token wins only for an entity with character data. Otherwise the entry
        /// whose ProfileId matches is used, falling back to _tokens[0].
        /// </summary>
        private TokenPrefabEntry TokenFor(string entityId, string profileId) { EntityState e; if (_characterToken?.Prefab != null && _characterToken.GhostPrefab != null && entityId != null && State.Entities.TryGetValue(entityId, out e) && e.Character != null) return _characterToken; return _tokens.FirstOrDefault(t => t.ProfileId == profileId) ?? _tokens[0]; }

        /// <summary>
        /// Floors the world point to a cell at z = 0 and collects the ids of every spatial entity
        /// whose occupied cells contain it, sorted ordinally so the order is stable. With cycle set
        /// and the current selection among them, it returns the next id and wraps around: for [a,
        /// b, c] with c selected, it returns a. Otherwise it returns the first id, or null when
        /// none match.
        /// </summary>
        public string Pick(Vector2 world, bool cycle = false)
        {
            var cell = new GridPoint(Mathf.FloorToInt(world.x), Mathf.FloorToInt(world.y), 0);
            var ids = State.Entities.Values.Where(e => e.Spatial != null && SpatialGeometry.OccupiedCells(e.Spatial).Contains(cell)).Select(e => e.Id).OrderBy(id => id, StringComparer.Ordinal).ToArray();
            if (ids.Length == 0) return null;
            var index = Array.IndexOf(ids, Interaction.SelectedId);
            return cycle && index >= 0 ? ids[(index + 1) % ids.Length] : ids[0];
        }

        public void Select(string id) { Interaction.Select(id); ClearGhost(); Refresh(); }
        public void Hover(string id)
        {
            // The target panel falls back to its prompt when nothing is selected, nothing is
            // hovered, or the hovered token is the selected one.
            if (Interaction.SelectedId == null || id == null || id == Interaction.SelectedId) { _hud.Target.text = "Hover another token to inspect reach and facing."; return; }
            var attacker = State.Entities[Interaction.SelectedId].Spatial; var target = State.Entities[id].Spatial; var preview = new ReachPreview(attacker, target);
            // Shows the edge distance and reach message from the selected body to the hovered one,
            // plus the arc of the hovered body in which the selected one lies.
            _hud.Target.text = string.Format("TARGET: {0}\nEdge distance: {1:0.##} ft\n{2}\nTarget sees you in: {3}", id, preview.DistanceFeet, preview.Message, SpatialGeometry.Arc(target, attacker));
        }

        public void ShowPreview()
        {
            // Only one ghost exists per drag. It is created on the first preview and re-rendered
            // on the following ones.
            if (!Interaction.IsDragging || Interaction.Ghost == null) { ClearGhost(); return; }
            if (_ghost == null) _ghost = Instantiate(TokenFor(Interaction.SelectedId, Interaction.Ghost.Profile.Id).GhostPrefab, _tokenRoot);
            DalsaRen.Application.Authoring.ArtworkTransform artwork = null; State.Playspace?.TokenArtwork.TryGetValue(Interaction.SelectedId, out artwork); _ghost.Render("Preview", Interaction.Ghost, artwork, artwork?.AssetId == null ? null : ResolveArtwork?.Invoke(artwork.AssetId));
            _path.positionCount = Interaction.Path.Count; var half = Interaction.Ghost.Profile.Footprint.WidthFeet / 2f;
            // Each path point is shifted by half the footprint width so the line runs through the
            // middle of the footprint rather than its cell corner.
            for (var i = 0; i < Interaction.Path.Count; i++) _path.SetPosition(i, new Vector3(Interaction.Path[i].X + half, Interaction.Path[i].Y + half, -0.3f));
            _hud.Feedback.text = Interaction.Message;
        }
        public void ClearGhost() { if (_ghost != null) Destroy(_ghost.gameObject); _ghost = null; if (_path != null) _path.positionCount = 0; }
        public void Commit()
        {
            // When the move is accepted, the body is read back from the new snapshot for the
            // recent-action text. The ghost is cleared and the view refreshed whether or not it
            // was accepted.
            var outcome = Interaction.Commit("Tabletop GM placement");
            if (outcome != null && outcome.Accepted) {
                var body = Session.Snapshot.State.Entities[Interaction.SelectedId].Spatial;
                _lastAction = string.Format("{0}: anchor {1} ft, facing {2:0.#}°.", Interaction.SelectedId, body.Position, body.FacingDegrees);
                foreach (var domainEvent in outcome.Events) Debug.Log("DalsaRen / " + domainEvent);
            }
            ClearGhost(); Refresh();
        }
        public void Cancel(string reason = "Move canceled.") { Interaction.Cancel(reason); ClearGhost(); }
        public void SwitchActor() { Interaction.SetActor(Interaction.IsGameMaster ? "player" : "gm"); ClearGhost(); Refresh(); }
        /// <summary>
        /// Targets one history step back, never below the loaded index, and passes the current
        /// revision as the expected one. The outcome message is surfaced through
        /// Interaction.Cancel.
        /// </summary>
        public void Rewind() { Cancel("Move canceled."); var outcome = Session.Rewind(Interaction.ActorId, State.Revision, Math.Max(_initialHistory, Session.HistoryIndex - 1), "Tabletop correction"); if (outcome.Accepted) _lastAction = "Rewound one action; tabletop state restored."; Interaction.Cancel(outcome.Message); Refresh(); }
        /// <summary>
        /// Toggles control: a player-controlled entity goes back to no controller (GM only), and
        /// any other entity is assigned to "player". The message reads `selected`, the state from
        /// before the command, so it reports the old controller.
        /// </summary>
        public void Transfer()
        {
            if (Interaction.SelectedId == null) return;
            var selected = State.Entities[Interaction.SelectedId];
            var outcome = Session.Execute(Interaction.ActorId, State.Revision, new TransferControlCommand(selected.Id, selected.ControllerId == "player" ? null : "player"));
            if (outcome.Accepted) _lastAction = selected.Id + ": control " + (selected.ControllerId == "player" ? "returned to GM." : "assigned to player.");
            Interaction.Cancel(outcome.Message);
            Refresh();
        }
        /// <summary>
        /// Unparsable, NaN and infinite input is rejected. A valid angle becomes a Rotate movement
        /// at the current position, committed immediately, and nothing happens if Begin refuses.
        /// </summary>
        public void ApplyFacing() { if (!double.TryParse(_hud.FacingDegrees.text, NumberStyles.Float, CultureInfo.InvariantCulture, out var facing) || double.IsNaN(facing) || double.IsInfinity(facing)) Cancel("Enter a finite facing in degrees."); else if (Interaction.Begin(MovementKind.Rotate)) { Interaction.PreviewAt(State.Entities[Interaction.SelectedId].Spatial.Position, facing); Commit(); } }
        /// <summary>
        /// Takes the body's current position, replaces its Z with the whole-foot elevation, and
        /// previews and commits it as an Elevation movement.
        /// </summary>
        public void ApplyElevation() { if (!int.TryParse(_hud.ElevationFeet.text, out var elevation)) { Cancel("Enter a whole-foot elevation."); return; } if (Interaction.Begin(MovementKind.Elevation)) { var target = State.Entities[Interaction.SelectedId].Spatial.Position; target.Z = elevation; Interaction.PreviewAt(target); Commit(); } }

        private void DrawSelection()
        {
            // All overlays are destroyed and rebuilt on each call; with no selection, nothing is
            // drawn.
            foreach (var overlay in _overlays) Destroy(overlay); _overlays.Clear(); if (_renderedSelection == null) return;
            var body = State.Entities[_renderedSelection].Spatial;
            // Each occupied cell gets a four-point unit-square outline slightly in front of the
            // tokens.
            foreach (var cell in SpatialGeometry.OccupiedCells(body)) { var line = Instantiate(_cellPrefab, _overlayRoot); _overlays.Add(line.gameObject); line.positionCount = 4; line.SetPositions(new[] { new Vector3(cell.X, cell.Y, -0.2f), new Vector3(cell.X + 1, cell.Y, -0.2f), new Vector3(cell.X + 1, cell.Y + 1, -0.2f), new Vector3(cell.X, cell.Y + 1, -0.2f) }); }
            var anchor = SpatialGeometry.Anchor(body);
            // Facing spokes reach one foot beyond half the footprint width.
            var radius = body.Profile.Footprint.WidthFeet / 2f + 1;
            // Four spokes sit at ±90 and ±135 degrees from facing. Sin drives x and cos drives y,
            // so 0 degrees points along +y and angles grow clockwise: at facing 0, the +90 spoke
            // ends at (radius, 0).
            foreach (var degreeOffset in new[] { -135f, -90f, 90f, 135f }) { var line = Instantiate(_arcPrefab, _overlayRoot); _overlays.Add(line.gameObject); var angle = (degreeOffset + (float)body.FacingDegrees) * Mathf.Deg2Rad; line.positionCount = 2; line.SetPositions(new[] { new Vector3((float)anchor.X, (float)anchor.Y, -0.3f), new Vector3((float)anchor.X + Mathf.Sin(angle) * radius, (float)anchor.Y + Mathf.Cos(angle) * radius, -0.3f) }); }
            // Draws two outlines, one at the reach floor and one at the ceiling. Each corner
            // contributes 13 points sweeping a 90 degree quarter arc in 7.5 degree steps, starting
            // at -180 + 90c minus the facing, for 52 points per outline.
            foreach (var height in new[] { body.Profile.ReachFloorFeet, body.Profile.ReachCeilingFeet }) { var line = Instantiate(_reachPrefab, _overlayRoot); _overlays.Add(line.gameObject); var corners = SpatialGeometry.Corners(body); var points = new List<Vector3>(); for (var c = 0; c < 4; c++) for (var i = 0; i <= 12; i++) { var angle = (-180 + c * 90 + i * 7.5 - body.FacingDegrees) * Math.PI / 180; points.Add(new Vector3((float)(corners[c].X + Math.Cos(angle) * height), (float)(corners[c].Y + Math.Sin(angle) * height), -0.15f)); } line.positionCount = points.Count; line.SetPositions(points.ToArray()); }
        }
    }

    [Serializable] public sealed class TokenPrefabEntry { public string ProfileId; public TokenView Prefab; public TokenView GhostPrefab; }
}
