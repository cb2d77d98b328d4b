// Stand-in for the Unity engine (coroutines, yield instructions, Invoke timers), driven by EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal string m_MethodName;
        internal bool m_Done;
        internal Coroutines.Wait m_Wait;
        internal double m_Until;
        internal Func<bool> m_Condition;
        internal Coroutine m_Child;
        internal int m_LastStep;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_Until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0) m_Until = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_Until;
                if (!wait) m_Until = -1;
                return wait;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting { get { return !m_Predicate(); } }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting { get { return m_Predicate(); } }
    }

    // The scheduler behind StartCoroutine and Invoke.
    static class Coroutines
    {
        internal enum Wait { Frame, Seconds, Condition, Child, EndOfFrame, FixedUpdate }

        sealed class InvokeEntry { public MonoBehaviour owner; public string method; public double due; public float rate; }

        static readonly List<Coroutine> s_Running = new List<Coroutine>();
        static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_Owner = owner, m_Routine = routine };
            s_Running.Add(co);
            Advance(co);
            return co;
        }

        static void Advance(Coroutine co)
        {
            while (true)
            {
                object current;
                try
                {
                    if (!co.m_Routine.MoveNext()) { Finish(co); return; }
                    current = co.m_Routine.Current;
                }
                catch (Exception e) { Debug.LogException(e, co.m_Owner); Finish(co); return; }
                if (co.m_Done) return;
                co.m_LastStep = EngineLoop.s_Step;
                co.m_Condition = null;
                co.m_Child = null;
                switch (current)
                {
                    case WaitForSeconds w: co.m_Wait = Wait.Seconds; co.m_Until = Time.s_InFixedStep ? Time.s_FixedTime + w.m_Seconds : Time.s_Time + w.m_Seconds; return;
                    // EngineLoop.Step resumes this wait right after LateUpdate. This stub renders
                    // nothing, so unlike Unity there is no camera or GUI rendering before the
                    // coroutine continues.
                    case WaitForEndOfFrame _: co.m_Wait = Wait.EndOfFrame; return;
                    case WaitForFixedUpdate _: co.m_Wait = Wait.FixedUpdate; return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        co.m_Wait = Wait.Condition; co.m_Condition = () => op.isDone; return;
                    case Coroutine c:
                        if (c.m_Done) continue;
                        co.m_Wait = Wait.Child; co.m_Child = c; return;
                    case IEnumerator e:
                        Coroutine child = Start(co.m_Owner, e);
                        if (child.m_Done) continue;
                        co.m_Wait = Wait.Child; co.m_Child = child; return;
                    default: co.m_Wait = Wait.Frame; return;
                }
            }
        }

        static void Finish(Coroutine co)
        {
            if (co.m_Done) return;
            co.m_Done = true;
            s_Running.Remove(co);
            foreach (Coroutine parent in s_Running.ToArray())
                if (parent.m_Wait == Wait.Child && parent.m_Child == co && !parent.m_Done) Advance(parent);
        }

        static bool OwnerGone(Coroutine co)
        {
            return co.m_Owner.m_Destroyed || co.m_Owner.m_GameObject == null || !co.m_Owner.m_GameObject.activeInHierarchy;
        }

        // Resumes the coroutines waiting at this point of the frame.
        internal static void Resume(Wait point)
        {
            foreach (Coroutine co in s_Running.ToArray())
            {
                if (co.m_Done) continue;
                if (OwnerGone(co)) { co.m_Done = true; s_Running.Remove(co); continue; }
                bool go;
                switch (co.m_Wait)
                {
                    case Wait.Frame: go = point == Wait.Frame && co.m_LastStep < EngineLoop.s_Step; break;
                    case Wait.Seconds: go = point == Wait.Frame && co.m_LastStep < EngineLoop.s_Step && Time.s_Time >= co.m_Until - 1e-6; break;
                    case Wait.Condition: go = point == Wait.Frame && co.m_LastStep < EngineLoop.s_Step && SafeCheck(co); break;
                    case Wait.EndOfFrame: go = point == Wait.EndOfFrame; break;
                    case Wait.FixedUpdate: go = point == Wait.FixedUpdate; break;
                    default: go = false; break;
                }
                if (go) Advance(co);
            }
        }

        static bool SafeCheck(Coroutine co)
        {
            try { return co.m_Condition(); }
            catch (Exception e) { Debug.LogException(e, co.m_Owner); return false; }
        }

        internal static void Stop(MonoBehaviour owner, Func<Coroutine, bool> match)
        {
            foreach (Coroutine co in s_Running.ToArray())
                if (co.m_Owner == (object)owner && match(co)) { co.m_Done = true; s_Running.Remove(co); }
        }
        internal static void StopAll(MonoBehaviour owner) { Stop(owner, c => true); }

        // ---- Invoke ----
        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float rate)
        {
            s_Invokes.Add(new InvokeEntry { owner = owner, method = method, due = Time.s_Time + time, rate = rate });
        }
        internal static void CancelInvoke(MonoBehaviour owner, string method)
        {
            s_Invokes.RemoveAll(e => e.owner == (object)owner && (method == null || e.method == method));
        }
        internal static bool IsInvoking(MonoBehaviour owner, string method)
        {
            return s_Invokes.Exists(e => e.owner == (object)owner && (method == null || e.method == method));
        }
        internal static void RunInvokes()
        {
            foreach (InvokeEntry e in s_Invokes.ToArray())
            {
                if (!s_Invokes.Contains(e) || e.due > Time.s_Time + 1e-6) continue;
                if (e.owner.m_Destroyed) { s_Invokes.Remove(e); continue; }
                if (e.rate > 0f) e.due += e.rate; else s_Invokes.Remove(e);
                MethodInfo m = Messages.Find(e.owner.GetType(), e.method, 0);
                if (m == null) { Debug.LogError("Trying to Invoke method: " + e.owner.GetType().Name + "." + e.method + " couldn't be called."); continue; }
                Messages.Send(e.owner, e.method, null, false);
            }
        }

        internal static void Clear() { s_Running.Clear(); s_Invokes.Clear(); }
    }
}
