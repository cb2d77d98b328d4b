// Stand-in for the Unity engine (UnityEngine.Shader, Material, Texture, RenderTexture, Sprite): named state, no GPU.
using System;
using System.Collections.Immutable;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        Shader() { }

        // Any name gives a shader of that name: there are no shader assets to miss.
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        // Replaced on each write, never changed in place, so copies (new Material / Instantiate) stay independent.
        ImmutableDictionary<string, object> m_Properties = ImmutableDictionary<string, object>.Empty;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            m_Properties = source.m_Properties;
        }

        public Shader shader { get; set; }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture
        {
            get { return m_Properties.TryGetValue("_MainTex", out object v) ? v as Texture : null; }
            set { m_Properties = m_Properties.SetItem("_MainTex", value); }
        }

        public void SetColor(string name, Color value) { m_Properties = m_Properties.SetItem(name, value); }
        public Color GetColor(string name) { return m_Properties.TryGetValue(name, out object v) && v is Color c ? c : default(Color); }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public int antiAliasing { get; set; } = 1;

        // There is no GPU memory behind it to free.
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        internal Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }
}
