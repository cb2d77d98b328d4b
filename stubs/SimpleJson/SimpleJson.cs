// Stand-in for the SimpleJson library (SimpleJson.JsonObject, JsonArray, SimpleJson.SimpleJson): parsing through System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace SimpleJson
{
    /// <summary>A JSON object: string keys in insertion order. ToString gives compact JSON.</summary>
    public class JsonObject : IDictionary<string, object>
    {
        readonly OrderedDictionary<string, object> _members = new OrderedDictionary<string, object>();

        public object this[string key]
        {
            get { return _members[key]; }
            set { _members[key] = value; }
        }

        public ICollection<string> Keys { get { return _members.Keys; } }
        public ICollection<object> Values { get { return _members.Values; } }
        public int Count { get { return _members.Count; } }
        public bool IsReadOnly { get { return false; } }

        public void Add(string key, object value) { _members.Add(key, value); }
        public bool ContainsKey(string key) { return _members.ContainsKey(key); }
        public bool Remove(string key) { return _members.Remove(key); }
        public bool TryGetValue(string key, out object value) { return _members.TryGetValue(key, out value); }
        public void Clear() { _members.Clear(); }

        public void Add(KeyValuePair<string, object> item) { _members.Add(item.Key, item.Value); }
        public bool Contains(KeyValuePair<string, object> item) { return ((ICollection<KeyValuePair<string, object>>)_members).Contains(item); }
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) { ((ICollection<KeyValuePair<string, object>>)_members).CopyTo(array, arrayIndex); }
        public bool Remove(KeyValuePair<string, object> item) { return ((ICollection<KeyValuePair<string, object>>)_members).Remove(item); }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { return _members.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public override string ToString() { return SimpleJson.SerializeObject(this); }
    }

    /// <summary>A JSON array. ToString gives compact JSON.</summary>
    public class JsonArray : List<object>
    {
        public override string ToString() { return SimpleJson.SerializeObject(this); }
    }

    public static class SimpleJson
    {
        /// <summary>
        /// Parses JSON text into JsonObject, JsonArray, string, long (whole numbers), double, bool or null.
        /// Invalid text throws.
        /// </summary>
        public static object DeserializeObject(string json)
        {
            // Invalid text throws System.Text.Json's JsonException here, whereas SimpleJson throws
            // a SerializationException.
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                return FromElement(doc.RootElement);
            }
        }

        /// <summary>Parses and casts the result to T (JsonObject or JsonArray for the callers).</summary>
        public static T DeserializeObject<T>(string json)
        {
            // This only casts the parsed result, so any T other than the type the JSON parses to
            // throws InvalidCastException, whereas SimpleJson maps the JSON onto the fields and
            // properties of T.
            return (T)DeserializeObject(json);
        }

        static object FromElement(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    JsonObject obj = new JsonObject();
                    foreach (JsonProperty p in e.EnumerateObject())
                        obj[p.Name] = FromElement(p.Value);
                    return obj;
                case JsonValueKind.Array:
                    JsonArray arr = new JsonArray();
                    foreach (JsonElement item in e.EnumerateArray())
                        arr.Add(FromElement(item));
                    return arr;
                case JsonValueKind.String:
                    return e.GetString();
                case JsonValueKind.Number:
                    string raw = e.GetRawText();
                    long l;
                    if (raw.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && e.TryGetInt64(out l))
                        return l;
                    return e.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Compact JSON of dictionaries, lists and arrays, strings, numbers (invariant culture), bools, null;
        /// enums as numbers; any other object by its public fields and properties.
        /// </summary>
        public static string SerializeObject(object json)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, json);
            return sb.ToString();
        }

        static void Write(StringBuilder sb, object value)
        {
            if (value == null) { sb.Append("null"); return; }
            switch (value)
            {
                case string s: WriteString(sb, s); return;
                case char c: WriteString(sb, c.ToString()); return;
                case bool b: sb.Append(b ? "true" : "false"); return;
                case Enum en: sb.Append(Convert.ToInt64(en, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return;
                case float f: sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); return;
                case double d: sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); return;
                case decimal m: sb.Append(m.ToString(CultureInfo.InvariantCulture)); return;
                case sbyte: case byte: case short: case ushort: case int: case uint: case long: case ulong:
                    sb.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture)); return;
                case IDictionary<string, object> dict:
                    WriteObject(sb, dict); return;
                case IDictionary dict2:
                    sb.Append('{');
                    bool firstKey = true;
                    foreach (DictionaryEntry entry in dict2)
                    {
                        if (!firstKey) sb.Append(',');
                        firstKey = false;
                        WriteString(sb, Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
                        sb.Append(':');
                        Write(sb, entry.Value);
                    }
                    sb.Append('}');
                    return;
                case IEnumerable list:
                    sb.Append('[');
                    bool firstItem = true;
                    foreach (object item in list)
                    {
                        if (!firstItem) sb.Append(',');
                        firstItem = false;
                        Write(sb, item);
                    }
                    sb.Append(']');
                    return;
            }
            Dictionary<string, object> members = new Dictionary<string, object>();
            foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                members[field.Name] = field.GetValue(value);
            foreach (PropertyInfo prop in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (prop.CanRead && prop.GetIndexParameters().Length == 0)
                    members[prop.Name] = prop.GetValue(value);
            WriteObject(sb, members);
        }

        static void WriteObject(StringBuilder sb, IEnumerable<KeyValuePair<string, object>> members)
        {
            sb.Append('{');
            bool first = true;
            foreach (KeyValuePair<string, object> kv in members)
            {
                if (!first) sb.Append(',');
                first = false;
                WriteString(sb, kv.Key);
                sb.Append(':');
                Write(sb, kv.Value);
            }
            sb.Append('}');
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
