// Plain stand-in for the Unity engine: LayerMask.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        // Public (Unity keeps it private and serialized) so a reflection copy of public fields keeps the mask.
        public int m_Mask;

        static readonly string[] builtinNames =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI"
        };

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) { LayerMask m; m.m_Mask = intVal; return m; }

        public static string LayerToName(int layer) =>
            layer >= 0 && layer < builtinNames.Length ? builtinNames[layer] : "";

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            for (int i = 0; i < builtinNames.Length; i++)
                if (builtinNames[i].Length > 0 && builtinNames[i] == layerName) return i;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) return 0;
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }

        public override string ToString() => m_Mask.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
