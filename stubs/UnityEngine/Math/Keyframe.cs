// Plain stand-in for the Unity engine: Keyframe.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        // Public so a reflection copy of public fields keeps the key.
        public float m_Time;
        public float m_Value;
        public float m_InTangent;
        public float m_OutTangent;

        public Keyframe(float time, float value)
        {
            m_Time = time; m_Value = value; m_InTangent = 0f; m_OutTangent = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time; m_Value = value; m_InTangent = inTangent; m_OutTangent = outTangent;
        }

        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
    }
}
