// Stand-in for the Unity engine (UnityEngine.Camera, Light, TextMesh, ParticleSystem, Animator): state only, nothing is drawn or animated.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        // The first enabled camera tagged "MainCamera", or null.
        public static Camera main
        {
            get { return FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera")); }
        }

        public RenderTexture targetTexture { get; set; }

        // Draws nothing: there is no renderer behind the stand-in.
        public void Render() { }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    // Keeps the parameters it is given; there are no animation states to drive.
    public class Animator : Behaviour
    {
        readonly Dictionary<string, int> m_Integers = new Dictionary<string, int>();

        public void SetInteger(string name, int value) { m_Integers[name] = value; }
        public int GetInteger(string name) { return m_Integers.TryGetValue(name, out int v) ? v : 0; }
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = string.Empty;
        public Color color { get; set; } = Color.white;
    }

    // Counts the emitted particles until their lifetimes end; nothing moves or draws.
    public class ParticleSystem : Component
    {
        readonly List<float> m_DeathTimes = new List<float>();

        public int particleCount
        {
            get { m_DeathTimes.RemoveAll(t => t <= Time.time); return m_DeathTimes.Count; }
        }

        // A lifetime left unset falls back to the system's default, 5 s.
        public void Emit(EmitParams emitParams, int count)
        {
            float life = emitParams.startLifetime > 0f ? emitParams.startLifetime : 5f;
            for (int i = 0; i < count; i++) m_DeathTimes.Add(Time.time + life);
        }

        public struct Particle { }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Vector3 rotation3D { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
        }
    }
}
