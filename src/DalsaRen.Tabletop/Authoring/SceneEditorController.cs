/*
 * Runs a Unity scene editor for tabletop playspaces: it builds a draft document, turns it into a
 * game session for the tabletop, and keeps the HUD form, the session and the rendered board in
 * step. Every edit follows the same path. The current document is copied, the form values or a new
 * asset are written into the copy, and ApplyDocument validates it and sends it to the session as
 * an ApplyPlayspaceCommand. Session changes made on the table, such as drags or rewinds, flow back
 * through Synchronize by comparing revision numbers. Test Play runs a separate session built from
 * the draft, and the draft itself is left unchanged. Two dirty flags track unsaved document
 * changes and unapplied form edits, and navigation is held back while either is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DalsaRen.Application;
using DalsaRen.Application.Authoring;
using DalsaRen.Application.Characters;
using DalsaRen.Application.Commands;
using DalsaRen.Application.State;
using DalsaRen.Core.Spatial;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DalsaRen.Tabletop.Authoring
{
    public sealed class SceneEditorController : MonoBehaviour
    {
        /// <summary>
        /// Scene references set in the Unity inspector; the controller assumes each one is
        /// assigned.
        /// </summary>
        [SerializeField] private TabletopFixture _fixture;
        [SerializeField] private TabletopPresenter _tabletop;
        [SerializeField] private TabletopInput _input;
        [SerializeField] private SceneEditorHud _hud;
        [SerializeField] private SceneFileBrowser _browser;
        [SerializeField] private PlayspaceRenderer _renderer;
        /// <summary>
        /// Built-in textures imported into the seed scene. CreateSeed looks them up by id,
        /// expecting "stone-floor", "pillar" and one per fixture entity profile id.
        /// </summary>
        [SerializeField] private SceneBuiltinImage[] _builtinImages;
        [SerializeField] private LineRenderer _calibrationLine;
        /// <summary>
        /// Cache of decoded images keyed by asset id. The tabletop resolves artwork through it, the
        /// renderer draws from it, and OnDestroy disposes it.
        /// </summary>
        private readonly SceneImageCache _images = new SceneImageCache();
        /// <summary>
        /// _seed is the template scene that New, Add Token and Add Object copy from. _saved is the
        /// baseline that Discard reopens. _selectedId carries a "token:" or "object:" prefix ahead
        /// of the raw id.
        /// </summary>
        private SceneLibrary _library; private PlayspaceDocument _seed; private PlayspaceDocument _saved; private string _selectedId;
        private readonly List<string> _libraryPaths = new List<string>(); private readonly List<string> _objectIds = new List<string>();
        /// <summary>
        /// Maps each built-in image id to the asset id it received on import. _lastTableSelection
        /// remembers the token last adopted from a click on the table.
        /// </summary>
        private readonly Dictionary<string, string> _builtinIds = new Dictionary<string, string>(); private string _lastTableSelection;
        /// <summary>
        /// _dirty marks draft changes not yet saved, and _formDirty marks form edits not yet
        /// applied. _binding silences the field listeners while the form is being written.
        /// _observedRevision is the last session revision that was synchronized. _pendingNavigation
        /// holds the action that Discard runs after reverting.
        /// </summary>
        private bool _binding, _dirty, _formDirty, _calibrating; private Vector2? _calibrationStart; private long _observedRevision; private Action _pendingNavigation;
        public PlayspaceDocument Document { get; private set; } public bool IsTestPlay { get; private set; } public SceneEditorHud Hud { get { return _hud; } }
        public TabletopPresenter Tabletop { get { return _tabletop; } } public SceneFileBrowser Browser { get { return _browser; } } public string LibraryPath { get { return _library.DirectoryPath; } }

        /// <summary>
        /// Failures during start-up, for example a missing built-in image key, are shown in the
        /// status line and logged rather than thrown.
        /// </summary>
        private void Start()
        {
            try {
                // When this environment variable is set, it replaces the default Scenes folder
                // under persistentDataPath as the library root.
                var root = Environment.GetEnvironmentVariable("DALRATO_SCENE_TEST_ROOT");
                _library = new SceneLibrary(string.IsNullOrWhiteSpace(root) ? Path.Combine(UnityEngine.Application.persistentDataPath, "Scenes") : root);
                _seed = CreateSeed(); _tabletop.ResolveArtwork = _images.Get;
                // Token template labels come from the seed entities in list order, so the dropdown
                // index lines up directly with _seed.Entities in AddToken.
                _hud.TokenTemplates.ClearOptions(); _hud.TokenTemplates.AddOptions(_seed.Entities.Select(e => e.Id + " / " + e.Spatial.Profile.Size).ToList());
                WireButtons();
                // Any user change to a form control sets _formDirty. The later ApplyForm then
                // knows it must rebuild the document.
                foreach (var field in _hud.Fields) field.Input.onValueChanged.AddListener(_ => { if (!_binding) _formDirty = true; });
                _hud.LockAspect.onValueChanged.AddListener(_ => { if (!_binding) _formDirty = true; }); _hud.GridVisible.onValueChanged.AddListener(_ => { if (!_binding) _formDirty = true; });
                _hud.ObjectBlocking.onValueChanged.AddListener(_ => { if (!_binding) _formDirty = true; }); _hud.Objects.onValueChanged.AddListener(SelectObject);
                OpenDocument(_seed); RefreshLibrary(); Message("Scene creator ready. Import a background, align its grid, then Save. Test Play uses a separate session.");
            } catch (Exception ex) { Message(ex.Message); Debug.LogException(ex); }
        }

        /// <summary>
        /// Actions that replace the open document go through Navigate so that unsaved work can stop
        /// them. Each handler runs inside Guard, so an exception becomes a status message.
        /// </summary>
        private void WireButtons()
        {
            Bind(_hud.New, () => Navigate(NewScene));
            Bind(_hud.Open, () => Navigate(OpenSelected));
            Bind(_hud.Save, Save);
            // The form is applied first so that pending edits are part of the copy. The duplicate
            // returned by the library then becomes the open draft.
            Bind(_hud.Duplicate, () => { ApplyForm(); OpenDocument(_library.Duplicate(Document)); RefreshLibrary(); });
            // An imported scene file has its images loaded and receives a new Id. It is then saved
            // into the library and opened as the draft.
            Bind(_hud.Import, () => Navigate(() => _browser.Show(_library.DirectoryPath, false, path => { var document = _library.Read(path); _images.Load(document); document.Id = Guid.NewGuid().ToString("N"); _library.Save(document); OpenDocument(document); RefreshLibrary(); }, ".rileyscene")));
            Bind(_hud.Export, () => { ApplyForm(); _browser.Show(_library.DirectoryPath, true, path => _library.Export(Document, path), ".rileyscene"); });
            // Discard reopens the last saved baseline, which clears both dirty flags. It then runs
            // any navigation that was deferred, so clicking New, then Discard, ends on a new
            // scene.
            Bind(_hud.Discard, () => { var navigation = _pendingNavigation; _pendingNavigation = null; OpenDocument(_saved); if (navigation != null) navigation(); });
            Bind(_hud.SceneTab, () => ShowPanel(_hud.ScenePanel)); Bind(_hud.MapTab, () => ShowPanel(_hud.MapPanel)); Bind(_hud.ObjectTab, () => ShowPanel(_hud.ObjectPanel));
            // Enlarges the board to take in the background, then fits the camera to the result.
            Bind(_hud.FitBoard, () => { ApplyForm(); var expanded = EditingDocument(); expanded.ExpandBoardToBackground(); ApplyDocument(expanded); FitView(); Message("Board expanded to cover the map. Calibration and token positions are unchanged."); });
            Bind(_hud.FitView, FitView); Bind(_hud.Apply, ApplyForm); Bind(_hud.Reset, () => { Populate(); Message("Unapplied form edits discarded."); });
            Bind(_hud.Background, () => ImportImage(true)); Bind(_hud.ObjectArtwork, () => ImportImage(false));
            Bind(_hud.Calibrate, () => { ApplyForm(); _calibrating = true; _calibrationStart = null; Message("Click two points on the image spanning the known distance. Escape cancels."); });
            // Stores the current camera position and orthographic size in the layout. RestoreView
            // later reproduces that framing.
            Bind(_hud.CaptureView, () => { ApplyForm(); PlayspaceDocument view = EditingDocument(); Camera camera = _input.BoardCamera; view.Layout.CameraX = camera.transform.position.x; view.Layout.CameraY = camera.transform.position.y; view.Layout.CameraZoom = camera.orthographicSize; ApplyDocument(view); });
            Bind(_hud.RestoreView, RestoreView); Bind(_hud.TestPlay, StartTestPlay); Bind(_hud.BackToEdit, EndTestPlay);
            Bind(_hud.AddToken, AddToken); Bind(_hud.AddObject, AddObject); Bind(_hud.RemoveObject, RemoveObject);
            // Rewinds the session one step. Synchronize then copies the rewound state back into
            // the draft and the form.
            Bind(_hud.Undo, () => { _tabletop.Rewind(); Synchronize(); Populate(); });
        }
        private void Bind(Button button, Action action) { button.onClick.AddListener(() => Guard(action)); }
        private void ShowPanel(GameObject panel) { _hud.ScenePanel.SetActive(panel == _hud.ScenePanel); _hud.MapPanel.SetActive(panel == _hud.MapPanel); _hud.ObjectPanel.SetActive(panel == _hud.ObjectPanel); }
        /// <summary>
        /// Turns any exception from a UI action, including parse errors from the form readers, into
        /// a status line message.
        /// </summary>
        private void Guard(Action action) { try { action(); } catch (Exception ex) { Message(ex.Message); } }
        private void Message(string message) { if (_hud != null) _hud.Status.text = message; }

        /// <summary>
        /// Form readers parse with the invariant culture, so a decimal point is always '.'. Empty
        /// or malformed text throws, and Guard reports it.
        /// </summary>
        private double Number(string key) { return double.Parse(_hud.Field(key).text, NumberStyles.Float, CultureInfo.InvariantCulture); }
        private int Integer(string key) { return int.Parse(_hud.Field(key).text, CultureInfo.InvariantCulture); }
        private string Text(string key) { return _hud.Field(key).text; }
        private void Set(string key, object value) { _hud.Field(key).SetTextWithoutNotify(Convert.ToString(value, CultureInfo.InvariantCulture)); }

        /// <summary>
        /// Builds the starter scene from the fixture session's entities, the built-in images and
        /// the fixture obstacles. Each obstacle becomes a blocking pillar object.
        /// </summary>
        private PlayspaceDocument CreateSeed()
        {
            var document = new PlayspaceDocument { Name = "Stone Courtyard", Entities = _fixture.CreateSession().Snapshot.State.Entities.Values.ToList() };
            // Each built-in texture is encoded to PNG and imported as an asset. Its new asset id
            // is recorded under the built-in id.
            foreach (var builtin in _builtinImages) { var asset = _images.Import(builtin.Texture.EncodeToPNG(), builtin.Id + ".png"); document.Assets.Add(asset); _builtinIds[builtin.Id] = asset.Id; }
            document.Layout.Background.AssetId = _builtinIds["stone-floor"];
            // Each entity needs a built-in image whose id matches its profile id; otherwise the
            // dictionary lookup throws.
            foreach (var entity in document.Entities) document.Layout.TokenArtwork.Add(entity.Id, new ArtworkTransform { AssetId = _builtinIds[entity.Spatial.Profile.Id] });
            foreach (var obstacle in _fixture.Obstacles) document.Layout.Objects.Add(new SceneObject { Id = Guid.NewGuid().ToString("N"), Name = "Pillar", X = obstacle.x, Y = obstacle.y, WidthFeet = obstacle.width, HeightFeet = obstacle.height, Blocking = true, Artwork = new ArtworkTransform { AssetId = _builtinIds["pillar"] } });
            document.Validate(true); return document;
        }
        /// <summary>
        /// Creates an empty session, then replays the document as "gm" commands at the current
        /// revision. Entities that have a Character are imported as characters, and the rest are
        /// created plainly. The layout command comes last.
        /// </summary>
        private GameSession SessionFor(PlayspaceDocument document)
        {
            document.Validate(true); var session = _fixture.CreateEmptySession();
            // The first rejected command stops the build with the session's own message, so a
            // partly built session is never returned.
            foreach (var entity in document.Entities) { IGameCommand command = entity.Character == null ? new CreateEntityCommand(entity) : new ImportCharacterCommand(entity); var outcome = session.Execute("gm", session.Revision, command); if (!outcome.Accepted) throw new ArgumentException(outcome.Message); }
            var layout = session.Execute("gm", session.Revision, new ApplyPlayspaceCommand(document)); if (!layout.Accepted) throw new ArgumentException(layout.Message); return session;
        }
        /// <summary>
        /// Works on a copy so that the caller's document is never shared. It rebuilds the session,
        /// resets every mode and dirty flag, and makes the copy the new Discard baseline before
        /// redrawing and refilling the form.
        /// </summary>
        public void OpenDocument(PlayspaceDocument document) { var copy = PlayspaceCodec.Copy(document); copy.Validate(true); _images.Load(copy); var session = SessionFor(copy); Document = copy; _saved = PlayspaceCodec.Copy(copy); IsTestPlay = false; _dirty = false; _formDirty = false; _calibrating = false; _selectedId = null; _tabletop.LoadSession(session, "gm"); _observedRevision = session.Revision; _renderer.Render(session.Snapshot.State.Board, copy.Layout, _images); RefreshObjects(); Populate(); RestoreView(); }
        /// <summary>
        /// Runs a candidate through validation and the live session as the interaction's actor, so
        /// a rejected edit changes nothing and throws.
        /// </summary>
        public void ApplyDocument(PlayspaceDocument candidate)
        {
            candidate.Validate(true); _images.Load(candidate); var outcome = _tabletop.Session.Execute(_tabletop.Interaction.ActorId, _tabletop.Session.Revision, new ApplyPlayspaceCommand(candidate)); if (!outcome.Accepted) throw new ArgumentException(outcome.Message);
            // In edit mode the candidate becomes the draft and marks it dirty. In Test Play only
            // newly seen assets are merged into the draft, so imported images remain available
            // after returning to edit while the other test changes do not.
            if (!IsTestPlay) { Document = PlayspaceCodec.Copy(candidate); _dirty = true; } else foreach (var asset in candidate.Assets) if (!Document.Assets.Any(a => a.Id == asset.Id)) Document.Assets.Add(asset);
            // The observed revision is updated here so that the next Synchronize does not process
            // this same change a second time.
            _formDirty = false; _tabletop.Refresh(); _observedRevision = _tabletop.Session.Revision; _renderer.Render(_tabletop.State.Board, _tabletop.State.Playspace, _images); Populate();
            Message(IsTestPlay ? "Applied to test session. Return to Edit restores the draft; Rewind undoes this edit." : "Applied to draft. Save to keep this scene.");
        }
        /// <summary>
        /// Returns a copy to edit. During Test Play its entities and layout come from the live test
        /// session, so form edits act on what is on the table.
        /// </summary>
        private PlayspaceDocument EditingDocument()
        {
            var document = PlayspaceCodec.Copy(Document);
            if (IsTestPlay) { document.Entities = _tabletop.Session.Snapshot.State.Entities.Values.ToList(); document.Layout = PlayspaceCodec.Copy(_tabletop.State.Playspace); }
            return document;
        }
        /// <summary>
        /// Does nothing unless the form has unapplied edits. Otherwise it writes every field into
        /// an editing copy and applies it.
        /// </summary>
        public void ApplyForm()
        {
            if (!_formDirty) return;
            var document = EditingDocument(); document.Name = Text("name"); document.Folder = Text("folder"); document.WidthFeet = Integer("boardWidth"); document.HeightFeet = Integer("boardHeight");
            // With the aspect locked, whichever image dimension changed drives the other. For
            // example, with a 20×10 ft background (ratio 2), typing a width of 30 makes the height
            // 15; if only the height changes to 12, the width becomes 24.
            var background = document.Layout.Background; double width = Number("imageWidth"), height = Number("imageHeight"); if (_hud.LockAspect.isOn) { double ratio = background.WidthFeet / background.HeightFeet; if (Math.Abs(width - background.WidthFeet) > SpatialGeometry.Epsilon) height = width / ratio; else if (Math.Abs(height - background.HeightFeet) > SpatialGeometry.Epsilon) width = height * ratio; }
            background.WidthFeet = width; background.HeightFeet = height; background.OffsetX = Number("offsetX"); background.OffsetY = Number("offsetY"); background.LockAspect = _hud.LockAspect.isOn;
            var backgroundAsset = document.Assets.FirstOrDefault(a => a.Id == background.AssetId);
            // The current scale is measured against the width already applied, not the width typed
            // into the form. A changed pixels-per-foot value therefore overrides the typed size.
            // For example, a 2000 px image at 20 ft is at 100 px/ft; entering 50 resizes it to 40
            // ft wide.
            if (backgroundAsset != null) { double pixelsPerFoot = Number("pixelsPerFoot"), current = backgroundAsset.WidthPixels / EditingDocument().Layout.Background.WidthFeet; SceneValidation.Number(pixelsPerFoot, .01, 100000, "Pixels per foot"); if (Math.Abs(pixelsPerFoot - current) > 0.000001) { background.WidthFeet = backgroundAsset.WidthPixels / pixelsPerFoot; background.HeightFeet = backgroundAsset.HeightPixels / pixelsPerFoot; } }
            // The grid colour is stored without a leading '#'.
            document.Layout.Grid.Visible = _hud.GridVisible.isOn; document.Layout.Grid.Opacity = Number("opacity"); document.Layout.Grid.Color = Text("gridColor").TrimStart('#'); document.Layout.Grid.MajorEveryFeet = Integer("major");
            if (_selectedId != null) {
                ArtworkTransform artwork;
                // A token takes its position, facing and size from the form. An object takes its
                // name, integer bounds and blocking flag instead. Both then share the artwork
                // transform fields.
                if (_selectedId.StartsWith("token:")) { var entity = document.Entities.First(e => "token:" + e.Id == _selectedId); entity.Spatial.Position = new GridPoint(Integer("x"), Integer("y"), Integer("z")); entity.Spatial.FacingDegrees = Number("facing"); entity.Spatial.Profile.Size = Text("size"); artwork = document.Layout.TokenArtwork[entity.Id]; }
                else { var obj = document.Layout.Objects.First(o => "object:" + o.Id == _selectedId); obj.Name = Text("objectName"); obj.X = Integer("x"); obj.Y = Integer("y"); obj.WidthFeet = Integer("objectWidth"); obj.HeightFeet = Integer("objectHeight"); obj.Blocking = _hud.ObjectBlocking.isOn; artwork = obj.Artwork; }
                artwork.ScaleX = Number("scaleX"); artwork.ScaleY = Number("scaleY"); artwork.OffsetX = Number("artX"); artwork.OffsetY = Number("artY"); artwork.RotationDegrees = Number("artRotation");
            }
            ApplyDocument(document);
        }
        /// <summary>
        /// Writes the editing document into every HUD field, with listeners silenced. The form then
        /// matches the draft and counts as clean.
        /// </summary>
        private void Populate()
        {
            if (Document == null) return; _binding = true; var d = EditingDocument(); var bg = d.Layout.Background;
            Set("name", d.Name); Set("folder", d.Folder); Set("boardWidth", d.WidthFeet); Set("boardHeight", d.HeightFeet);
            Set("imageWidth", bg.WidthFeet); Set("imageHeight", bg.HeightFeet); Set("offsetX", bg.OffsetX); Set("offsetY", bg.OffsetY);
            // When the background has no asset, pixels per foot is shown as 100. Otherwise it is
            // the image width in pixels divided by the width in feet.
            var asset = d.Assets.FirstOrDefault(a => a.Id == bg.AssetId); Set("pixelsPerFoot", asset == null ? 100.0 : asset.WidthPixels / bg.WidthFeet); Set("opacity", d.Layout.Grid.Opacity); Set("gridColor", d.Layout.Grid.Color); Set("major", d.Layout.Grid.MajorEveryFeet);
            // The known distance for calibration is only given a default of 5 when it is empty, so
            // a value the user typed survives refreshes.
            if (string.IsNullOrEmpty(Text("knownFeet"))) Set("knownFeet", 5);
            _hud.LockAspect.SetIsOnWithoutNotify(bg.LockAspect); _hud.GridVisible.SetIsOnWithoutNotify(d.Layout.Grid.Visible);
            if (_selectedId != null) {
                ArtworkTransform artwork = null; var token = d.Entities.FirstOrDefault(e => "token:" + e.Id == _selectedId);
                // Tokens have no object name or bounds, so the name shows the entity id and the
                // bounds are fixed at 1, with blocking shown as on.
                if (token != null) { Set("objectName", token.Id); Set("x", token.Spatial.Position.X); Set("y", token.Spatial.Position.Y); Set("z", token.Spatial.Position.Z); Set("facing", token.Spatial.FacingDegrees); Set("size", token.Spatial.Profile.Size); Set("objectWidth", 1); Set("objectHeight", 1); artwork = d.Layout.TokenArtwork[token.Id]; _hud.ObjectBlocking.SetIsOnWithoutNotify(true); }
                else { var obj = d.Layout.Objects.FirstOrDefault(o => "object:" + o.Id == _selectedId); if (obj != null) { Set("objectName", obj.Name); Set("x", obj.X); Set("y", obj.Y); Set("z", 0); Set("facing", 0); Set("size", "2"); Set("objectWidth", obj.WidthFeet); Set("objectHeight", obj.HeightFeet); _hud.ObjectBlocking.SetIsOnWithoutNotify(obj.Blocking); artwork = obj.Artwork; } }
                if (artwork != null) { Set("scaleX", artwork.ScaleX); Set("scaleY", artwork.ScaleY); Set("artX", artwork.OffsetX); Set("artY", artwork.OffsetY); Set("artRotation", artwork.RotationDegrees); }
                // Only the fields that ApplyForm reads for the selected kind are left editable.
                bool isToken = token != null; foreach (var key in new[] { "z", "facing", "size" }) _hud.Field(key).interactable = isToken; foreach (var key in new[] { "objectName", "objectWidth", "objectHeight" }) _hud.Field(key).interactable = !isToken; _hud.ObjectBlocking.interactable = !isToken;
            }
            _binding = false; _formDirty = false; _hud.Mode.text = IsTestPlay ? "TEST PLAY / changes here do not overwrite the draft" : "SCENE EDITOR / " + Document.Name; _hud.BackToEdit.interactable = IsTestPlay; _hud.TestPlay.interactable = !IsTestPlay;
        }
        /// <summary>
        /// Rebuilds the selection list with tokens first and then objects, keeping _objectIds
        /// aligned index by index with the labels.
        /// </summary>
        private void RefreshObjects()
        {
            _binding = true; _objectIds.Clear(); var labels = new List<string>(); foreach (var entity in Document.Entities) { _objectIds.Add("token:" + entity.Id); labels.Add("Token / " + entity.Id); }
            foreach (var o in Document.Layout.Objects) { _objectIds.Add("object:" + o.Id); labels.Add((o.Blocking ? "Obstacle / " : "Decoration / ") + o.Name); }
            // A selection that no longer exists falls back to the first entry, or to null when the
            // list is empty. Math.Max turns IndexOf's -1 for null into 0.
            _hud.Objects.ClearOptions(); _hud.Objects.AddOptions(labels); if (!_objectIds.Contains(_selectedId)) _selectedId = _objectIds.FirstOrDefault(); _hud.Objects.SetValueWithoutNotify(Math.Max(0, _objectIds.IndexOf(_selectedId))); _binding = false;
        }
        /// <summary>
        /// Applies pending edits to the previous item before switching, and mirrors a token choice
        /// onto the table selection. The first 6 characters dropped are the "token:" prefix.
        /// </summary>
        private void SelectObject(int index)
        {
            if (_binding || index >= _objectIds.Count) return; Guard(() => { ApplyForm(); _selectedId = _objectIds[index]; if (_selectedId.StartsWith("token:")) _tabletop.Select(_selectedId.Substring(6)); else _tabletop.Select(null); Populate(); });
        }
        #region Library and file workflows
        /// <summary>
        /// Lists every readable scene as "Folder / Name"; files that fail to read are skipped with
        /// a warning. When nothing is listed, a placeholder option is added, which OpenSelected
        /// refuses.
        /// </summary>
        private void RefreshLibrary() { _libraryPaths.Clear(); _hud.Scenes.ClearOptions(); var labels = new List<string>(); foreach (var path in _library.Files()) { try { var document = _library.Read(path); _libraryPaths.Add(path); labels.Add((document.Folder.Length > 0 ? document.Folder + " / " : "") + document.Name); } catch (Exception ex) { Debug.LogWarning("Scene omitted from library: " + Path.GetFileName(path) + ": " + ex.Message); } } _hud.Scenes.AddOptions(labels); if (labels.Count == 0) _hud.Scenes.AddOptions(new List<string> { "No saved scenes — Save or Import" }); }
        /// <summary>
        /// Test Play cannot save. Saving applies the form, writes the draft, and moves the Discard
        /// baseline to it.
        /// </summary>
        public void Save() { if (IsTestPlay) throw new InvalidOperationException("Return to Edit to save the draft. Test Play changes are isolated."); ApplyForm(); _library.Save(Document); _saved = PlayspaceCodec.Copy(Document); _dirty = false; _pendingNavigation = null; RefreshLibrary(); Message("Scene saved, including imported images."); }
        /// <summary>
        /// While anything is unsaved, the action is stored instead of run. It only runs if the user
        /// later chooses Discard.
        /// </summary>
        private void Navigate(Action action) { if (_dirty || _formDirty) { _pendingNavigation = action; Message("Unsaved edits. Save and retry, or select Discard to continue without them."); } else action(); }
        /// <summary>
        /// A new scene starts with a copy of the seed's assets, so built-in images can still be
        /// used. It is marked dirty because it has never been saved.
        /// </summary>
        public void NewScene() { var document = new PlayspaceDocument { Assets = PlayspaceCodec.Copy(_seed.Assets) }; OpenDocument(document); _dirty = true; }
        private void OpenSelected() { if (_hud.Scenes.value >= _libraryPaths.Count) throw new InvalidOperationException("Save or import a scene first."); OpenDocument(_library.Read(_libraryPaths[_hud.Scenes.value])); }
        /// <summary>
        /// Builds a second session from the draft and loads it as "player". The draft document is
        /// left untouched.
        /// </summary>
        public void StartTestPlay() { ApplyForm(); var session = SessionFor(Document); IsTestPlay = true; _tabletop.LoadSession(session, "player"); _observedRevision = session.Revision; Populate(); Message("Test Play started as player. Use Switch Player / GM for GM tools. Return to Edit discards test-session changes."); }
        /// <summary>
        /// Rebuilding from the draft discards everything the test session changed.
        /// </summary>
        public void EndTestPlay() { if (!IsTestPlay) return; IsTestPlay = false; _tabletop.LoadSession(SessionFor(Document), "gm"); _observedRevision = _tabletop.Session.Revision; _renderer.Render(_tabletop.State.Board, Document.Layout, _images); Populate(); RestoreView(); Message("Returned to unchanged draft."); }
        #endregion
        #region Presentation, import, calibration, content
        private void RestoreView() { var layout = Document.Layout; _input.BoardCamera.transform.position = new Vector3((float)layout.CameraX, (float)layout.CameraY, -20f); _input.BoardCamera.orthographicSize = (float)layout.CameraZoom; }
        /// <summary>
        /// Frames the union of the board and the background, with 5% margin. For example, a 30×20
        /// board with a 40×20 background at offset (-5,0) spans -5..35 by 0..20. It centres at
        /// (15,10), and at aspect 16/9 the size is max(10, 40/3.56≈11.25)×1.05≈11.81.
        /// </summary>
        public void FitView() { var d = EditingDocument(); var bg = d.Layout.Background; double left = Math.Min(0, bg.OffsetX), bottom = Math.Min(0, bg.OffsetY), right = Math.Max(d.WidthFeet, bg.OffsetX + bg.WidthFeet), top = Math.Max(d.HeightFeet, bg.OffsetY + bg.HeightFeet); var camera = _input.BoardCamera; camera.transform.position = new Vector3((float)((left + right) / 2), (float)((bottom + top) / 2), -20f); camera.orthographicSize = (float)Math.Max((top - bottom) / 2, (right - left) / (2.0 * Math.Max(.1, camera.aspect))) * 1.05f; }
        /// <summary>
        /// With the aspect locked, the height follows the image's pixel ratio; 1200×800 px at 30 ft
        /// wide gives 20 ft. Afterwards it reports whether the map extends past the board.
        /// </summary>
        public void ImportBackground(string path) { var asset = _images.Import(path); var d = EditingDocument(); AddAsset(d, asset); d.Layout.Background.AssetId = asset.Id; if (d.Layout.Background.LockAspect) d.Layout.Background.HeightFeet = d.Layout.Background.WidthFeet * asset.HeightPixels / asset.WidthPixels; ApplyDocument(d); ShowPanel(_hud.MapPanel); FitView(); bool outside = d.Layout.Background.OffsetX < 0 || d.Layout.Background.OffsetY < 0 || d.Layout.Background.OffsetX + d.Layout.Background.WidthFeet > d.WidthFeet || d.Layout.Background.OffsetY + d.Layout.Background.HeightFeet > d.HeightFeet; Message(outside ? "Map extends beyond the playable grid. Use Expand Board to Map, or adjust map size / offsets. Token positions are unchanged." : "Background replaced. Set its size or align a known distance below. Token positions are unchanged."); }
        private void ImportImage(bool background)
        {
            // A background import replaces the map. Other images need a selected token or object,
            // and become that item's artwork asset.
            ApplyForm(); _browser.Show(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), false, path => { if (background) ImportBackground(path); else { if (_selectedId == null) throw new InvalidOperationException("Select a token or object first."); var d = EditingDocument(); var asset = _images.Import(path); AddAsset(d, asset); if (_selectedId.StartsWith("token:")) d.Layout.TokenArtwork[_selectedId.Substring(6)].AssetId = asset.Id; else d.Layout.Objects.First(o => "object:" + o.Id == _selectedId).Artwork.AssetId = asset.Id; ApplyDocument(d); } }, ".png", ".jpg", ".jpeg");
        }
        private static void AddAsset(PlayspaceDocument document, SceneAsset asset) { if (!document.Assets.Any(a => a.Id == asset.Id)) document.Assets.Add(asset); }
        /// <summary>
        /// Content can only be added or removed in edit mode, and pending form edits are applied
        /// first.
        /// </summary>
        private void RequireDraft() { if (IsTestPlay) throw new InvalidOperationException("Add/remove content in Edit mode, then start a new Test Play session."); ApplyForm(); }
        /// <summary>
        /// OpenDocument would reset the Discard baseline, so the old baseline is restored and the
        /// draft is marked dirty.
        /// </summary>
        private void ReplaceDraft(PlayspaceDocument copy) { var saved = _saved; OpenDocument(copy); _saved = saved; _dirty = true; RefreshObjects(); Populate(); }
        /// <summary>
        /// Copies the chosen template and gives it a unique id: the profile id plus 6 hex
        /// characters. It scans rows from y=0 and columns from x=0 for the first spot where every
        /// occupied cell is free.
        /// </summary>
        private void AddToken() { RequireDraft(); var d = PlayspaceCodec.Copy(Document); var template = PlayspaceCodec.Copy(_seed.Entities[_hud.TokenTemplates.value]); template.Id = template.Spatial.Profile.Id + "-" + Guid.NewGuid().ToString("N").Substring(0, 6); var board = d.Board(); var blocked = MovementValidator.Blocked(board, d.Entities.Select(e => e.Spatial)); bool found = false; for (int y = 0; y < d.HeightFeet && !found; y++) for (int x = 0; x < d.WidthFeet && !found; x++) { template.Spatial.Position = new GridPoint(x, y, 0); found = MovementValidator.CheckCells(board, blocked, SpatialGeometry.OccupiedCells(template.Spatial)) == null; } if (!found) throw new InvalidOperationException("No free placement fits this token."); d.Entities.Add(template); d.Layout.TokenArtwork.Add(template.Id, new ArtworkTransform { AssetId = _builtinIds[template.Spatial.Profile.Id] }); foreach (var asset in _seed.Assets) AddAsset(d, asset); ReplaceDraft(d); _selectedId = "token:" + template.Id; RefreshObjects(); Populate(); }
        /// <summary>
        /// A new decoration is at most 3 ft square, clipped to the board, and starts at the default
        /// origin with pillar artwork.
        /// </summary>
        private void AddObject() { RequireDraft(); var d = PlayspaceCodec.Copy(Document); var obj = new SceneObject { Id = Guid.NewGuid().ToString("N"), Name = "Decoration", WidthFeet = Math.Min(3, d.WidthFeet), HeightFeet = Math.Min(3, d.HeightFeet), Artwork = new ArtworkTransform { AssetId = _builtinIds["pillar"] } }; foreach (var asset in _seed.Assets) AddAsset(d, asset); d.Layout.Objects.Add(obj); ReplaceDraft(d); _selectedId = "object:" + obj.Id; RefreshObjects(); Populate(); }
        /// <summary>
        /// Removing a token also drops its artwork entry, so TokenArtwork keeps no key for a
        /// missing entity.
        /// </summary>
        private void RemoveObject() { RequireDraft(); if (_selectedId == null) return; var d = PlayspaceCodec.Copy(Document); if (_selectedId.StartsWith("token:")) { var id = _selectedId.Substring(6); d.Entities.RemoveAll(e => e.Id == id); d.Layout.TokenArtwork.Remove(id); } else d.Layout.Objects.RemoveAll(o => "object:" + o.Id == _selectedId); ReplaceDraft(d); }
        /// <summary>
        /// Runs only when the session revision has moved. In edit mode, table changes are copied
        /// into the draft and mark it dirty. The form is refreshed only when it holds no unapplied
        /// edits.
        /// </summary>
        private void Synchronize() { if (_tabletop.Session.Revision == _observedRevision) return; _observedRevision = _tabletop.Session.Revision; var state = _tabletop.Session.Snapshot.State; if (!IsTestPlay) { Document.Entities = state.Entities.Values.ToList(); Document.Layout = PlayspaceCodec.Copy(state.Playspace); Document.WidthFeet = state.Board.WidthFeet; Document.HeightFeet = state.Board.HeightFeet; _dirty = true; } _renderer.Render(state.Board, state.Playspace, _images); if (!_formDirty) Populate(); }
        /// <summary>
        /// Navigation bounds use the same board-and-background union as FitView. A table selection
        /// is adopted only while the form has no unapplied edits. A cleared table selection is
        /// forgotten, so clicking the same token again adopts it again.
        /// </summary>
        private void Update() { if (Document == null) return; Synchronize(); var bg = _tabletop.State.Playspace.Background; var board = _tabletop.State.Board; _input.NavigationBounds = Rect.MinMaxRect((float)Math.Min(0, bg.OffsetX), (float)Math.Min(0, bg.OffsetY), (float)Math.Max(board.WidthFeet, bg.OffsetX + bg.WidthFeet), (float)Math.Max(board.HeightFeet, bg.OffsetY + bg.HeightFeet)); _input.InputBlocked = _browser.IsOpen || _hud.IsTyping || _calibrating; if (!_calibrating && _calibrationLine != null) _calibrationLine.positionCount = 0; var selected = _tabletop.Interaction.SelectedId; if (selected == null) _lastTableSelection = null; if (selected != _lastTableSelection && selected != null && !_formDirty) { _lastTableSelection = selected; _selectedId = "token:" + selected; RefreshObjects(); Populate(); }
            // The rest of Update handles calibration. It needs a mouse and a keyboard.
            if (!_calibrating || Mouse.current == null || Keyboard.current == null) return;
            // Escape leaves calibration and clears the preview line.
            if (Keyboard.current.escapeKey.wasPressedThisFrame) { _calibrating = false; if (_calibrationLine != null) _calibrationLine.positionCount = 0; Message("Calibration canceled."); return; }
            var position = Mouse.current.position.ReadValue();
            // After the first click, a line from the marked point to the cursor previews the
            // distance being measured.
            if (_calibrationStart.HasValue && _calibrationLine != null) { var cursorPoint = (Vector2)_input.BoardCamera.ScreenToWorldPoint(new Vector3(position.x, position.y, 20f)); _calibrationLine.positionCount = 2; _calibrationLine.SetPositions(new[] { new Vector3(_calibrationStart.Value.x, _calibrationStart.Value.y, -0.4f), new Vector3(cursorPoint.x, cursorPoint.y, -0.4f) }); }
            // Clicks outside the board camera's viewport or over UI elements are ignored.
            if (!Mouse.current.leftButton.wasPressedThisFrame || !_input.BoardCamera.pixelRect.Contains(position) || EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) return;
            // Converts the screen click to world coordinates, which are feet on the board.
            var point = (Vector2)_input.BoardCamera.ScreenToWorldPoint(new Vector3(position.x, position.y, 20f));
            // The first click marks the start. The second measures the world distance and
            // calibrates the background so it equals the known feet. Calibration ends even if
            // applying fails, and Guard reports the error.
            if (!_calibrationStart.HasValue) { _calibrationStart = point; Message("First point marked. Click the second point."); }
            else { Guard(() => { var d = EditingDocument(); d.Layout.Background.Calibrate(Vector2.Distance(_calibrationStart.Value, point), Number("knownFeet")); ApplyDocument(d); }); _calibrating = false; }
        }
        #endregion
        /// <summary>
        /// Releases the images held by the cache when the controller is destroyed.
        /// </summary>
        private void OnDestroy() { _images.Dispose(); }
    }
}
