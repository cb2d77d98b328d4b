// Stand-in for the Unity engine (Resources, TextAsset): reads the Resources folder beside the game assembly; missing art is a blank placeholder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        public TextAsset() : this(string.Empty) { }
        public TextAsset(string text) { m_Bytes = Encoding.UTF8.GetBytes(text ?? string.Empty); }
        internal TextAsset(byte[] bytes) { m_Bytes = bytes; }
        public string text { get { return Encoding.UTF8.GetString(m_Bytes); } }
        public byte[] bytes { get { return (byte[])m_Bytes.Clone(); } }
        public override string ToString() { return text; }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>();

        static string Root { get { return Path.Combine(AppContext.BaseDirectory, "Resources"); } }

        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }
        public static Object Load(string path, Type systemTypeInstance)
        {
            string key = systemTypeInstance.FullName + ":" + path;
            lock (s_Loaded)
            {
                if (s_Loaded.TryGetValue(key, out Object cached) && cached != null) return cached;
                Object asset = Find(path, systemTypeInstance);
                if (asset != null) s_Loaded[key] = asset;
                return asset;
            }
        }

        static Object Find(string path, Type type)
        {
            string name = Path.GetFileName(path);
            if (type.IsAssignableFrom(typeof(TextAsset)))
            {
                string dir = Path.Combine(Root, Path.GetDirectoryName(path) ?? string.Empty);
                string file = Directory.Exists(dir)
                    ? Directory.GetFiles(dir).Where(f => Path.GetFileNameWithoutExtension(f) == name && !f.EndsWith(".meta")).OrderBy(f => f).FirstOrDefault()
                    : null;
                if (file != null) return new TextAsset(File.ReadAllBytes(file)) { name = name };
                if (type == typeof(TextAsset) || type == typeof(Object)) return null;
            }
            if (type == typeof(GameObject)) return EngineLoop.CreatePrefab(name);
            if (!typeof(Object).IsAssignableFrom(type) || type.IsAbstract || typeof(Component).IsAssignableFrom(type)) return null;
            if (type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) return null;
            var placeholder = (Object)Activator.CreateInstance(type, true);
            placeholder.name = name;
            return placeholder;
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            // Here the only work is clearing this cache, and the returned operation is already
            // done. In Unity the unload runs asynchronously, so isDone starts out false.
            lock (s_Loaded) s_Loaded.Clear();
            var op = new AsyncOperation();
            op.Finish();
            return op;
        }
    }
}
