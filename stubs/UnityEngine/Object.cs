// Stand-in for the Unity engine: UnityEngine.Object (live registry, Unity's null semantics, Instantiate, Destroy) and MonoBehaviour messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly object ue_lock = new object();
        static int s_nextId;
        static readonly SortedDictionary<int, Object> s_live = new SortedDictionary<int, Object>();

        int ue_id;
        string ue_name = "";
        internal bool ue_destroyed, ue_dying;

        public Object() { Register(this); }

        static void Register(Object o)
        {
            lock (ue_lock) { o.ue_id = ++s_nextId; s_live[o.ue_id] = o; }
        }

        public int GetInstanceID() => ue_id;
        public virtual string name { get => ue_name; set => ue_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = (object)a == null, bn = (object)b == null;
            if (an && bn) return true;
            if (bn) return a.ue_destroyed;
            if (an) return b.ue_destroyed;
            return (object)a == (object)b;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => (object)o != null && !o.ue_destroyed;
        public override bool Equals(object other) => (object)this == other;
        public override int GetHashCode() => ue_id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Called on every fresh copy made by Instantiate (components of a cloned hierarchy included), after references are remapped.
        protected virtual void OnCloned(Object original) { }

        internal static Object[] LiveSnapshot()
        {
            lock (ue_lock) { var a = new Object[s_live.Count]; s_live.Values.CopyTo(a, 0); return a; }
        }

        // ---- Destroy ----
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        /// <summary>
        /// Destroy forwards here, so the object is torn down at once. In Unity, Destroy waits until
        /// after the current Update loop, and only DestroyImmediate acts at once.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if ((object)obj == null || obj.ue_destroyed || obj.ue_dying) return;
            obj.ue_dying = true;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow() => MarkDestroyed();
        internal void MarkDestroyed()
        {
            ue_destroyed = true;
            lock (ue_lock) s_live.Remove(ue_id);
        }

        // ---- Find ----
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // sortMode is ignored. Results always come in ascending id order, because the sorted
            // live registry is walked whatever mode is asked for.
            var list = new List<T>();
            foreach (var o in LiveSnapshot())
            {
                if (!(o is T t)) continue;
                if (o is Component c && (c.ue_gameObject == null || !c.ue_gameObject.activeInHierarchy)) continue;
                if (o is GameObject g && !g.activeInHierarchy) continue;
                list.Add(t);
            }
            return list.ToArray();
        }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true, false, default, default);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Clone(original, parent, worldPositionStays, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Clone(original, null, true, true, position, rotation);

        internal Object RawClone()
        {
            // MemberwiseClone copies every field, including private and non-serialized ones, and
            // the copy shares referenced objects such as lists unless RemapFields swaps them.
            // Unity's Instantiate carries over only serialized fields.
            var c = (Object)MemberwiseClone();
            c.ue_destroyed = false;
            Register(c);
            if (c is MonoBehaviour mb) { mb.ue_awoken = false; MonoBehaviour.Track(mb); }
            return c;
        }

        static Object Clone(Object original, Transform parent, bool worldStays, bool place, Vector3 position, Quaternion rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.ue_gameObject;
            if (src == null)
            {
                var copy = original.RawClone();
                copy.name = original.name + "(Clone)";
                copy.OnCloned(original);
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = GameObject.CloneTree(src, map);
            root.name = src.name + "(Clone)";
            foreach (var pair in map) if (pair.Value is Component) RemapFields(pair.Value, map);
            foreach (var pair in map) pair.Value.OnCloned(pair.Key);
            if (place) root.transform.SetPositionAndRotation(position, rotation);
            // worldStays is never read. The clone is attached to the parent with its transform
            // values unchanged, whereas Unity with worldPositionStays true adjusts local values to
            // keep the world pose.
            if (parent != null) root.transform.ue_parent = parent;
            if (parent != null) parent.ue_children.Add(root.transform);
            GameObject.AwakeTree(root);
            return map[original];
        }

        static void RemapFields(Object target, Dictionary<Object, Object> map)
        {
            for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType.IsValueType || f.FieldType == typeof(string)) continue;
                    object v = f.GetValue(target);
                    if (v is Object o) { if (map.TryGetValue(o, out var m)) f.SetValue(target, m); }
                    else if (v is Object[] arr)
                    {
                        Object[] copy = null;
                        for (int i = 0; i < arr.Length; i++)
                            if ((object)arr[i] != null && map.TryGetValue(arr[i], out var m)) { copy ??= (Object[])arr.Clone(); copy[i] = m; }
                        if (copy != null) f.SetValue(target, copy);
                    }
                    else if (v is IList list && v.GetType().IsGenericType && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                    {
                        bool hit = false;
                        foreach (var item in list) if (item is Object io && map.ContainsKey(io)) { hit = true; break; }
                        if (!hit) continue;
                        var copy = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var item in list) copy.Add(item is Object io && map.TryGetValue(io, out var m) ? m : item);
                        f.SetValue(target, copy);
                    }
                }
            }
        }

        // ---- Messages ----
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMessage(Type type, string message)
        {
            lock (s_messages)
            {
                if (s_messages.TryGetValue((type, message), out var cached)) return cached;
                MethodInfo found = null;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, message)] = found;
                return found;
            }
        }

        internal static bool SendMessageTo(MonoBehaviour target, string message)
        {
            var m = FindMessage(target.GetType(), message);
            if (m == null) return false;
            try { m.Invoke(target, null); }
            catch (Exception e)
            {
                var inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Console.Out.WriteLine("[Error  :     Unity] " + target.GetType().Name + "." + message + ": " + inner);
            }
            return true;
        }

        internal static void RunAwake(Component c)
        {
            if (c is MonoBehaviour mb && !mb.ue_awoken && !mb.ue_destroyed)
            {
                mb.ue_awoken = true;
                SendMessageTo(mb, "Awake");
            }
        }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal List<Component> ue_components = new List<Component>();
        internal bool ue_activeSelf = true;
        Transform ue_transform;

        public GameObject(string name)
        {
            this.name = name;
            ue_transform = new Transform { ue_gameObject = this };
            ue_components.Add(ue_transform);
        }

        public Transform transform => ue_transform;
        public bool activeSelf => ue_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (var g = this; (object)g != null; g = g.ue_transform.ue_parent?.ue_gameObject)
                    if (!g.ue_activeSelf || g.ue_destroyed) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (ue_activeSelf == value) return;
            ue_activeSelf = value;
            // Activation here only runs Awake on behaviours not yet awoken. Unity would also send
            // OnEnable on activation and OnDisable on deactivation, and this stub sends neither.
            if (value) AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: not a concrete Component type: " + componentType);
            if (componentType == typeof(Transform)) return ue_transform;
            Component.s_owner = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(componentType, true); }
            catch (TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
            finally { Component.s_owner = null; }
            c.ue_gameObject = this;
            ue_components.Add(c);
            if (activeInHierarchy) RunAwake(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in ue_components) if (c is T t && !c.ue_destroyed) return t;
            return default;
        }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list, false);
            return list.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (var t = ue_transform; (object)t != null; t = t.ue_parent)
            {
                var c = t.ue_gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        static bool Collect<T>(GameObject go, bool includeInactive, List<T> list, bool firstOnly)
        {
            if (!includeInactive && !go.activeInHierarchy) return false;
            foreach (var c in go.ue_components)
                if (c is T t && !c.ue_destroyed) { list.Add(t); if (firstOnly) return true; }
            foreach (var child in go.ue_transform.ue_children.ToArray())
                if (Collect(child.ue_gameObject, includeInactive, list, firstOnly) && firstOnly) return true;
            return false;
        }

        // Runs Awake on every not-yet-awoken MonoBehaviour of an active tree.
        internal static void AwakeTree(GameObject go)
        {
            if (go.ue_destroyed || !go.activeInHierarchy) return;
            foreach (var c in go.ue_components.ToArray()) RunAwake(c);
            foreach (var child in go.ue_transform.ue_children.ToArray()) AwakeTree(child.ue_gameObject);
        }

        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = (GameObject)src.RawClone();
            map[src] = go;
            go.ue_components = new List<Component>();
            foreach (var comp in src.ue_components)
            {
                if (comp.ue_destroyed) continue;
                var c = (Component)comp.RawClone();
                c.ue_gameObject = go;
                go.ue_components.Add(c);
                map[comp] = c;
                if (comp == src.ue_transform) go.ue_transform = (Transform)c;
            }
            var t = go.ue_transform;
            t.ue_parent = null;
            t.ue_children = new List<Transform>();
            foreach (var child in src.ue_transform.ue_children)
            {
                if (child.ue_destroyed) continue;
                var cc = CloneTree(child.ue_gameObject, map);
                cc.ue_transform.ue_parent = t;
                t.ue_children.Add(cc.ue_transform);
            }
            return go;
        }

        internal override void DestroyNow()
        {
            foreach (var child in ue_transform.ue_children.ToArray()) DestroyImmediate(child.ue_gameObject);
            foreach (var c in ue_components.ToArray())
                if (!c.ue_dying && !c.ue_destroyed) { c.ue_dying = true; c.DestroyComponent(); }
            ue_transform.ue_parent?.ue_children.Remove(ue_transform);
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_owner;
        internal GameObject ue_gameObject;

        public Component() { ue_gameObject = s_owner; s_owner = null; }

        public GameObject gameObject => ue_gameObject;
        public Transform transform => ue_gameObject?.transform;
        public override string name
        {
            get => ue_gameObject != null ? ue_gameObject.name : base.name;
            set { if (ue_gameObject != null) ue_gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => ue_gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => ue_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => ue_gameObject.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            // The refusal is silent here, whereas Unity logs an error when asked to destroy a
            // Transform.
            if (this is Transform && ue_gameObject != null && !ue_gameObject.ue_destroyed) { ue_dying = false; return; } // Unity refuses to destroy a Transform
            DestroyComponent();
        }

        internal void DestroyComponent()
        {
            if (this is MonoBehaviour mb && mb.ue_awoken && !ue_destroyed) SendMessageTo(mb, "OnDestroy");
            MarkDestroyed();
            ue_gameObject?.ue_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// enabled is a plain flag in this stub. Unity sends OnEnable or OnDisable when it changes,
        /// and nothing is sent here.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_all = new List<MonoBehaviour>();
        internal bool ue_awoken;

        public MonoBehaviour() { Track(this); }

        internal static void Track(MonoBehaviour mb) { lock (ue_lock) s_all.Add(mb); }

        internal static MonoBehaviour[] Snapshot()
        {
            lock (ue_lock)
            {
                s_all.RemoveAll(b => b.ue_destroyed);
                return s_all.ToArray();
            }
        }
    }
}
