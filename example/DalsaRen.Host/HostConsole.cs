using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DalsaRen.Tabletop;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace DalsaRen.Host
{
    /// <summary>
    /// Runs the console commands over a built scene, doing Unity's part: it delivers the input,
    /// runs the frames and reads back the texts. Run returns what the command printed.
    /// </summary>
    public sealed class HostConsole
    {
        public const string Help = "Commands: click LABEL | type LABEL TEXT | choose LABEL OPTION | toggle LABEL | board X Y | drag X1 Y1 X2 Y2 [shift|ctrl|alt|ctrl+alt|g] | hover X Y | key NAME | scroll N | frame N | show | quit";
        private readonly GameObject _root;
        private readonly StringBuilder _output = new StringBuilder();
        public bool Quit { get; private set; }

        public HostConsole(GameObject root) { _root = root; }

        public string Run(string line)
        {
            _output.Clear();
            var words = (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); if (words.Length == 0) return "";
            var rest = words.Skip(1).ToArray();
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "click": Control<Button>(rest, false, "button", (button, _) => button.onClick.Invoke()); break;
                    case "type": Control<InputField>(rest, true, "input", (field, text) => { field.ActivateInputField(); field.text = text; field.onEndEdit.Invoke(text); field.DeactivateInputField(); }); break;
                    case "choose": Control<Dropdown>(rest, true, "choice", Choose); break;
                    case "toggle": Control<Toggle>(rest, false, "toggle", (toggle, _) => toggle.isOn = !toggle.isOn); break;
                    case "board": Point(Number(rest[0]), Number(rest[1])); Mouse.current.leftButton.Set(true); Frame(); Mouse.current.leftButton.Set(false); break;
                    case "drag": Drag(rest); break;
                    case "hover": Point(Number(rest[0]), Number(rest[1])); break;
                    case "key": var key = Key(rest[0]); key.Set(true); Frame(); key.Set(false); break;
                    case "scroll": Mouse.current.scroll.Set(new Vector2(0, Number(rest[0]))); break;
                    case "frame": for (var i = 1; i < int.Parse(rest[0], CultureInfo.InvariantCulture); i++) Frame(); break;
                    case "show": Show(_root.transform); View(); break;
                    case "quit": Quit = true; return "";
                    default: Print(Help); return _output.ToString();
                }
            }
            // As in Unity, a failing handler is reported and the scene goes on.
            catch (Exception ex) { Print(ex is FormatException || ex is IndexOutOfRangeException ? "Cannot read '" + line + "'. " + Help : "Error: " + ex.Message); }
            Frame();
            return _output.ToString();
        }

        private void Print(string text) { _output.AppendLine(text); }
        private static void Frame() { StandInHost.RunFrame(); }
        private static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

        /// <summary>
        /// With a text to follow, the label is the longest run of leading words naming a usable
        /// control and the words after it are the text; otherwise all the words are the label.
        /// "SCOPE/LABEL" names the control whose row or group (a text beside it or beside one of
        /// its parents) starts with SCOPE, e.g. "wp/+1 (GM)" or "Passion / Minor/Rank".
        /// </summary>
        private void Control<T>(string[] words, bool text, string kind, Action<T, string> act) where T : Selectable
        {
            var controls = _root.GetComponentsInChildren<T>().Where(c => Visible(c) && c.interactable).ToArray();
            for (var n = words.Length; n > (text ? 0 : words.Length - 1); n--)
            {
                var label = string.Join(" ", words.Take(n));
                var control = controls.FirstOrDefault(c => Named(c, label)) ?? Enumerable.Range(1, label.Length - 1).Where(i => label[i] == '/').Select(i => controls.FirstOrDefault(c => Named(c, label.Substring(i + 1).Trim()) && Within(c, label.Substring(0, i).Trim()))).FirstOrDefault(c => c != null);
                if (control != null) { act(control, string.Join(" ", words.Skip(n))); return; }
            }
            Print("No " + kind + " '" + string.Join(" ", words) + "' here. Type show to see the controls.");
        }
        private void Choose(Dropdown dropdown, string option)
        {
            var index = dropdown.options.FindIndex(o => Same(o.text, option)); if (index < 0) index = dropdown.options.FindIndex(o => o.text.IndexOf(option, StringComparison.OrdinalIgnoreCase) >= 0);
            if (index < 0) Print("No option '" + option + "' in " + LabelOf(dropdown) + ": " + string.Join(" | ", dropdown.options.Select(o => o.text))); else dropdown.value = index;
        }

        /// <summary>Moves the mouse to the middle of board cell X Y (feet), through the board camera.</summary>
        private void Point(float x, float y)
        {
            var screen = Camera().WorldToScreenPoint(new Vector3(x + 0.5f, y + 0.5f, 0));
            Mouse.current.position.Set(new Vector2(screen.x, screen.y));
        }
        /// <summary>Holds the modifiers, presses at the first cell, moves to the second over a few frames and releases there.</summary>
        private void Drag(string[] words)
        {
            var modifiers = words.Skip(4).SelectMany(w => w.Split('+')).Select(w => Key(w == "shift" || w == "ctrl" || w == "alt" ? "left" + w : w)).ToArray();
            float x1 = Number(words[0]), y1 = Number(words[1]), x2 = Number(words[2]), y2 = Number(words[3]);
            foreach (var modifier in modifiers) modifier.Set(true);
            Point(x1, y1); Mouse.current.leftButton.Set(true); Frame();
            for (var step = 1; step <= 4; step++) { Point(x1 + (x2 - x1) * step / 4, y1 + (y2 - y1) * step / 4); Frame(); }
            // What the board shows while the button is still held: the ghost's preview line.
            var presenter = _root.GetComponentInChildren<TabletopPresenter>(); if (presenter != null && presenter.Interaction.IsDragging) Print("Preview: " + presenter.Interaction.Message);
            Mouse.current.leftButton.Set(false); Frame();
            foreach (var modifier in modifiers) modifier.Set(false);
        }
        private static ButtonControl Key(string name) { UnityEngine.InputSystem.Key key; if (!Enum.TryParse(name, true, out key)) throw new ArgumentException("Unknown key " + name + "."); return Keyboard.current[key]; }

        /// <summary>Prints every visible text, input (label: value), choice and button, in hierarchy order, skipping empty texts and choices.</summary>
        private void Show(Transform node)
        {
            if (!node.gameObject.activeInHierarchy || node.GetComponent<Canvas>() != null && !node.GetComponent<Canvas>().enabled) return;
            var button = node.GetComponent<Button>(); var field = node.GetComponent<InputField>(); var dropdown = node.GetComponent<Dropdown>(); var toggle = node.GetComponent<Toggle>(); var text = node.GetComponent<Text>();
            if (button != null) Print("[" + LabelOf(button) + "]" + Unavailable(button));
            else if (field != null) Print(LabelOf(field) + ": " + field.text + Unavailable(field));
            else if (dropdown != null) { if (dropdown.options.Count > 0) Print(LabelOf(dropdown) + ": " + dropdown.options[dropdown.value].text + "  (" + string.Join(" | ", dropdown.options.Select(o => o.text)) + ")" + Unavailable(dropdown)); }
            else if (toggle != null) Print(LabelOf(toggle) + ": " + (toggle.isOn ? "on" : "off") + Unavailable(toggle));
            else { if (text != null && text.enabled && text.text.Length > 0 && !IsLabel(text)) Print(text.text); foreach (Transform child in node) Show(child); }
        }

        private static string Unavailable(Selectable control) { return control.interactable ? "" : " (unavailable)"; }
        /// <summary>The board is not drawn here, so show names the part of it the board camera frames.</summary>
        private void View() { var camera = Camera(); if (camera != null && camera.gameObject.activeInHierarchy) Print(string.Format(CultureInfo.InvariantCulture, "Board view: centre {0:0.##}, {1:0.##} ft; {2:0.##} ft tall", camera.transform.position.x, camera.transform.position.y, camera.orthographicSize * 2)); }
        private Camera Camera() { var input = _root.GetComponentInChildren<TabletopInput>(); return input == null ? null : input.BoardCamera; }
        /// <summary>A control is named by its object name, its label, or the label's lead: the words before " /", ";", ":", " (" or " —".</summary>
        private static bool Named(Component control, string label) { var caption = LabelOf(control); return Same(control.name, label) || Same(caption, label) || Same(Regex.Split(caption, @" /|[;:]| \(| —")[0], label); }
        private static bool Within(Component control, string scope)
        {
            for (var node = control.transform.parent; node != null; node = node.parent) foreach (Transform child in node) { var text = child.GetComponent<Text>(); if (text != null && child.GetComponent<Selectable>() == null && text.text.StartsWith(scope, StringComparison.OrdinalIgnoreCase)) return true; }
            return false;
        }
        private static bool Same(string a, string b) { return string.Equals(a?.Trim(), b, StringComparison.OrdinalIgnoreCase); }
        /// <summary>A control is shown only while its object is active and no Canvas above it is disabled.</summary>
        private static bool Visible(Component control) { if (!control.gameObject.activeInHierarchy) return false; for (var node = control.transform; node != null; node = node.parent) { var canvas = node.GetComponent<Canvas>(); if (canvas != null && !canvas.enabled) return false; } return true; }
        /// <summary>A control's label: its caption (a child Text), else the Text beside it under the same parent, else its object name.</summary>
        private static string LabelOf(Component control)
        {
            foreach (Transform child in control.transform) { var caption = child.GetComponent<Text>(); if (caption != null) return caption.text; }
            if (!(control is Button) && control.transform.parent != null) foreach (Transform sibling in control.transform.parent) { var label = sibling.GetComponent<Text>(); if (label != null && sibling.GetComponent<Selectable>() == null) return label.text; }
            return control.name;
        }
        /// <summary>A Text beside a shown input, choice or toggle is its label, shown with it.</summary>
        private static bool IsLabel(Text text) { if (text.transform.parent == null) return false; foreach (Transform sibling in text.transform.parent) if (sibling.gameObject.activeSelf && (sibling.GetComponent<InputField>() != null || sibling.GetComponent<Dropdown>() != null || sibling.GetComponent<Toggle>() != null)) return true; return false; }
    }
}
