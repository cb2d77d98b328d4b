using System;
using System.Collections.Generic;

/// <summary>
/// Named events with one object argument: listeners added under a name get every InvokeEvent of
/// that name, in the order they were added.
/// </summary>
public class EventDispatcher : Singleton<EventDispatcher>
{
    private readonly Dictionary<string, List<Action<object>>> listeners = new Dictionary<string, List<Action<object>>>();

    public void AddEventListener(string eventName, Action<object> listener)
    {
        if (!listeners.TryGetValue(eventName, out var list))
        {
            list = new List<Action<object>>();
            listeners[eventName] = list;
        }
        list.Add(listener);
    }

    public void RemoveEventListener(string eventName, Action<object> listener)
    {
        if (listeners.TryGetValue(eventName, out var list))
        {
            list.Remove(listener);
        }
    }

    public void InvokeEvent(string eventName, object param)
    {
        if (listeners.TryGetValue(eventName, out var list))
        {
            foreach (var listener in list.ToArray())
            {
                listener(param);
            }
        }
    }
}
