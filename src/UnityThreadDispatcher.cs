using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs actions queued from worker threads on the main thread, in order, during Update. The
/// component must exist (a scene object or SingletonMono.Instance taken on the main thread).
/// </summary>
public class UnityThreadDispatcher : SingletonMono<UnityThreadDispatcher>
{
    private static readonly Queue<Action> queue = new Queue<Action>();

    public static void RunOnMainThread(Action action)
    {
        lock (queue)
        {
            queue.Enqueue(action);
        }
    }

    void Update()
    {
        while (true)
        {
            Action action;
            lock (queue)
            {
                if (queue.Count == 0)
                {
                    return;
                }
                action = queue.Dequeue();
            }
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
