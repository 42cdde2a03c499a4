using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using DalsaRen.Tabletop;
using DalsaRen.Tabletop.Authoring;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DalsaRen.Host
{
    /// <summary>
    /// Builds each scene as a Unity scene file holds it: objects, components, serialized references
    /// and prefabs. Everything is built under an inactive root and the root is activated last, so
    /// Awake runs with every reference in place, as on a scene load.
    /// </summary>
    public static partial class SceneBuilder
    {
        /// <summary>The tabletop pieces every scene with a board shares.</summary>
        public sealed class Board { public TabletopFixture Fixture; public TabletopPresenter Presenter; public TabletopInput Input; public Camera Camera; public Canvas Canvas; public Transform Prefabs; }

        /// <summary>Builds the named scene, or returns null for an unknown name.</summary>
        public static GameObject Build(string scene)
        {
            switch (scene) { case "tabletop": return Tabletop(); case "editor": return Editor(); case "characters": return Characters(); default: return null; }
        }

        public static GameObject Tabletop() { var root = Root("Tabletop"); BuildBoard(root.transform); root.SetActive(true); return root; }

        public static GameObject Editor()
        {
            var root = Root("Scene Editor"); var board = BuildBoard(root.transform);
            var renderer = Add<PlayspaceRenderer>(root.transform, "Playspace");
            var background = Add<SpriteRenderer>(renderer.transform, "Background");
            var objectPrefab = Add<SpriteRenderer>(board.Prefabs, "Scene Object");
            Set(renderer, "Background", background); Set(renderer, "ObjectPrefab", objectPrefab); Set(renderer, "GridPrefab", Line(board.Prefabs, "Grid Line", 0.02f));
            Set(renderer, "GridRoot", Node(renderer.transform, "Grid")); Set(renderer, "ObjectRoot", Node(renderer.transform, "Objects")); Set(renderer, "Camera", board.Camera);
            var canvas = Add<Canvas>(root.transform, "Scene Editor HUD"); canvas.gameObject.AddComponent<GraphicRaycaster>();
            var hud = canvas.gameObject.AddComponent<SceneEditorHud>(); var fields = new List<SceneEditorField>();
            Controls(hud, canvas.transform, fields, "Mode", "Status", "SceneTab:Scene", "MapTab:Map", "ObjectTab:Objects", "Apply", "Reset", "Undo", "FitView", "CaptureView", "RestoreView", "TestPlay", "BackToEdit:Return to Edit");
            var scenePanel = Panel(hud, canvas.transform, "ScenePanel", true); var mapPanel = Panel(hud, canvas.transform, "MapPanel", false); var objectPanel = Panel(hud, canvas.transform, "ObjectPanel", false);
            Controls(hud, scenePanel, fields, "Scenes", "New", "Open", "Save", "Duplicate", "Discard", "Import:Import Scene", "Export:Export Scene", "=name:Scene name", "=folder", "=boardWidth", "=boardHeight");
            Controls(hud, mapPanel, fields, "Background:Import Background", "=imageWidth", "=imageHeight", "=offsetX", "=offsetY", "=pixelsPerFoot", "LockAspect", "FitBoard:Expand Board to Map",
                "=knownFeet:Known distance feet", "Calibrate", "GridVisible", "=opacity:Grid opacity", "=gridColor:Grid colour", "=major:Major lines every feet");
            Controls(hud, objectPanel, fields, "TokenTemplates:Token template", "AddToken", "AddObject", "Objects:Selected object", "RemoveObject:Remove Selected", "=objectName:Name", "=x:X", "=y:Y", "=z:Z",
                "=facing", "=size", "=objectWidth:Width", "=objectHeight:Height", "ObjectBlocking:Blocking", "=scaleX:Art scale X", "=scaleY:Art scale Y", "=artX:Art offset X", "=artY:Art offset Y", "=artRotation:Art rotation", "ObjectArtwork:Import Artwork");
            hud.Fields = fields.ToArray();
            var controller = Add<SceneEditorController>(root.transform, "Scene Editor");
            Set(controller, "Fixture", board.Fixture); Set(controller, "Tabletop", board.Presenter); Set(controller, "Input", board.Input); Set(controller, "Hud", hud);
            Set(controller, "Browser", Browser(canvas.transform)); Set(controller, "Renderer", renderer); Set(controller, "CalibrationLine", Line(root.transform, "Calibration Line", 0.05f));
            var ids = new[] { "stone-floor", "pillar" }.Concat(ProfileIds(board.Fixture)).ToArray();
            Set(controller, "BuiltinImages", ids.Select((id, i) => new SceneBuiltinImage { Id = id, Texture = Blank(new Color(0.2f + 0.15f * i, 0.5f, 0.4f)) }).ToArray());
            root.SetActive(true); return root;
        }

        /// <summary>An inactive scene root holding an EventSystem; activate it once the scene is built.</summary>
        public static GameObject Root(string name) { var root = new GameObject(name); root.SetActive(false); Add<EventSystem>(root.transform, "EventSystem"); return root; }

        /// <summary>
        /// The board under <paramref name="parent"/>: fixture, camera, presenter with its HUD canvas,
        /// token roots, overlay prefabs, a token and ghost prefab per fixture profile and one for
        /// characters, and the board input. Prefabs are inactive templates under Prefabs.
        /// </summary>
        public static Board BuildBoard(Transform parent)
        {
            var board = new Board { Prefabs = Node(parent, "Prefabs") }; board.Prefabs.gameObject.SetActive(false);
            board.Fixture = Add<TabletopFixture>(parent, "Tabletop Fixture");
            board.Camera = Add<Camera>(parent, "Board Camera"); board.Camera.orthographic = true; board.Camera.orthographicSize = 17; board.Camera.transform.position = new Vector3(20, 15, -20);
            board.Canvas = Add<Canvas>(parent, "Tabletop HUD"); board.Canvas.gameObject.AddComponent<GraphicRaycaster>(); var hud = board.Canvas.gameObject.AddComponent<TabletopHud>();
            Controls(hud, board.Canvas.transform, null, "Identity", "Selection", "Target", "Feedback", "Recent", "FacingDegrees:Facing degrees", "ApplyFacing", "ElevationFeet:Elevation feet", "ApplyElevation",
                "TransferControl", "SwitchIdentity:Switch Player / GM", "Rewind");
            board.Presenter = Add<TabletopPresenter>(parent, "Tabletop");
            Set(board.Presenter, "Fixture", board.Fixture); Set(board.Presenter, "Hud", hud);
            Set(board.Presenter, "Tokens", ProfileIds(board.Fixture).Select(id => Token(board.Prefabs, id)).ToArray()); Set(board.Presenter, "CharacterToken", Token(board.Prefabs, "character"));
            Set(board.Presenter, "TokenRoot", Node(board.Presenter.transform, "Tokens")); Set(board.Presenter, "OverlayRoot", Node(board.Presenter.transform, "Overlays")); Set(board.Presenter, "Path", Line(board.Presenter.transform, "Path", 0.08f));
            Set(board.Presenter, "CellPrefab", Line(board.Prefabs, "Cell Outline", 0.04f)); Set(board.Presenter, "ArcPrefab", Line(board.Prefabs, "Arc Line", 0.04f)); Set(board.Presenter, "ReachPrefab", Line(board.Prefabs, "Reach Ring", 0.03f));
            board.Input = Add<TabletopInput>(parent, "Board Input");
            Set(board.Input, "Presenter", board.Presenter); Set(board.Input, "BoardCamera", board.Camera);
            return board;
        }

        /// <summary>Sets a serialized field, found by its name or Unity's "_camelCase" private form, as the scene file would.</summary>
        public static void Set(object target, string name, object value) { Member(target.GetType(), name).SetValue(target, value); }

        /// <summary>A GameObject with a component, under <paramref name="parent"/>.</summary>
        public static T Add<T>(Transform parent, string name) where T : Component { return Node(parent, name).gameObject.AddComponent<T>(); }
        public static Transform Node(Transform parent, string name) { var node = new GameObject(name).transform; node.SetParent(parent, false); return node; }

        /// <summary>Blank placeholder art: a 4 px texture of one colour.</summary>
        public static Texture2D Blank(Color color) { var texture = new Texture2D(4, 4); texture.SetPixels(Enumerable.Repeat(color, 16).ToArray()); texture.Apply(); return texture; }

        /// <summary>
        /// Creates the controls a HUD references, in order, under <paramref name="parent"/>. A spec is
        /// "Member[:Caption]" (the member's type says which control), or "=key[:Label]" for a keyed
        /// input field collected in <paramref name="fields"/>. Labelled controls sit in a row with
        /// their label; buttons carry their caption as a child Text.
        /// </summary>
        public static void Controls(object hud, Transform parent, List<SceneEditorField> fields, params string[] specs)
        {
            foreach (var spec in specs)
            {
                var parts = spec.TrimStart('=').Split(':'); var name = parts[0]; var caption = parts.Length > 1 ? parts[1] : Words(name);
                if (spec[0] == '=') { fields.Add(new SceneEditorField { Key = name, Input = Labelled<InputField>(parent, name, caption) }); continue; }
                var member = Member(hud.GetType(), name); object control;
                if (member.FieldType == typeof(Button)) control = Caption(Add<Button>(parent, name), caption);
                else if (member.FieldType == typeof(Text)) control = Add<Text>(parent, name);
                else if (member.FieldType == typeof(InputField)) control = Labelled<InputField>(parent, name, caption);
                else if (member.FieldType == typeof(Dropdown)) control = Labelled<Dropdown>(parent, name, caption);
                else if (member.FieldType == typeof(Toggle)) control = Labelled<Toggle>(parent, name, caption);
                else control = Node(parent, name).gameObject;
                member.SetValue(hud, control);
            }
        }
        /// <summary>The in-game file panel: title, the directory's files, a typed name, Confirm, Cancel and the error line.</summary>
        private static SceneFileBrowser Browser(Transform parent)
        {
            var browser = Add<SceneFileBrowser>(parent, "File Browser"); var panel = Node(browser.transform, "Browser Panel"); Set(browser, "Panel", panel.gameObject);
            Controls(browser, panel, null, "Title", "Files", "Name:File name", "Confirm", "Cancel", "Error"); return browser;
        }
        private static Transform Panel(object hud, Transform parent, string name, bool shown) { var panel = Node(parent, name); panel.gameObject.SetActive(shown); Set(hud, name, panel.gameObject); return panel; }
        private static Button Caption(Button button, string caption) { Add<Text>(button.transform, "Caption").text = caption; return button; }
        private static T Labelled<T>(Transform parent, string name, string label) where T : Component { var row = Node(parent, name + " Row"); Add<Text>(row, "Label").text = label; return Add<T>(row, name); }
        private static string Words(string name) { var words = Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " "); return char.ToUpperInvariant(words[0]) + words.Substring(1).ToLowerInvariant(); }

        private static LineRenderer Line(Transform parent, string name, float width) { var line = Add<LineRenderer>(parent, name); line.startWidth = line.endWidth = width; return line; }
        /// <summary>A token and its ghost: TokenView with its art (a sprite one unit wide), footprint outline and facing chevron.</summary>
        private static TokenPrefabEntry Token(Transform prefabs, string profileId) { return new TokenPrefabEntry { ProfileId = profileId, Prefab = TokenView(prefabs, "Token " + profileId, Color.white), GhostPrefab = TokenView(prefabs, "Ghost " + profileId, new Color(1, 1, 1, 0.5f)) }; }
        private static TokenView TokenView(Transform prefabs, string name, Color tint)
        {
            var view = Add<TokenView>(prefabs, name); var artRoot = Node(view.transform, "Art Root"); var art = Add<SpriteRenderer>(artRoot, "Art");
            var texture = Blank(Color.white); art.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), texture.width); art.color = tint;
            Set(view, "Art", art); Set(view, "ArtRoot", artRoot); Set(view, "Footprint", Line(view.transform, "Footprint", 0.05f)); Set(view, "Facing", Line(view.transform, "Facing", 0.05f));
            return view;
        }
        private static IEnumerable<string> ProfileIds(TabletopFixture fixture) { return fixture.CreateSession().Snapshot.State.Entities.Values.Select(e => e.Spatial.Profile.Id).Distinct(); }

        private static FieldInfo Member(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;
            return type.GetField("_" + name, flags) ?? type.GetField(name, flags) ?? throw new MissingMemberException(type.Name, name);
        }
    }
}
