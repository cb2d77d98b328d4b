/*
 * Static helpers shared across the game. They cover raw byte conversion for strings, floats and
 * little-endian integers, and a wall-clock millisecond timestamp that advances with Unity's
 * realtime clock. Also here are race-time formatting, wraparound movement on the 0 to 1 range,
 * gzip compression, rich-text clan tags, collection checks and scene-name tests against the names
 * in Singleton. The timestamp methods share one cached starting point, and HumanTime reuses one
 * StringBuilder; every other method stands alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Unity.IO.Compression;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Utils
{
    /// <summary>
    /// Wall-clock milliseconds and realtimeSinceStartup, taken together on the first
    /// TimestampMillis call; zero means they are not yet taken.
    /// </summary>
    private static long firstTimestamp = 0;
    private static float firstTimestampFloat = 0;
    
    /// <summary>
    /// Copies the UTF-16 code units byte for byte in the machine's byte order, two bytes per char,
    /// with no text encoding applied.
    /// </summary>
    public static byte[] StringToBytes(string str)
    {
       
        byte[] bytes = new byte[str.Length * sizeof(char)];
        System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
        
        return bytes;
    }

    /// <summary>
    /// Reverse of StringToBytes; the byte count must be even for BlockCopy to fit the char array.
    /// </summary>
    public static string BytesToString(byte[] bytes)
    {
        char[] chars = new char[bytes.Length/ sizeof(char)];
        System.Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
        return new string(chars);
    }

    public static byte[] ToBytes(List<float> floatList)
    {
        return ToBytes(floatList.ToArray());
    }
    
    public static byte[] ToBytes(float[] arr)
    {
        byte[] bytes = new byte[arr.Length * sizeof(float)];
        System.Buffer.BlockCopy(arr, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>
    /// The byte count should be a multiple of four; floats come out in the machine's byte order.
    /// </summary>
    public static float[] FromBytes(byte[] bytes)
    {
        float[] floats = new float[bytes.Length / sizeof(float)];
        System.Buffer.BlockCopy(bytes, 0, floats, 0, bytes.Length);
        return floats;
    }

    /// <summary>
    /// Little-endian split, low byte first: 0x1234 gives 0x34 and 0x12.
    /// </summary>
    public static void ShortToBytes(short val, out byte byte1, out byte byte2)
    {
        byte1 = (byte)(val & 0xFF);
        byte2 = (byte)(val >> 8);
    }
    
    /// <summary>
    /// Little-endian: each shift pair isolates one byte, so 0x01020304 gives {4, 3, 2, 1}.
    /// </summary>
    public static byte[] IntToBytes(int val)
    {
        byte[] bytes = new byte[4];
        bytes[0] = (byte) (val << 24 >> 24);
        bytes[1] = (byte) (val << 16 >> 24);
        bytes[2] = (byte) (val << 8 >> 24);
        bytes[3] = (byte) (val >> 24);
        return bytes;
    }

    /// <summary>
    /// Reads four little-endian bytes at offset and advances offset by four, so repeated calls walk
    /// through a buffer.
    /// </summary>
    public static int BytesToInt(byte[] bytes, ref int offset)
    {
        int result = (bytes[offset+3] << 24) | (bytes[offset+2] << 16) | (bytes[offset+1] << 8) | (bytes[offset]);
        offset += 4;
        return result;
    }

    /// <summary>
    /// Reads two little-endian bytes at offset and advances offset by two.
    /// </summary>
    public static short BytesToShort(byte[] bytes, ref int offset)
    {
        short result = (short) ((bytes[offset+1] << 8) + bytes[offset]);
        offset += 2;
        return result;
    }

    public static TimeSpan TimestampSpan()
    {
        return DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
    }

    /// <summary>
    /// The first call anchors to the system clock. Later calls add the time elapsed on
    /// realtimeSinceStartup, so the result does not follow later changes to the system clock.
    /// </summary>
    public static long TimestampMillis()
    {
        if (firstTimestamp == 0)
        {
            firstTimestampFloat = Time.realtimeSinceStartup;
            firstTimestamp = (long)TimestampSpan().TotalMilliseconds;
        }
        
        return firstTimestamp + (int)((Time.realtimeSinceStartup - firstTimestampFloat) * 1000);
    }

    /// <summary>
    /// Whole seconds, truncated from TimestampMillis.
    /// </summary>
    public static long Timestamp()
    {
        return TimestampMillis() / 1000;
    }
    
    public static int TimestampInt()
    {
        return (int)Timestamp();
    }

    public static string MD5(string input)
    {
        return MD5Helper.MD5.GetMd5String(input);
    }

    /// <summary>
    /// Children are collected first so the destroys do not change the transform while it is being
    /// enumerated.
    /// </summary>
    public static void RemoveChildren(Transform parent)
    {
        List<Transform> toDelete = new List<Transform>();
        foreach (Transform child in parent)
        {
            toDelete.Add(child);
        }

        foreach (Transform child in toDelete)
        {
            UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// Builds the result by concatenation, with one character per position drawn from the set by
    /// UnityEngine.Random.
    /// </summary>
    public static string GetRandomString(int len)
    {
        string randomString = string.Empty;
        const string characters = "abcdefghijklmnopqrstuvwxyzo0123456789QWERTYUIOPASDFGHJKLZXCCVBMN";
        for (int i = 0; i < len; i++)
        {
            randomString += characters[UnityEngine.Random.Range(0, characters.Length)];
        }
        return randomString;
    }

    /// <summary>
    /// Reused by every HumanTime call and cleared at the start of each.
    /// </summary>
    static StringBuilder humanTimeStr = new StringBuilder(32);
    
    /// <summary>
    /// Formats as [HH:]MM:SS[.hh], showing hundredths rather than thousandths: 75.7 seconds gives
    /// 01:15.70, and 3725.5 gives 01:02:05.50. Values outside TimeSpan's range give "-".
    /// </summary>
    public static string HumanTime(float secs, bool showMilliseconds, bool showZeroHours = false)
    {
        if (secs > TimeSpan.MinValue.TotalSeconds && secs < TimeSpan.MaxValue.TotalSeconds)
        {
            // Rounded to the nearest millisecond as FromSeconds does on Unity's Mono runtime (0.7f gives 700 ms, not 699).
            TimeSpan t = TimeSpan.FromMilliseconds(Math.Round(secs * 1000.0, MidpointRounding.AwayFromZero));
            humanTimeStr.Length = 0;
            int hours = (int)t.TotalHours;
            if (hours > 0 || showZeroHours)
            {
                if (hours < 10) humanTimeStr.Append('0');
                humanTimeStr.Append(hours);
                humanTimeStr.Append(':');
            }

            if (t.Minutes < 10) humanTimeStr.Append('0');
            humanTimeStr.Append(t.Minutes);
            humanTimeStr.Append(':');

            if (t.Seconds < 10) humanTimeStr.Append('0');
            humanTimeStr.Append(t.Seconds);

            if (showMilliseconds)
            {
                humanTimeStr.Append('.');
                string str = t.Milliseconds.ToString();
                // Two digits of the millisecond value are kept, truncating: 45 ms gives 04, 7 ms
                // gives 00, and 123 ms gives 12.
                if (t.Milliseconds < 100)
                {
                    humanTimeStr.Append('0');
                    if (t.Milliseconds < 10)
                        humanTimeStr.Append('0');
                    else
                        humanTimeStr.Append(str[0]);
                }
                else
                {
                    humanTimeStr.Append(str[0]);
                    humanTimeStr.Append(str[1]);
                }
            }

            return humanTimeStr.ToString();
        }

        return "-";
    }

    public static string ToStringFast(float val)
    {
        return string.Empty;
    }

    public static string ToStringFast(double val)
    {
        return string.Empty;
    }

    /// <summary>
    /// Only 1, 2 and 3 get their own suffix; every other value, including 11 to 13 and 21, gets th.
    /// </summary>
    public static string PositionSuffix(int position)
    {
        String suffix = "th";
        if (position == 1)
        {
            suffix = "st";
        }
        else if (position == 2)
        {
            suffix = "nd";
        }
        else if (position == 3)
        {
            suffix = "rd";
        }
        return suffix;
    }

    /// <summary>
    /// Interpolates on a circle of circumference 1. When the gap exceeds half, the target is
    /// shifted by one so the shorter way round is taken, and the result is wrapped back. From 0.9
    /// toward 0.1 with delta 0.75, the target becomes 1.1 and the lerp gives 1.05, which wraps to
    /// 0.05.
    /// </summary>
    public static float LerpAround01(float from, float target, float delta)
    {
        if (Mathf.Abs(target - from) > 0.5f)
        {
            if (target < from)
            {
                target += 1;
            }
            else
            {
                target -= 1;
            }
        }

        from = Mathf.Lerp(from, target, delta);

        if (from > 1.0f)
        {
            from -= 1;
        }

        if (from < 0)
        {
            from += 1;
        }

        return from;
    }

    /// <summary>
    /// Same wraparound as LerpAround01, but the value moves at most delta per call.
    /// </summary>
    public static float MoveTowardsAround01(float from, float target, float delta)
    {
        if (Mathf.Abs(target - from) > 0.5f)
        {
            if (target < from)
            {
                target += 1;
            }
            else
            {
                target -= 1;
            }
        }

        from = Mathf.MoveTowards(from, target, delta);

        if (from > 1.0f)
        {
            from -= 1;
        }

        if (from < 0)
        {
            from += 1;
        }

        return from;
    }

    /// <summary>
    /// Disposing the gzip stream before reading flushes its trailer into the memory stream, so
    /// ToArray returns the complete output.
    /// </summary>
    public static byte[] CompressGzip(byte[] data)
    {
        using (var compressedStream = new MemoryStream())
        using (var zipStream = new GZipStream(compressedStream, CompressionMode.Compress))
        {
            zipStream.Write(data, 0, data.Length);
            zipStream.Dispose();
            return compressedStream.ToArray();
        }
    }

    public static byte[] DeCompressGzip(byte[] data)
    {
        using (var compressedStream = new MemoryStream(data))
        using (var zipStream = new GZipStream(compressedStream, CompressionMode.Decompress))
        using (var resultStream = new MemoryStream())
        {
            MyExtensions.CopyTo(zipStream, resultStream);
            return resultStream.ToArray();
        }
    }

    /// <summary>
    /// Wraps the tag in green Unity rich-text brackets; an empty or null tag gives an empty prefix.
    /// </summary>
    public static string GetTag(string tag)
    {
        if (!string.IsNullOrEmpty(tag))
        {
            return "<color=#00FF00FF>[" + tag + "]</color> ";
        }
        return string.Empty;
    }

    public static string UsernameWithClanTag(string username, string tag)
    {
        return GetTag(tag) + username;
    }

    /// <summary>
    /// Null elements print as null, and an empty array gives an empty string.
    /// </summary>
    public static string GetStringList(object[] arr)
    {
        if (arr.Length > 0)
        {
            string[] strArr = new string[arr.Length];
            for (int i = 0; i < strArr.Length; i++)
            {
                strArr[i] = arr[i] != null ? arr[i].ToString() : "null";
            }
            return String.Join(", ", strArr);
        }
        
        return String.Empty;
    }

    public static string[] GetStringArray(byte[] bytes)
    {
        string[] strArr = new string[bytes.Length];
        for (int i = 0; i < bytes.Length; i++)
        {
            strArr[i] = bytes[i].ToString();
        }

        return strArr;
    }

    /// <summary>
    /// Both arrays must be non-null; elements are compared in order using arr1's Equals.
    /// </summary>
    public static bool CompareArrays<T>(T[] arr1, T[] arr2)
    {
        if (arr1.Length != arr2.Length)
        {
            return false;
        }
        
        for (int i = 0; i < arr1.Length; i++)
        {
            if (!arr1[i].Equals(arr2[i]))
                return false;
        }

        return true;
    }

    public static bool ArrayIsNullOrEmpty<T>(T[] arr)
    {
        return arr != null ? arr.Length == 0 : true;
    }
    
    public static bool ListIsNullOrEmpty<T>(List<T> list)
    {
        return list != null ? list.Count == 0 : true;
    }

    public static int ListCounts<T>(List<T> list)
    {
        return list != null ? list.Count : 0;
    }

    /// <summary>
    /// The separator goes only between elements, and an empty array gives an empty string.
    /// </summary>
    public static string Join<T>(T[] arr, string join = ",")
    {
        string result = string.Empty;
        for (int i = 0; i < arr.Length; i++)
        {
            result += arr[i].ToString();
            if (i < arr.Length - 1)
            {
                result += join;
            }
        }
        return result;
    }

    /// <summary>
    /// A null name falls back to the active scene's name, here and in the two checks below.
    /// </summary>
    public static bool IsMainMenu(string sceneName = null)
    {
        string name = sceneName != null ? sceneName : SceneManager.GetActiveScene().name;
        return name == Singleton.mainmenuScene;
    }
    
    public static bool IsSplashScreen(string sceneName = null)
    {
        string name = sceneName != null ? sceneName : SceneManager.GetActiveScene().name;
        return name == Singleton.splashScene;
    }
    
    public static bool IsInitMenu(string sceneName = null)
    {
        string name = sceneName != null ? sceneName : SceneManager.GetActiveScene().name;
        return name == Singleton.initScene;
    }

    /// <summary>
    /// True for any scene that is not one of the three named in Singleton.
    /// </summary>
    public static bool IsGameScene(string sceneName = null)
    {
        return !IsMainMenu(sceneName) && !IsSplashScreen(sceneName) && !IsInitMenu(sceneName);
    }

    /// <summary>
    /// Drops the first two non-empty segments: segments scheme:, host, a and b give /a/b. Repeated
    /// slashes collapse because empty entries are removed.
    /// </summary>
    public static string GetUrlPath(string url)
    {
        var parts = url.Split(new []{ '/' }, StringSplitOptions.RemoveEmptyEntries);
        string path = string.Empty;
        for (int i = 2; i < parts.Length; i++)
        {
            path += "/" + parts[i];
        }

        return path;
    }

    public static Dictionary<string, GameObject> CollectAllGameObjects(GameObject rootGameObject)
    {
        var objects = new Dictionary<string, GameObject>();
        CollectAllGameObject(objects, rootGameObject);
        return objects;
    }
    
    /// <summary>
    /// Walks depth-first, parent before children; when names repeat, the object visited later
    /// overwrites the earlier one.
    /// </summary>
    private static void CollectAllGameObject(Dictionary<string, GameObject> objectMap, GameObject gameObject)
    { 
        if (objectMap.ContainsKey(gameObject.name))
        {
            objectMap[gameObject.name] = gameObject;
        }
        else
        {
            objectMap.Add(gameObject.name, gameObject);   
        }

        for (int i = 0; i < gameObject.transform.childCount; i++)
        {
            
            CollectAllGameObject(objectMap, gameObject.transform.GetChild(i).gameObject);
        }
    }

}
