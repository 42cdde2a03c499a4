// Stand-in for Unity: UnityEvent, the uGUI controls and the EventSystem, holding state and raising events; nothing is drawn or laid out.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Only runtime listeners exist here; Instantiate gives the clone an event without them.</summary>
    [Serializable]
    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke() { foreach (var call in _calls.ToArray()) call(); }
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T0 arg0) { foreach (var call in _calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        /// <summary>The first enabled EventSystem in the scene, or null.</summary>
        public static EventSystem current { get { foreach (var c in StandInHost.Live) if (c is EventSystem e && !e._destroyed && e.enabled && e.gameObject.activeInHierarchy) return e; return null; } }
        /// <summary>The console host's pointer is never over the UI: its board commands act on the board.</summary>
        public bool IsPointerOverGameObject() => false;
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text { get; set; } = "";
    }

    public sealed class GraphicRaycaster : MonoBehaviour { }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        /// <summary>Nothing here reads the selected control, so selecting changes nothing.</summary>
        public void Select() { }
    }

    /// <summary>The host runs onClick.Invoke() for a click (it checks interactable and activeInHierarchy itself).</summary>
    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    /// <summary>
    /// Typing, as the host does it: ActivateInputField(); text = ...; onEndEdit.Invoke(text); DeactivateInputField().
    /// isFocused is true in between; setting text fires onValueChanged when it changes.
    /// </summary>
    public class InputField : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class EndEditEvent : UnityEvent<string> { }
        private string _text = "";
        public string text { get => _text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        void SetText(string value, bool notify) { value = value ?? ""; if (_text == value) return; _text = value; if (notify) onValueChanged.Invoke(value); }
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public EndEditEvent onEndEdit { get; } = new EndEditEvent();
        [field: NonSerialized] public bool isFocused { get; private set; }
        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField() => isFocused = false;
    }

    public class Dropdown : Selectable
    {
        [Serializable] public class OptionData { public string text { get; set; } }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }
        private int _value;
        public List<OptionData> options { get; private set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; } = new DropdownEvent();
        /// <summary>As Unity: ignored while there are no options, clamped to them, onValueChanged only on a change.</summary>
        public int value { get => _value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        void Set(int input, bool notify)
        {
            if (input == _value || options.Count == 0) return;
            _value = Math.Clamp(input, 0, options.Count - 1);
            if (notify) onValueChanged.Invoke(_value);
        }
        public void AddOptions(List<string> options) { foreach (var option in options) this.options.Add(new OptionData { text = option }); }
        public void ClearOptions() { options.Clear(); _value = 0; }
    }

    public class Toggle : Selectable
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        private bool _isOn;
        public ToggleEvent onValueChanged { get; } = new ToggleEvent();
        public bool isOn { get => _isOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        void Set(bool value, bool notify) { if (_isOn == value) return; _isOn = value; if (notify) onValueChanged.Invoke(value); }
    }

    /// <summary>No scrolling happens; the normalized position is kept as set (1 = top).</summary>
    public class ScrollRect : MonoBehaviour
    {
        public float verticalNormalizedPosition { get; set; } = 1f;
        public void StopMovement() { }
    }
}
