// Plain stand-in for the Unity engine: LayerMask.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        // Public (Unity keeps it private and serialized) so a reflection copy of public fields keeps the mask.
        public int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) { LayerMask m; m.m_Mask = intVal; return m; }

        public override string ToString() => m_Mask.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
