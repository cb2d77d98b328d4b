// Stand-in for the Unity engine (UnityEngine.JsonUtility): public fields of [Serializable] classes, through System.Text.Json.
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions s_Options = MakeOptions(false);
        static readonly JsonSerializerOptions s_Pretty = MakeOptions(true);

        // Fields only (as Unity serializes), never properties; [NonSerialized] fields left out.
        static JsonSerializerOptions MakeOptions(bool indented)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(info =>
            {
                if (info.Kind != JsonTypeInfoKind.Object) return;
                for (int i = info.Properties.Count - 1; i >= 0; i--)
                    if (!(info.Properties[i].AttributeProvider is FieldInfo f) || f.IsDefined(typeof(NonSerializedAttribute), false))
                        info.Properties.RemoveAt(i);
            });
            // The default resolver lists only public fields, so private [SerializeField] fields
            // are never written or read here. Unity's JsonUtility serializes those fields too.
            return new JsonSerializerOptions { IncludeFields = true, WriteIndented = indented, TypeInfoResolver = resolver };
        }

        public static string ToJson(object obj) { return ToJson(obj, false); }
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return string.Empty;
            return JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? s_Pretty : s_Options);
        }
        public static T FromJson<T>(string json) { return (T)FromJson(json, typeof(T)); }
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            return JsonSerializer.Deserialize(json, type, s_Options);
        }
    }
}
