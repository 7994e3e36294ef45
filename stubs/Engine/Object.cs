// Stand-in for the engine's base Object, with destroy and instantiate (no real engine here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public partial class Object
    {
        static int _nextId;
        internal bool destroyed;
        internal int instanceId = ++_nextId;
        string _name = "";
        public HideFlags hideFlags;

        public virtual string name { get => _name; set => _name = value; }
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => instanceId;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is null || obj.destroyed) return;
            // A zero delay destroys at once, unlike Unity, which destroys only after the current
            // Update loop; a delayed destroy is carried out at the end of a later RunFrame.
            if (t > 0f) { Host.delayedDestroys.Add((Time.time + t, obj)); return; }
            DestroyImmediate(obj);
        }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject go: go.DestroyHierarchy(true); break;
                case Transform tr: tr.gameObject.DestroyHierarchy(true); break;
                case Component c:
                    Host.Call(c, "OnDestroy");
                    c.gameObject.components.Remove(c);
                    c.destroyed = true;
                    break;
                default:
                    if (obj is ScriptableObject) Host.Call(obj, "OnDestroy");
                    obj.destroyed = true;
                    break;
            }
        }
        /// <summary>
        /// Does nothing here: Host.Reset still destroys every root object, including those passed
        /// to this method, while Unity keeps them across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>();
        static T[] FindObjectsByType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var go in GameObject.live.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) list.Add(g);
                foreach (var c in go.components) if (c is T t) list.Add(t);
            }
            return list.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object
            => (T)CloneObject(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var clone = (T)CloneObject(original, null, false);
            var tr = (clone as GameObject)?.transform ?? (clone as Component)?.transform;
            // The position is set after Awake has already run inside CloneObject, whereas in Unity
            // the clone has it when Awake runs.
            if (tr != null) { tr.position = position; tr.rotation = rotation; }
            return clone;
        }

        static Object CloneObject(Object original, Transform parent, bool worldPositionStays)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                var srcGo = original as GameObject ?? ((Component)original).gameObject;
                var map = new Dictionary<Object, Object>();
                var clones = new List<Component>();
                var root = CloneTree(srcGo, map, clones);
                root.name = srcGo.name + "(Clone)";
                foreach (var c in clones) RemapFields(c, map);
                if (parent != null) root.transform.SetParent(parent, worldPositionStays);
                foreach (var c in clones) if (!(c is Transform)) Host.Call(c, "Awake");
                return map[original];
            }
            var copy = (Object)original.MemberwiseClone();
            copy.instanceId = ++_nextId;
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject) Host.Call(copy, "Awake");
            return copy;
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<Component> clones)
        {
            var go = new GameObject(src.name, src.transform.GetType() == typeof(RectTransform) ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            go.transform.CopyFrom(src.transform);
            map[src.transform] = go.transform;
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                // This is a shallow copy: fields holding plain class instances stay shared with
                // the original, and only Object references, Object arrays and List<> fields are
                // replaced by RemapFields, whereas Unity gives the clone its own copy of
                // serialized fields.
                var cc = (Component)c.MemberwiseClone();
                cc.instanceId = ++_nextId;
                cc.gameObject = go;
                if (cc is MonoBehaviour mb) mb.started = false;
                go.components.Add(cc);
                map[c] = cc;
                clones.Add(cc);
            }
            foreach (var child in src.transform.children.ToArray())
            {
                var cg = CloneTree(child.gameObject, map, clones);
                cg.transform.SetParent(go.transform, false);
            }
            go.active = src.activeSelf;
            return go;
        }

        static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(c);
                    if (v is Object o) { if (map.TryGetValue(o, out var m)) f.SetValue(c, m); }
                    else if (v is Array arr && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
                    {
                        var na = (Array)arr.Clone();
                        for (int i = 0; i < na.Length; i++)
                            if (na.GetValue(i) is Object e && map.TryGetValue(e, out var m2)) na.SetValue(m2, i);
                        f.SetValue(c, na);
                    }
                    else if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var nl = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in list) nl.Add(e is Object eo && map.TryGetValue(eo, out var m3) ? m3 : e);
                        f.SetValue(c, nl);
                    }
                }
            }
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Host.Call(so, "Awake");
            Host.Call(so, "OnEnable");
            return so;
        }
    }
}
