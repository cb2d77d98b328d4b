// Stand-in for Unity's math types (UnityEngine.LayerMask): a 32-bit layer mask and a static layer-name table.
using System;

namespace UnityEngine
{
    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI",
            "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };

        int m_Mask;

        public int value { get { return m_Mask; } set { m_Mask = value; } }

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { LayerMask m; m.m_Mask = intVal; return m; }

        /// <summary>Stand-in only: names a layer (0-31), as the project's tag manager would. An empty name clears it.</summary>
        public static void SetLayerName(int layer, string layerName)
        {
            if (layer < 0 || layer >= names.Length) throw new ArgumentOutOfRangeException("layer");
            names[layer] = layerName ?? "";
        }

        public static string LayerToName(int layer)
        {
            if (layer < 0 || layer >= names.Length) return "";
            return names[layer];
        }

        /// <summary>The layer's index, or -1 when no layer has that name.</summary>
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return Array.IndexOf(names, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException("layerNames");
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
