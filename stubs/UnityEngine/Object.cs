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
        public override bool Equals(object other) => other is Object o ? Same(this, o) : other == null && !Alive(this);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Clones the whole hierarchy of the original's GameObject: every component gets its serialized fields (public or
        /// [SerializeField], as Unity serializes them; all non-readonly fields of stand-in types) with references into the
        /// clone remapped; runtime listeners of UnityEvents are not copied. Awake runs once the clone is complete and lands active.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = CloneTree(source, map);
            foreach (var pair in new List<KeyValuePair<object, object>>(map)) if (pair.Key is Component c) CopyFields(c, pair.Value, map);
            root.name = source.name + "(Clone)"; root.transform.SetParent(parent, false); StandInHost.Walk(root);
            return (T)map[original];
        }
        /// <summary>Deferred to the end of the frame (StandInHost.RunFrame), as in Unity.</summary>
        public static void Destroy(Object obj) { if (Alive(obj)) StandInHost.Pending.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) StandInHost.DestroyNow(obj); }

        static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var clone = new GameObject(source.name) { _activeSelf = source._activeSelf }; map[source] = clone;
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
            var plain = Activator.CreateInstance(value.GetType(), true);
            if (value is IList list) foreach (var item in list) ((IList)plain).Add(CloneValue(item, map)); else CopyFields(value, plain, map);
            return plain;
        }
    }

    /// <summary>Stand-in only: the console host drives the frames that Unity's player loop would run.</summary>
    public static class StandInHost
    {
        internal static readonly List<Component> Live = new List<Component>();
        internal static readonly List<Object> Pending = new List<Object>();
        static readonly ConcurrentDictionary<(Type, string), MethodInfo> Messages = new ConcurrentDictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// One frame: Start (once) for every awake, active and enabled MonoBehaviour, then Update, then LateUpdate, in
        /// creation order; then queued Destroy requests; then input end-of-frame.
        /// </summary>
        public static void RunFrame()
        {
            var behaviours = new List<MonoBehaviour>();
            foreach (var c in Live) if (c is MonoBehaviour m) behaviours.Add(m);
            foreach (var m in behaviours) if (Running(m) && !m._started) { m._started = true; Send(m, "Start"); }
            foreach (var m in behaviours) if (Running(m) && m._started) Send(m, "Update");
            foreach (var m in behaviours) if (Running(m) && m._started) Send(m, "LateUpdate");
            while (Pending.Count > 0) { var batch = Pending.ToArray(); Pending.Clear(); foreach (var o in batch) if (!o._destroyed) DestroyNow(o); }
            Live.RemoveAll(c => c._destroyed);
            InputSystem.Mouse.current.EndFrame(); InputSystem.Keyboard.current.EndFrame();
        }
        static bool Running(MonoBehaviour m) => m._awoken && !m._destroyed && m.enabled && m.gameObject.activeInHierarchy;

        /// <summary>Awake when first active in hierarchy.</summary>
        internal static void Wake(MonoBehaviour m) { if (!m._awoken && !m._destroyed && m.gameObject.activeInHierarchy) { m._awoken = true; Send(m, "Awake"); } }
        internal static void Walk(GameObject go)
        {
            if (go._destroyed) return;
            foreach (var c in go._components.ToArray()) if (c is MonoBehaviour m) Wake(m);
            foreach (var child in go.transform._children.ToArray()) Walk(child.gameObject);
        }
        /// <summary>A GameObject gets OnDestroy on its awoken scripts and leaves its parent; other objects are only marked.</summary>
        internal static void DestroyNow(Object obj)
        {
            if (!(obj is GameObject go)) { obj._destroyed = true; return; }
            var all = new List<GameObject>(); Collect(go, all);
            foreach (var g in all) foreach (var c in g._components.ToArray()) if (c is MonoBehaviour m && m._awoken) Send(m, "OnDestroy");
            go.transform._parent?._children.Remove(go.transform); go.transform._parent = null;
            foreach (var g in all) { g._destroyed = true; foreach (var c in g._components) c._destroyed = true; }
        }
        static void Collect(GameObject go, List<GameObject> all) { all.Add(go); foreach (var child in go.transform._children) Collect(child.gameObject, all); }

        /// <summary>Calls a message method (private or public, no parameters) if the script declares it; an exception is logged, as Unity does.</summary>
        static void Send(MonoBehaviour target, string message)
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
            catch (Exception ex) { Debug.LogException(ex); }
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
}
