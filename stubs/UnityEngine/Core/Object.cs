// Stand-in for the Unity engine (UnityEngine.Object): identity, destroyed-equals-null, Destroy, Instantiate (deep copy), Find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int s_NextId;
        int m_Id = Interlocked.Increment(ref s_NextId);
        string m_Name = string.Empty;
        internal bool m_Destroyed;

        public HideFlags hideFlags { get; set; }

        public string name
        {
            get { return this is Component c && c.m_GameObject != null ? c.m_GameObject.name : m_Name; }
            set { if (this is Component c && c.m_GameObject != null) c.m_GameObject.name = value; else m_Name = value ?? string.Empty; }
        }

        public int GetInstanceID() { return m_Id; }
        public override int GetHashCode() { return m_Id; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && m_Destroyed; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_Destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }

        // ---- destruction ----
        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }
        /// <summary>
        /// This stub ignores allowDestroyingAssets and destroys the object either way. Unity
        /// refuses to destroy an asset unless that flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            EngineLoop.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go)) return;
            if (go.transform.parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            go.m_Scene = EngineLoop.DontDestroyScene;
        }

        // ---- find ----
        public static Object FindObjectOfType(Type type) { return FindObjectsOfType(type).FirstOrDefault(); }
        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }
        public static Object[] FindObjectsOfType(Type type)
        {
            var result = new List<Object>();
            foreach (GameObject go in EngineLoop.s_GameObjects.ToArray())
            {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) result.Add(go);
                foreach (Component c in go.m_Components)
                    if (type.IsInstanceOfType(c) && !c.m_Destroyed) result.Add(c);
            }
            return result.ToArray();
        }

        // ---- instantiate ----
        public static Object Instantiate(Object original) { return CloneObject(original, null, false, null, null); }
        public static Object Instantiate(Object original, Transform parent) { return CloneObject(original, parent, false, null, null); }
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) { return CloneObject(original, parent, instantiateInWorldSpace, null, null); }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return CloneObject(original, null, false, position, rotation); }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) { return CloneObject(original, parent, false, position, rotation); }
        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Instantiate((Object)original, parent); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Instantiate((Object)original, parent, worldPositionStays); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Instantiate((Object)original, position, rotation); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object { return (T)Instantiate((Object)original, position, rotation, parent); }

        static Object CloneObject(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.m_GameObject;
            if (srcGo == null)
            {
                // Objects that are neither GameObjects nor components get only a shallow
                // MemberwiseClone here, so reference fields such as lists stay shared with the
                // original. Unity copies their serialized data into the clone instead.
                Object copy = (Object)original.MemberwiseClone();
                copy.m_Id = Interlocked.Increment(ref s_NextId);
                copy.m_Name = original.m_Name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneTree(srcGo, map);
            clone.name = srcGo.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is Component sc) Cloner.CopyFields(sc, (Component)pair.Value, map);
            Transform t = clone.transform;
            if (parent != null)
            {
                t.SetParent(parent, worldStays);
                if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
            }
            else
            {
                clone.m_Scene = EngineLoop.TargetScene;
                t.localPosition = pos ?? srcGo.transform.position;
                t.localRotation = rot ?? srcGo.transform.rotation;
            }
            foreach (object v in map.Values) if (v is GameObject g) g.m_WakeSuspended = false;
            EngineLoop.Refresh(clone);
            return original is GameObject ? clone : (Object)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.transform.GetType(), src.name, true);
            map[src] = go;
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.tag = src.tag;
            go.layer = src.layer;
            go.hideFlags = src.hideFlags;
            map[src.transform] = go.transform;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.m_GameObject = go;
                go.m_Components.Add(nc);
                map[c] = nc;
            }
            foreach (Transform child in src.transform.m_Children.ToArray())
            {
                CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
            }
            return go;
        }
    }

    // Copies serialized state from an original component to its clone, remapping references inside the copied hierarchy.
    static class Cloner
    {
        static readonly Assembly s_Engine = typeof(Object).Assembly;

        internal static void CopyFields(Component src, Component dst, Dictionary<object, object> map)
        {
            if (src is Transform st) { ((Transform)dst).CopyLocalState(st); return; }
            if (src is Behaviour sb) ((Behaviour)dst).m_Enabled = sb.m_Enabled;
            CopyObjectFields(src, dst, src.GetType(), map, 0);
        }

        static void CopyObjectFields(object src, object dst, Type type, Dictionary<object, object> map, int depth)
        {
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Assembly == s_Engine;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!engine && ((!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) || !IsSerializable(f.FieldType))) continue;
                    f.SetValue(dst, CloneValue(f.GetValue(src), map, depth, engine));
                }
            }
        }

        static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return IsSerializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(t.GetGenericArguments()[0]);
            if (t.IsGenericType || t.IsAbstract || t.IsInterface) return false;
            return t.IsValueType ? (t.Assembly == s_Engine || Marked(t)) : Marked(t);
        }

        static bool Marked(Type t) { return t.IsDefined(typeof(SerializableAttribute), false); }

        static object CloneValue(object v, Dictionary<object, object> map, int depth, bool engine)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            if (depth > 7) return null;
            Type t = v.GetType();
            if (v is Array arr)
            {
                Array na = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) na.SetValue(CloneValue(arr.GetValue(i), map, depth + 1, engine), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) nl.Add(CloneValue(e, map, depth + 1, engine));
                return nl;
            }
            if (!Marked(t) || t.IsGenericType || t.Assembly == typeof(object).Assembly) return v;
            object copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            CopyObjectFields(v, copy, t, map, depth + 1);
            return copy;
        }
    }
}
