// Stand-in for Unity: UnityEngine.Object (Instantiate, Destroy, null semantics), the frame loop and the lifecycle; no engine.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal bool _destroyed;
        [NonSerialized] private string _name = "";
        internal virtual string Name { get => _name; set => _name = value; }
        public string name { get => Name; set => Name = value; }

        // As Unity: a destroyed object compares equal to null, and so does a null reference.
        static bool Alive(Object o) => (object)o != null && !o._destroyed;
        static bool Same(Object a, Object b) => (object)a == null ? !Alive(b) : (object)b == null ? !Alive(a) : ReferenceEquals(a, b);
        public static bool operator ==(Object a, Object b) => Same(a, b);
        public static bool operator !=(Object a, Object b) => !Same(a, b);
        public static implicit operator bool(Object exists) => Alive(exists);
        public override bool Equals(object other) => other is Object o ? Same(this, o) : other == null && !Alive(this);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => Name + " (" + GetType().FullName + ")";

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Clone(original, parent, instantiateInWorldSpace);
        public static Object Instantiate(Object original) => Clone(original, null, true);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false);
        /// <summary>Deferred to the end of the frame (StandInHost.RunFrame), as in Unity.</summary>
        public static void Destroy(Object obj) { if (Alive(obj)) StandInHost.Pending.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) StandInHost.DestroyNow(obj); }

        /// <summary>
        /// Clones the whole hierarchy: every component gets its serialized fields (public or [SerializeField], as Unity
        /// serializes them; all non-readonly fields of stand-in types) with references into the clone remapped; runtime
        /// listeners of UnityEvents are not copied. Awake runs once the clone is complete and lands active.
        /// </summary>
        static Object Clone(Object original, Transform parent, bool worldSpace)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) { var copy = (Object)original.MemberwiseClone(); copy.Name = original.Name + "(Clone)"; return copy; }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root;
            StandInHost.Suspend++;
            try
            {
                root = CloneTree(source, map);
                foreach (var pair in new List<KeyValuePair<object, object>>(map)) if (pair.Key is Component c) CopyFields(c, pair.Value, map);
                root.name = source.name + "(Clone)";
                if (worldSpace) { root.transform.localPosition = source.transform.position; root.transform.localRotation = source.transform.rotation; root.transform.localScale = source.transform.lossyScale; }
                root.transform.SetParent(parent, worldSpace);
            }
            finally { StandInHost.Suspend--; }
            StandInHost.Walk(root);
            return original is GameObject ? root : (Object)map[original];
        }
        static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var clone = new GameObject(source.name) { tag = source.tag };
            clone._activeSelf = source._activeSelf; map[source] = clone;
            if (source.transform.GetType() != typeof(Transform)) clone.ReplaceTransform(source.transform.GetType());
            foreach (var c in source._components) map[c] = c is Transform ? clone.transform : clone.Attach(c.GetType());
            foreach (var child in source.transform._children) { var copy = CloneTree(child.gameObject, map).transform; copy._parent = clone.transform; clone.transform._children.Add(copy); }
            return clone;
        }
        static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            for (var type = source.GetType(); type != null; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(field)) field.SetValue(target, CloneValue(field.GetValue(source), map));
        }
        static bool Serialized(FieldInfo f) => !f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly && Serializable(f.FieldType)
            && (f.DeclaringType.Assembly == typeof(Object).Assembly || f.IsPublic || f.IsDefined(typeof(SerializeField), true));
        static bool Serializable(Type t) => t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || t.IsArray && Serializable(t.GetElementType())
            || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0])
            || t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(t);
        static object CloneValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsValueType) return value;
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            if (value is Array array) { var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length); for (var i = 0; i < array.Length; i++) copy.SetValue(CloneValue(array.GetValue(i), map), i); return copy; }
            var type = value.GetType();
            if (value is IList list) { var copy = (IList)Activator.CreateInstance(type); foreach (var item in list) copy.Add(CloneValue(item, map)); return copy; }
            var plain = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, plain, map);
            return plain;
        }
    }

    /// <summary>Stand-in only: the console host drives the frames that Unity's player loop would run.</summary>
    public static class StandInHost
    {
        internal static readonly List<Component> Live = new List<Component>();
        internal static readonly List<Object> Pending = new List<Object>();
        internal static int Suspend;
        static readonly ConcurrentDictionary<(Type, string), MethodInfo> Messages = new ConcurrentDictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// One frame: Start (once) for every live, active and enabled MonoBehaviour, then Update, then LateUpdate, in
        /// creation order; then queued Destroy requests; then input end-of-frame; Time.frameCount increments.
        /// </summary>
        public static void RunFrame()
        {
            var behaviours = new List<MonoBehaviour>();
            foreach (var c in Live) if (c is MonoBehaviour m) behaviours.Add(m);
            foreach (var m in behaviours) if (m._live && !m._started) { m._started = true; Send(m, "Start"); }
            foreach (var m in behaviours) if (m._live && m._started) Send(m, "Update");
            foreach (var m in behaviours) if (m._live && m._started) Send(m, "LateUpdate");
            while (Pending.Count > 0) { var batch = Pending.ToArray(); Pending.Clear(); foreach (var o in batch) if (!o._destroyed) DestroyNow(o); }
            Live.RemoveAll(c => c._destroyed);
            InputSystem.Mouse.current.EndFrame(); InputSystem.Keyboard.current.EndFrame();
            Time.frameCount++; Time.time += Time.deltaTime;
        }

        /// <summary>Awake when first active in hierarchy, then OnEnable/OnDisable as active-and-enabled changes.</summary>
        internal static void Refresh(MonoBehaviour m)
        {
            if (Suspend > 0 || m._destroyed) return;
            if (!m._awoken && m.gameObject.activeInHierarchy) { m._awoken = true; Send(m, "Awake"); }
            var live = m._awoken && !m._destroyed && m.enabled && m.gameObject.activeInHierarchy;
            if (live != m._live) { m._live = live; Send(m, live ? "OnEnable" : "OnDisable"); }
        }
        internal static void Walk(GameObject go)
        {
            if (Suspend > 0 || go._destroyed) return;
            foreach (var c in go._components.ToArray()) if (c is MonoBehaviour m) Refresh(m);
            foreach (var child in go.transform._children.ToArray()) Walk(child.gameObject);
        }
        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go)
            {
                var all = new List<GameObject>(); Collect(go, all);
                foreach (var g in all) foreach (var c in g._components.ToArray()) if (c is MonoBehaviour m && m._live) { m._live = false; Send(m, "OnDisable"); }
                foreach (var g in all) foreach (var c in g._components.ToArray()) if (c is MonoBehaviour m && m._awoken) Send(m, "OnDestroy");
                var parent = go.transform._parent; if (parent != null) { parent._children.Remove(go.transform); go.transform._parent = null; }
                foreach (var g in all) { g._destroyed = true; foreach (var c in g._components) c._destroyed = true; }
            }
            else if (obj is Component component && !(obj is Transform))
            {
                if (component is MonoBehaviour m) { if (m._live) { m._live = false; Send(m, "OnDisable"); } if (m._awoken) Send(m, "OnDestroy"); }
                component.gameObject._components.Remove(component); component._destroyed = true;
            }
            else if (!(obj is Transform)) obj._destroyed = true;
        }
        static void Collect(GameObject go, List<GameObject> all) { all.Add(go); foreach (var child in go.transform._children) Collect(child.gameObject, all); }

        /// <summary>Calls a message method (private or public, no parameters) if the script declares it; an exception is logged, as Unity does.</summary>
        internal static void Send(MonoBehaviour target, string message)
        {
            var method = Messages.GetOrAdd((target.GetType(), message), key =>
            {
                for (var t = key.Item1; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var m = t.GetMethod(key.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) return m;
                }
                return null;
            });
            if (method == null) return;
            try { method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception ex) { Debug.LogException(ex, target); }
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    /// <summary>AddComponent adds the required components first, as Unity does.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) { m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) { m_Type2 = requiredComponent3; }
    }
}
