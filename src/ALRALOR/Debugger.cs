/*
 * Sends the game's log text to Unity's Debug log. Log passes a line through unchanged, and the
 * colour variants wrap the text in rich-text colour tags. The asserts log an error only when their
 * condition is false, so execution carries on.
 */
using UnityEngine;

namespace ALRALOR
{
    /// <summary>
    /// The game's log front: plain and coloured lines go to Debug.Log; asserts log and never throw.
    /// </summary>
    public static class Debugger
    {
        public static void Log(string msg)
        {
            Debug.Log(msg);
        }

        public static void LogFormatColor(string color, string format, params object[] args)
        {
            // With no args the format is logged as given, so braces in it need no escaping.
            string text = (args == null || args.Length == 0) ? format : string.Format(format, args);
            Debug.Log("<color=" + color + ">" + text + "</color>");
        }

        public static void Assert(bool condition, string msg)
        {
            if (!condition)
            {
                Debug.LogError("Assert failed: " + msg);
            }
        }

        public static void AssertColor(bool condition, string color, string msg)
        {
            if (!condition)
            {
                Debug.LogError("<color=" + color + ">Assert failed: " + msg + "</color>");
            }
        }
    }
}
