// Stand-in for Unity: GameObject, Component, Behaviour, MonoBehaviour, Transform and RectTransform as a plain object hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { Name = name; transform = (Transform)Attach(typeof(Transform)); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var type in components) AddComponent(type); }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { if (_activeSelf == value) return; _activeSelf = value; StandInHost.Walk(this); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return componentType == transform.GetType() ? null : ReplaceTransform(componentType);
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 }) if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            var component = Attach(componentType);
            if (component is MonoBehaviour m) StandInHost.Refresh(m);
            return component;
        }
        internal Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component._gameObject = this; _components.Add(component); StandInHost.Live.Add(component);
            return component;
        }
        /// <summary>As in Unity, adding a RectTransform replaces the Transform (the old one then compares equal to null).</summary>
        internal Transform ReplaceTransform(Type type)
        {
            var old = transform; var replacement = (Transform)Activator.CreateInstance(type, true);
            replacement._gameObject = this; replacement._localPosition = old._localPosition; replacement._localRotation = old._localRotation; replacement._localScale = old._localScale;
            replacement._parent = old._parent; if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = replacement;
            foreach (var child in old._children) { child._parent = replacement; replacement._children.Add(child); }
            _components[_components.IndexOf(old)] = replacement; StandInHost.Live.Add(replacement); old._destroyed = true;
            return transform = replacement;
        }

        public Component GetComponent(Type type) { foreach (var c in _components) if (type.IsInstanceOfType(c)) return c; return null; }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T GetComponentInChildren<T>(bool includeInactive = false) { var found = GetComponentsInChildren<T>(includeInactive); return found.Length > 0 ? found[0] : default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var found = new List<T>(); Collect(this, includeInactive, found); return found.ToArray(); }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go._components) if (c is T t) found.Add(t);
            foreach (var child in go.transform._children) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy) foreach (var c in t.gameObject._components) if (c is T found) return found;
            return default;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        internal override string Name { get => _gameObject.name; set => _gameObject.name = value; }
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled { get => _enabled; set { if (_enabled == value) return; _enabled = value; if (this is MonoBehaviour m) StandInHost.Refresh(m); } }
        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;
    }

    /// <summary>Awake, OnEnable, Start, Update, LateUpdate, OnDisable and OnDestroy are called as StandInHost describes.</summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool _awoken, _started, _live;
    }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;
        [NonSerialized] internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        public Transform parent { get => _parent; set => SetParent(value); }
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, _parent)) return;
            Vector3 position = this.position, scale = lossyScale; var rotation = this.rotation;
            _parent?._children.Remove(this); _parent = parent; parent?._children.Add(this);
            if (worldPositionStays) { this.position = position; this.rotation = rotation; localScale = parent == null ? scale : new Vector3(scale.x / parent.lossyScale.x, scale.y / parent.lossyScale.y, scale.z / parent.lossyScale.z); }
            StandInHost.Walk(gameObject);
        }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public void SetSiblingIndex(int index) { if (_parent == null) return; var list = _parent._children; list.Remove(this); list.Insert(Math.Max(0, Math.Min(index, list.Count)), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public IEnumerator GetEnumerator() { for (var i = 0; i < _children.Count; i++) yield return _children[i]; }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 position { get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition); set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        public Quaternion rotation { get => _parent == null ? _localRotation : _parent.rotation * _localRotation; set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 TransformPoint(Vector3 point) { var p = _localPosition + _localRotation * Vector3.Scale(_localScale, point); return _parent == null ? p : _parent.TransformPoint(p); }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = (_parent == null ? point : _parent.InverseTransformPoint(point)) - _localPosition; p = Quaternion.Inverse(_localRotation) * p;
            return new Vector3(p.x / _localScale.x, p.y / _localScale.y, p.z / _localScale.z);
        }
    }

    /// <summary>Added by UI components (RequireComponent), as in Unity; there is no layout.</summary>
    public sealed class RectTransform : Transform { }
}
