using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using VallaNex.Easing;

/// <summary>
/// Timed actions on game objects. Every call on the handler starts a new sequence, so two calls run
/// side by side; calls chained on the returned sequence run one after another. Sequences advance in
/// the handler's Update.
/// </summary>
public class ActionHandler : MonoBehaviour
{
    /// <summary>
    /// When set, one frame advances the actions by at most MaxClampedStep seconds, so a long frame
    /// does not skip an animation.
    /// </summary>
    public bool UseClampedTime;

    public const float MaxClampedStep = 0.05f;

    private readonly List<Sequence> sequences = new List<Sequence>();

    public Sequence Delay(float time) { return NewSequence().Delay(time); }

    public Sequence Func(GameObject go, Action<GameObject> func, object param = null, float time = 0f, EasingType easing = EasingType.LINEAR)
    {
        return NewSequence().Func(go, func, param, time, easing);
    }

    public Sequence Enable(GameObject go) { return NewSequence().Enable(go); }

    public Sequence Disable(GameObject go) { return NewSequence().Disable(go); }

    public Sequence FadeTo(GameObject go, float from, float to, float time, EasingType easing)
    {
        return NewSequence().FadeTo(go, from, to, time, easing);
    }

    public Sequence FadeTo(GameObject go, float to, float time, EasingType easing)
    {
        return NewSequence().FadeTo(go, to, time, easing);
    }

    public Sequence ScaleTo(GameObject go, Vector3 from, Vector3 to, float time, EasingType easing)
    {
        return NewSequence().ScaleTo(go, from, to, time, easing);
    }

    public Sequence MoveTo(GameObject go, Vector3 target, float targetTime, EasingType easing)
    {
        return NewSequence().MoveTo(go, target, targetTime, easing);
    }

    public Sequence JumpTo(GameObject go, Vector3 target, float height, float time, EasingType easing)
    {
        return NewSequence().JumpTo(go, target, height, time, easing);
    }

    public Sequence RollNumber(int from, int to, Action<int> onValue, float time, EasingType easing)
    {
        return NewSequence().RollNumber(from, to, onValue, time, easing);
    }

    /// <summary>Stops every running sequence where it is.</summary>
    public void ClearActions()
    {
        sequences.Clear();
    }

    private Sequence NewSequence()
    {
        var sequence = new Sequence();
        sequences.Add(sequence);
        return sequence;
    }

    void Update()
    {
        float dt = UseClampedTime ? Mathf.Min(Time.deltaTime, MaxClampedStep) : Time.deltaTime;
        // Callbacks may start or clear sequences, so this walks a copy.
        foreach (var sequence in sequences.ToArray())
        {
            if (sequences.Contains(sequence) && sequence.Step(dt))
            {
                sequences.Remove(sequence);
            }
        }
    }

    public static float Ease(EasingType easing, float t)
    {
        t = Mathf.Clamp01(t);
        switch (easing)
        {
            case EasingType.EASE_OUT: return 1f - (1f - t) * (1f - t);
            case EasingType.SINE_OUT: return Mathf.Sin(t * Mathf.PI * 0.5f);
            case EasingType.SINE_IN_OUT: return -(Mathf.Cos(Mathf.PI * t) - 1f) * 0.5f;
            default: return t;
        }
    }

    /// <summary>Alpha of a CanvasGroup, or else of a Graphic's colour.</summary>
    private static float GetAlpha(GameObject go)
    {
        var group = go.GetComponent<CanvasGroup>();
        if (group != null) return group.alpha;
        var graphic = go.GetComponent<Graphic>();
        return graphic != null ? graphic.color.a : 1f;
    }

    private static void SetAlpha(GameObject go, float alpha)
    {
        var group = go.GetComponent<CanvasGroup>();
        if (group != null)
        {
            group.alpha = alpha;
            return;
        }
        var graphic = go.GetComponent<Graphic>();
        if (graphic != null)
        {
            Color c = graphic.color;
            c.a = alpha;
            graphic.color = c;
        }
    }

    /// <summary>
    /// One step of a sequence: begin runs when it is reached, apply gets the eased progress each
    /// frame, end runs once its time is up.
    /// </summary>
    private class Act
    {
        public float duration;
        public EasingType easing;
        public Action begin;
        public Action<float> apply;
        public Action end;
        public float elapsed;
        public bool started;
    }

    /// <summary>Actions run one after another; each method appends and returns the sequence.</summary>
    public class Sequence
    {
        private readonly Queue<Act> steps = new Queue<Act>();

        private Sequence Add(float duration, EasingType easing, Action begin, Action<float> apply, Action end)
        {
            steps.Enqueue(new Act { duration = duration, easing = easing, begin = begin, apply = apply, end = end });
            return this;
        }

        public Sequence Delay(float time)
        {
            return Add(time, EasingType.LINEAR, null, null, null);
        }

        /// <summary>Waits time seconds, then calls func with go. param is the caller's data.</summary>
        public Sequence Func(GameObject go, Action<GameObject> func, object param = null, float time = 0f, EasingType easing = EasingType.LINEAR)
        {
            return Add(time, easing, null, null, () => func?.Invoke(go));
        }

        public Sequence Enable(GameObject go)
        {
            return Add(0f, EasingType.LINEAR, null, null, () => go.SetActive(true));
        }

        public Sequence Disable(GameObject go)
        {
            return Add(0f, EasingType.LINEAR, null, null, () => go.SetActive(false));
        }

        public Sequence FadeTo(GameObject go, float from, float to, float time, EasingType easing)
        {
            return Add(time, easing, null, t => SetAlpha(go, Mathf.LerpUnclamped(from, to, t)), null);
        }

        /// <summary>Fades from the alpha the object has when the step is reached.</summary>
        public Sequence FadeTo(GameObject go, float to, float time, EasingType easing)
        {
            float from = 1f;
            return Add(time, easing, () => from = GetAlpha(go), t => SetAlpha(go, Mathf.LerpUnclamped(from, to, t)), null);
        }

        public Sequence ScaleTo(GameObject go, Vector3 from, Vector3 to, float time, EasingType easing)
        {
            return Add(time, easing, null, t => go.transform.localScale = Vector3.LerpUnclamped(from, to, t), null);
        }

        /// <summary>Moves the local position from where it is when the step is reached.</summary>
        public Sequence MoveTo(GameObject go, Vector3 target, float targetTime, EasingType easing)
        {
            Vector3 from = Vector3.zero;
            return Add(targetTime, easing, () => from = go.transform.localPosition,
                t => go.transform.localPosition = Vector3.LerpUnclamped(from, target, t), null);
        }

        /// <summary>Moves the local position to target along an arc that rises height above the straight line.</summary>
        public Sequence JumpTo(GameObject go, Vector3 target, float height, float time, EasingType easing)
        {
            Vector3 from = Vector3.zero;
            return Add(time, easing, () => from = go.transform.localPosition,
                t => go.transform.localPosition = Vector3.LerpUnclamped(from, target, t) + Vector3.up * (height * 4f * t * (1f - t)), null);
        }

        /// <summary>Calls onValue with the eased count from from to to; the last call gets to.</summary>
        public Sequence RollNumber(int from, int to, Action<int> onValue, float time, EasingType easing)
        {
            return Add(time, easing, null, t => onValue(Mathf.RoundToInt(Mathf.LerpUnclamped(from, to, t))), null);
        }

        /// <summary>Advances by dt; returns true when every step has finished.</summary>
        internal bool Step(float dt)
        {
            while (steps.Count > 0)
            {
                Act step = steps.Peek();
                if (!step.started)
                {
                    step.started = true;
                    step.begin?.Invoke();
                }
                step.elapsed += dt;
                if (step.elapsed < step.duration)
                {
                    step.apply?.Invoke(Ease(step.easing, step.elapsed / step.duration));
                    return false;
                }
                dt = step.elapsed - step.duration;
                steps.Dequeue();
                step.apply?.Invoke(1f);
                step.end?.Invoke();
            }
            return true;
        }
    }
}
