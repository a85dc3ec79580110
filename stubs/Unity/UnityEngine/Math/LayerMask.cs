// Stand-in for Unity's UnityEngine.LayerMask (a 32-bit layer mask and the project's layer names).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A 32-bit layer mask with name lookup; unlike Unity, where an undefined layer name gives -1,
    /// this stub gives each new name the next free layer, 8 to 31.
    /// </summary>
    [Serializable]
    public struct LayerMask
    {
        int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        // Unity's built-in layers; a name asked for that isn't known takes the next free user layer (8..31) and keeps it.
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        static readonly Dictionary<string, int> layers = new Dictionary<string, int>();
        static int nextUserLayer = 8;

        static LayerMask()
        {
            for (int i = 0; i < names.Length; i++)
                if (names[i] != null) layers[names[i]] = i;
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            lock (layers)
            {
                if (layers.TryGetValue(layerName, out int layer)) return layer;
                if (nextUserLayer > 31) return -1;
                layer = nextUserLayer++;
                layers[layerName] = layer;
                return layer;
            }
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            if (layerNames == null) return 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
