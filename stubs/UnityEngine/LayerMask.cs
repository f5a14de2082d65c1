// Stand-in for the Unity engine type UnityEngine.LayerMask, written for this build: a bit mask over 32 named layers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        // The project's layer table; Unity's built-in names sit at 0..5 and the rest start empty.
        private static readonly string[] s_LayerNames = CreateDefaultNames();

        [SerializeField] private int m_Mask;

        private static string[] CreateDefaultNames()
        {
            string[] names = new string[32];
            for (int i = 0; i < names.Length; i++) names[i] = "";
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            return names;
        }

        public int value { get { return m_Mask; } set { m_Mask = value; } }

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask mask = default(LayerMask);
            mask.m_Mask = intVal;
            return mask;
        }

        // Names a layer (0..31) in the table; an empty or null name clears it. For the start and the tests.
        public static void SetLayerName(int layer, string layerName)
        {
            if (layer < 0 || layer >= 32) throw new ArgumentOutOfRangeException(nameof(layer), "Layer numbers run from 0 to 31.");
            lock (s_LayerNames)
            {
                s_LayerNames[layer] = layerName ?? "";
            }
        }

        // Names a list of layers, each on the first free slot from 6 on unless it already exists; returns their numbers.
        public static int[] AddLayerNames(params string[] layerNames)
        {
            List<int> result = new List<int>();
            lock (s_LayerNames)
            {
                foreach (string name in layerNames)
                {
                    int existing = NameToLayer(name);
                    if (existing >= 0)
                    {
                        result.Add(existing);
                        continue;
                    }
                    int free = -1;
                    for (int i = 6; i < 32; i++)
                    {
                        if (s_LayerNames[i].Length == 0)
                        {
                            free = i;
                            break;
                        }
                    }
                    if (free < 0) throw new InvalidOperationException("All 32 layers are named.");
                    s_LayerNames[free] = name;
                    result.Add(free);
                }
            }
            return result.ToArray();
        }

        // -1 when no layer has that name.
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            lock (s_LayerNames)
            {
                for (int i = 0; i < s_LayerNames.Length; i++)
                {
                    if (s_LayerNames[i] == layerName) return i;
                }
            }
            return -1;
        }

        // "" for an unnamed or out-of-range layer.
        public static string LayerToName(int layer)
        {
            if (layer < 0 || layer >= 32) return "";
            lock (s_LayerNames)
            {
                return s_LayerNames[layer];
            }
        }

        // The mask with a bit for each named layer; unknown names add nothing.
        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
