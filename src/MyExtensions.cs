/*
 * Extension helpers, mostly over SimpleJson's JsonObject and JsonArray. The typed getters fall
 * back to a default for missing or null keys, and the array getters accept either a stored C#
 * array or a JsonArray. ParseFromJson uses reflection to fill public fields by name, and
 * ParseSharedJson feeds it from CloudPlayerPrefs. The object, array and typed-array getters write
 * an empty value back under a missing key, so a read can change the JsonObject. The rest are small
 * helpers for streams, UI alpha, shuffling, obscured lists, strings and arrays.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using SimpleJson;
using System;
using System.Reflection;
using System.Linq;
using CodeStage.AntiCheat.ObscuredTypes;
using System.IO;
using UnityEngine.UI;
using System.Text;
using UnityEngine.Events;

public static class MyExtensions
{
    /// <summary>
    /// Values are stringified with ToString, so a number 5 gives "5"; a null or empty result falls
    /// back to defaultVal.
    /// </summary>
    public static string GetString(this JsonObject obj, string key, string defaultVal = "")
    {
        string ret = defaultVal;
        if (obj.ContainsKey(key) && obj[key] != null)
        {
            string val = obj[key].ToString();
            if (!string.IsNullOrEmpty(val))
                ret = val;
        }
        return ret;
    }

    /// <summary>
    /// A missing key gives false; only a key present with a null value gives true.
    /// </summary>
    public static bool IsNull(this JsonObject obj, string key)
    {
        if (obj.ContainsKey(key) && obj[key] == null)
            return true;
        return false;
    }

    /// <summary>
    /// Convert.ToInt64 accepts any numeric value or numeric string. A double is rounded to nearest,
    /// with halves going to even, and a non-numeric string throws.
    /// </summary>
    public static long GetLong(this JsonObject obj, string key, long defaultVal = 0)
    {
        if (obj.ContainsKey(key) && obj[key] != null)
            return Convert.ToInt64(obj[key]);
        return defaultVal;
    }

    /// <summary>
    /// Works like GetLong, but values outside the int range throw OverflowException.
    /// </summary>
    public static int GetInt(this JsonObject obj, string key, int defaultVal = 0)
    {
        if (obj.ContainsKey(key) && obj[key] != null)
            return Convert.ToInt32(obj[key]);
        return defaultVal;
    }

    public static float GetFloat(this JsonObject obj, string key, float defaultVal = 0)
    {
        if (obj.ContainsKey(key) && obj[key] != null)
            return Convert.ToSingle(obj[key]);
        return defaultVal;
    }

    public static double GetDouble(this JsonObject obj, string key, double defaultVal = 0)
    {
        if (obj.ContainsKey(key) && obj[key] != null)
            return Convert.ToDouble(obj[key]);
        return defaultVal;
    }

    /// <summary>
    /// Has three outcomes. A null obj logs and returns a detached object. A value of another type
    /// logs and returns a detached empty object, so writes to it never reach obj. A missing or null
    /// key stores the new object in obj, so later writes to it do.
    /// </summary>
    public static JsonObject GetJson(this JsonObject obj, string key)
    {
        if (obj == null)
        {
            Debug.LogError("GetJson on null!!");
            return new JsonObject();
        }

        if (obj.ContainsKey(key) && obj[key] != null)
        {
            try
            {
                return (JsonObject)obj[key];
            }
            catch (Exception e)
            {
                var type = obj[key].GetType().Name;
                Debug.LogError(e.Message);
                Debug.LogError("'" + key + "' is type of: " + type);
                Debug.LogError(obj[key].ToString());
                return new JsonObject();
            }
        }

        JsonObject val = new JsonObject();
        obj[key] = val;
        return val;
    }

    /// <summary>
    /// Same outcomes as GetJson, without the null-obj check.
    /// </summary>
    public static JsonArray GetArray(this JsonObject obj, string key) 
    {
        if (obj.ContainsKey(key) && obj[key] != null)
        {
            try
            {
                return (JsonArray)obj[key];
            }
            catch (Exception e)
            {
                var type = obj[key].GetType().Name;
                Debug.LogError(e.Message);
                Debug.LogError("'" + key + "' is type of: " + type );
                Debug.LogError(obj[key].ToString());
                return new JsonArray();
            }
        }
        JsonArray val = new JsonArray();
        obj[key] = val;
        return val;
    }

    /// <summary>
    /// A direct cast, so a stored number or a string such as "true" throws InvalidCastException
    /// instead of falling back.
    /// </summary>
    public static bool GetBool(this JsonObject obj, string key, bool defaultValue = false)
    {
        if (obj.ContainsKey(key) && obj[key] != null)
            return (bool)obj[key];
        return defaultValue;
    }

    /// <summary>
    /// A stored T[] is returned as is; a JsonArray is converted element by element into a new array
    /// that is not stored back.
    /// </summary>
    public static T[] GetArray<T>(this JsonObject obj, string key) 
    {
        if (obj.ContainsKey(key))
        {
            var value = obj[key];
            if (value != null)
            {
                try
                {
                    return (T[])value;
                }
                catch (Exception e)
                {
                    var type = value.GetType().Name;
                    if (type == "JsonArray")
                    {
                        return GetArray(obj, key).GetArray<T>();
                    }
                    Debug.LogError(value.ToString());
                    Debug.LogError(e.Message);
                }
            }
        }
        // Reached for a missing key, a null value or a value that could not be converted; each
        // case replaces the entry with an empty array.
        T[] val = new T[0];
        obj[key] = val;
        return val;
    }

    /// <summary>
    /// Converts jsonarray to typed array.
    /// </summary>
    public static T[] GetArray<T>(this JsonArray arr) 
    {
        var items = new T[arr.Count];
        for (int i = 0; i < items.Length; i++)
        {
            // Elements of another type (JSON numbers are long or double) are converted to T.
            items[i] = arr[i] is T ? (T)arr[i] : (T)Convert.ChangeType(arr[i], typeof(T));
        }
        return items;
    }

    /// <summary>
    /// Same flow as GetArray&lt;T&gt; for int, with JsonArray elements converted through
    /// GetIntList.
    /// </summary>
    public static int[] GetIntArray(this JsonObject obj, string key)
    {
        if (obj.ContainsKey(key))
        {
            var value = obj[key];
            if (value != null)
            {
                try
                {
                    return (int[])value;
                }
                catch(Exception e)
                {
                    var type = value.GetType().Name;
                    if(type == "JsonArray") {
                        return GetIntList(GetArray(obj,key)).ToArray();
                    }
                    Debug.LogError(value.ToString());
                    Debug.LogError(e.Message);
                }
            }
        }
        int[] val = new int[0];
        obj[key] = val;
        return val;
    }

    /// <summary>
    /// Same flow for strings, with JsonArray elements converted through GetStringList.
    /// </summary>
    public static string[] GetStringArray(this JsonObject obj, string key)
    {
        if (obj.ContainsKey(key))
        {
            var value = obj[key];
            if (value != null)
            {
                try
                {
                    return (string[])value;
                }
                catch (Exception e)
                {
                    var type = value.GetType().Name;
                    if(type == "JsonArray") {
                        return GetStringList(GetArray(obj,key)).ToArray();
                    }
                    Debug.LogError(value.ToString());
                    Debug.LogError(e.Message);
                }
            }
        }
        string[] val = new string[0];
        obj[key] = val;
        return val;
    }

    /// <summary>
    /// Each element goes through Convert.ToInt32, so doubles are rounded and out-of-range numbers
    /// throw.
    /// </summary>
    public static List<int> GetIntList(this JsonArray arr)
    {
        List<int> list = new List<int>();
        foreach (var i in arr) {
            list.Add(Convert.ToInt32(i));
        }
        return list;
    }

    /// <summary>
    /// Values outside 0 to 255 throw OverflowException.
    /// </summary>
    public static List<byte> GetByteList(this JsonArray arr)
    {
        List<byte> list = new List<byte>();
        foreach (var i in arr) {
            list.Add(Convert.ToByte(i));
        }
        return list;
    }

    public static List<float> GetFloatList(this JsonArray arr)
    {
        List<float> list = new List<float>();
        foreach (var i in arr) {
            list.Add(Convert.ToSingle(i));
        }
        return list;
    }

    /// <summary>
    /// Convert.ToString turns a null element into an empty string.
    /// </summary>
    public static List<string> GetStringList(this JsonArray arr)
    {
        List<string> list = new List<string>();
        foreach (var i in arr) {
            list.Add(Convert.ToString(i));
        }
        return list;
    }

    /// <summary>
    /// Uses Equals on the stored object, so the types must match: a stored long 5 against an int 5
    /// gives false. A missing key gives false even when val is null.
    /// </summary>
    public static bool IsSameValue(this JsonObject obj, string key, object val)
    {
        bool ret = false;
        if (obj.ContainsKey(key))
        {
            if (obj[key] == null)
                ret = val == null;
            else
                ret = obj[key].Equals(val);
        }
        return ret;
    }

    /// <summary>
    /// Writes one tab-separated key and value per line; nested objects appear through their own
    /// ToString.
    /// </summary>
    public static string PrettyPrint(this JsonObject obj)
    {
        string ret = string.Empty;
        foreach (var key in obj.Keys)
        {
            object val = obj[key];
            ret += key + "\t" + ((val == null) ? "null" : val.ToString()) + "\n";
        }
        return ret;
    }

    /// <summary>
    /// Copies from the source's current position in 2048-byte chunks until Read returns 0, then
    /// returns the byte count. Neither stream is rewound or flushed.
    /// </summary>
    public static long CopyTo(this Stream source, Stream destination)
    {
        byte[] buffer = new byte[2048];
        int bytesRead;
        long totalBytesRead = 0;

        while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            destination.Write(buffer, 0, bytesRead);
            totalBytesRead += bytesRead;
        }
        return totalBytesRead;
    }

    /// <summary>
    /// Color is a struct, so a copy is changed and assigned back; setting image.color.a directly
    /// would not compile.
    /// </summary>
    public static void SetAlpha(this Image image, float alpha)
    {
        Color newColor = image.color;
        newColor.a = alpha;
        image.color = newColor;
    }

    public static void SetAlpha(this TMPro.TextMeshProUGUI text, float alpha)
    {
        Color newColor = text.color;
        newColor.a = alpha;
        text.color = newColor;
    }

    /// <summary>
    /// Fisher–Yates shuffle. UnityEngine.Random.Range with int arguments excludes the upper bound,
    /// so k runs over 0 to n and each slot from the end swaps with itself or an earlier one. It
    /// uses Unity's shared random state.
    /// </summary>
    public static void Shuffle<T>(this IList<T> list)
    {
        int n = list.Count;
        while (n > 1) {
            n--;
            int k = UnityEngine.Random.Range(0,n+1);
            T value = list[k];
            list[k] = list[n];
            list[n] = value;
        }
    }

    /// <summary>
    /// Sets public fields whose names match JSON keys. Int32, float, string, bool, long and double are read directly.
    /// </summary>
    public static void ParseFromJson(this object obj, JsonObject json)
    {
        List<string> jsonKeys = new List<string>(json.Keys);
        Type type = obj.GetType();
        // GetFields() with no flags returns public instance and static fields, so public statics
        // with matching names are set too.
        FieldInfo[] classFields = type.GetFields();
        foreach (FieldInfo field in classFields)
        {
            // Fields without a matching key keep their current value.
            if (jsonKeys.Contains(field.Name))
            {
                if (field.FieldType == typeof(Int32))
                    field.SetValue(obj, json.GetInt(field.Name));
                else if (field.FieldType == typeof(float))
                    field.SetValue(obj, json.GetFloat(field.Name));
                else if (field.FieldType == typeof(string))
                    field.SetValue(obj, json.GetString(field.Name));
                else if (field.FieldType == typeof(bool))
                    field.SetValue(obj, json.GetBool(field.Name));
                else if (field.FieldType == typeof(long))
                    field.SetValue(obj, json.GetLong(field.Name));
                else if (field.FieldType == typeof(double))
                    field.SetValue(obj, json.GetDouble(field.Name));
                else
                {
                    // Any other field type is treated as a nested object and parsed into the
                    // field's current value; a struct is parsed into a boxed copy, which is then
                    // stored back. An empty or non-object entry leaves the field unchanged, and so
                    // does a field holding null.
                    var subJson = json.GetJson(field.Name);
                    var subValue = field.GetValue(obj);
                    if (subJson != null && subJson.Keys.Count > 0 && subValue != null)
                    {
                        subValue.ParseFromJson(subJson);
                        if (field.FieldType.IsValueType)
                            field.SetValue(obj, subValue);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The key is the runtime type name plus keySuffix, so a Settings object with suffix "2" reads
    /// "Settings2". An empty result leaves the object untouched.
    /// </summary>
    public static void ParseSharedJson(this object obj, string keySuffix = "")
    {
        string key = obj.GetType().Name + keySuffix;
        JsonObject json = CloudPlayerPrefs.SharedInstance.GetJson(key);
        if (json.Keys.Count > 0)
            obj.ParseFromJson(json);
    }


    /// <summary>
    /// Each element passes through ObscuredInt's implicit conversion into a new list; the input
    /// list is unchanged.
    /// </summary>
    public static List<ObscuredInt> GetObscured(this List<int> input)
    {
        List<ObscuredInt> ret = new List<ObscuredInt>();
        for (int i = 0; i < input.Count; i++)
        {
            ret.Add(input[i]);
        }
        return ret;
    }

    public static List<ObscuredFloat> GetObscured(this List<float> input)
    {
        List<ObscuredFloat> ret = new List<ObscuredFloat>();
        for (int i = 0; i < input.Count; i++)
        {
            ret.Add(input[i]);
        }
        return ret;
    }

    public static List<ObscuredString> GetObscured(this List<string> input)
    {
        List<ObscuredString> ret = new List<ObscuredString>();
        for (int i = 0; i < input.Count; i++)
        {
            ret.Add(input[i]);
        }
        return ret;
    }

    /// <summary>
    /// 字符串是否包含多个字符串
    /// </summary>
    public static bool Contains(this string str, params string[] pieces)
    {
        // Returns true as soon as any piece is a substring, and false when there are no pieces.
        // Here str.Contains(item) binds to string's own instance method, not back to this
        // extension.
        foreach (var item in pieces)
        {  
            if (str.Contains(item))
                return true;
        }
        return false;
    }

    /// <summary>
    /// 数组扩展Contains方法
    /// </summary>
    public static bool Contains(this int[] arr, int val)
    {
        // Linear scan; an empty array gives false.
        foreach (var item in arr)
        {
            if (item == val)
                return true;
        }
        return false;
    }

    /// <summary>
    /// 数组扩展ToString方法
    /// </summary>
    public static string ToArrayString<T>(this T[] arr,string delimiter = ",")
    {
        // Example: {1, 2, 3} gives "1,2,3". A null array gives "NULL", an empty one gives an empty
        // string, and a null element throws NullReferenceException.
        string str = string.Empty;
        if (arr == null)
            str = "NULL";
        else
        {
            for (int i = 0; i < arr.Length; i++)
            {
                str += arr[i].ToString();
                if(i < arr.Length -1)
                    str += delimiter;
            }
        }
        return str;
    }

    /// <summary>
    /// 字符串扩展 ToJson转换方法
    /// </summary>
    public static JsonObject ToJson(this string str)
    {
        // A null string logs an error, but text that fails to parse returns an empty object
        // without logging, unlike ToJsonArray.
        if (str == null)
        {
            Debug.LogError("Cannot convert null to json!");
            return new JsonObject();
        }
        else
        {
            try
            {
                return SimpleJson.SimpleJson.DeserializeObject<JsonObject>(str);
            }
            catch (Exception)
            {
                return new JsonObject();
            }
        }
    }

    /// <summary>
    /// 字符串扩展 ToJsonarry转换方法
    /// </summary>
    public static JsonArray ToJsonArray(this string str)

    {
        if (str == null)
        {
            Debug.LogError("Cannot convert null to json!");
            return new JsonArray();
        }
        else
        {
            try
            {
                return SimpleJson.SimpleJson.DeserializeObject<JsonArray>(str);
            }
            catch (Exception e)
            {
                Debug.LogError("Could not convert to json: " + str);
                Debug.LogError(e.Message);
                return new JsonArray();
            }
        }
    }

    /// <summary>
    /// Makes a deep copy by serializing with ToString and parsing back, so the copy shares no
    /// nested objects with the original. Values come back as parsed JSON types, so a stored int[]
    /// returns as a JsonArray.
    /// </summary>
    public static JsonObject Clone(this JsonObject json)
    {
        return SimpleJson.SimpleJson.DeserializeObject<JsonObject>(json.ToString());
    }

    /// <summary>
    /// Keys and values are both stored as strings. When two keys have the same ToString text the
    /// later value wins, and a null value throws NullReferenceException.
    /// </summary>
    public static JsonObject ToJson<T>(this Dictionary<T, T> dict)
    {
        JsonObject ret = new JsonObject();
        foreach (KeyValuePair<T, T> entry in dict)
        {
            ret[entry.Key.ToString()] = entry.Value.ToString();
        }
        return ret;
    }

}
