using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DalsaRen.Tabletop.Authoring
{
    /// <summary>
    /// References to the scene editor controls. Each form field is found by its key, e.g.
    /// "boardWidth" or "pixelsPerFoot"; a missing key throws.
    /// </summary>
    public sealed class SceneEditorHud : MonoBehaviour
    {
        public SceneEditorField[] Fields;
        public Text Status, Mode;
        public Toggle LockAspect, GridVisible, ObjectBlocking;
        public Dropdown Scenes, Objects, TokenTemplates;
        public GameObject ScenePanel, MapPanel, ObjectPanel;
        public Button New, Open, Save, Duplicate, Import, Export, Discard, SceneTab, MapTab, ObjectTab, FitBoard, FitView, Apply, Reset,
            Background, ObjectArtwork, Calibrate, CaptureView, RestoreView, TestPlay, BackToEdit, AddToken, AddObject, RemoveObject, Undo;
        public InputField Field(string key) { return Fields.First(f => f.Key == key).Input; }
        /// <summary>
        /// True while any form field has keyboard focus, so board input stays blocked.
        /// </summary>
        public bool IsTyping { get { return Fields.Any(f => f.Input.isFocused); } }
    }

    [Serializable] public sealed class SceneEditorField { public string Key; public InputField Input; }
}
