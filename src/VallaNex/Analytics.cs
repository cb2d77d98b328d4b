/*
 * Event writes each event to the Unity log as type, name and the data's text, or "{}" when data is
 * null.
 */
using SimpleJson;
using UnityEngine;

namespace VallaNex
{
    /// <summary>The game's own event log (connection errors, pings).</summary>
    public class Analytics : SingletonMono<Analytics>
    {
        public enum EventType
        {
            ERROR
        }

        public void Event(EventType type, string name, JsonObject data)
        {
            Debug.Log("Analytics " + type + " " + name + " " + (data != null ? data.ToString() : "{}"));
        }
    }
}
