// Stand-in for Unity: GameObject, Component, Behaviour, MonoBehaviour and Transform as a plain object hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        public GameObject(string name) { Name = name; transform = (Transform)Attach(typeof(Transform)); }

        public Transform transform { get; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Activating only runs Awake on scripts of this object and its children that have not yet
        /// woken; Unity also sends OnEnable or OnDisable, which this stub never does.
        /// </summary>
        public void SetActive(bool value) { if (_activeSelf == value) return; _activeSelf = value; StandInHost.Walk(this); }

        public T AddComponent<T>() where T : Component { var component = (T)Attach(typeof(T)); if (component is MonoBehaviour m) StandInHost.Wake(m); return component; }
        internal Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component._gameObject = this; _components.Add(component); StandInHost.Live.Add(component);
            return component;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) { var found = GetComponentsInChildren<T>(includeInactive); return found.Length > 0 ? found[0] : default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var found = new List<T>(); Collect(this, includeInactive, found); return found.ToArray(); }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go._components) if (c is T t) found.Add(t);
            foreach (var child in go.transform._children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        internal override string Name { get => _gameObject.name; set => _gameObject.name = value; }
        public T GetComponent<T>() { foreach (var c in _gameObject._components) if (c is T found) return found; return default; }
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy) foreach (var c in t.gameObject._components) if (c is T found) return found;
            return default;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag in this stub: toggling it only decides whether StandInHost.RunFrame calls
        /// Start, Update and LateUpdate, while Unity also sends OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    /// <summary>Awake, Start, Update, LateUpdate and OnDestroy are called as StandInHost describes.</summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool _awoken, _started;
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        public Transform parent => _parent;
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, _parent)) return;
            Vector3 position = this.position, scale = lossyScale; var rotation = this.rotation;
            _parent?._children.Remove(this); _parent = parent; parent?._children.Add(this);
            if (worldPositionStays) { this.position = position; this.rotation = rotation; localScale = parent == null ? scale : new Vector3(scale.x / parent.lossyScale.x, scale.y / parent.lossyScale.y, scale.z / parent.lossyScale.z); }
            StandInHost.Walk(gameObject);
        }
        public IEnumerator GetEnumerator() { for (var i = 0; i < _children.Count; i++) yield return _children[i]; }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);
        public Vector3 position { get => _parent == null ? localPosition : _parent.TransformPoint(localPosition); set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        public Quaternion rotation { get => _parent == null ? localRotation : _parent.rotation * localRotation; set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        /// <summary>
        /// Private here, unlike Unity's public lossyScale; it multiplies the local scales
        /// component-wise up the parent chain.
        /// </summary>
        Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        /// <summary>
        /// Private here, unlike Unity's public TransformPoint and InverseTransformPoint.
        /// </summary>
        Vector3 TransformPoint(Vector3 point) { var p = localPosition + localRotation * Vector3.Scale(localScale, point); return _parent == null ? p : _parent.TransformPoint(p); }
        Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = Quaternion.Inverse(localRotation) * ((_parent == null ? point : _parent.InverseTransformPoint(point)) - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
    }
}
