// Plain stand-in for the Unity engine: AnimationCurve.
using System;

namespace UnityEngine
{
    [Serializable]
    public class AnimationCurve : IEquatable<AnimationCurve>
    {
        // Public so a reflection copy of public fields keeps the keys; kept sorted by time.
        public Keyframe[] m_Keys;

        public AnimationCurve() { m_Keys = new Keyframe[0]; }

        public AnimationCurve(params Keyframe[] keys) { m_Keys = Sorted(keys); }

        public Keyframe[] keys
        {
            get => m_Keys == null ? new Keyframe[0] : (Keyframe[])m_Keys.Clone();
            set => m_Keys = Sorted(value);
        }

        public int length => m_Keys == null ? 0 : m_Keys.Length;

        public Keyframe this[int index] => m_Keys[index];

        static Keyframe[] Sorted(Keyframe[] source)
        {
            if (source == null) return new Keyframe[0];
            var copy = (Keyframe[])source.Clone();
            // Stable insertion sort by time.
            for (int i = 1; i < copy.Length; i++)
            {
                Keyframe k = copy[i];
                int j = i - 1;
                while (j >= 0 && copy[j].m_Time > k.m_Time) { copy[j + 1] = copy[j]; j--; }
                copy[j + 1] = k;
            }
            return copy;
        }

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        // Like Unity: a key at an existing time is refused and -1 returned.
        public int AddKey(Keyframe key)
        {
            Keyframe[] old = m_Keys ?? new Keyframe[0];
            int index = 0;
            while (index < old.Length && old[index].m_Time < key.m_Time) index++;
            if (index < old.Length && old[index].m_Time == key.m_Time) return -1;
            var next = new Keyframe[old.Length + 1];
            Array.Copy(old, 0, next, 0, index);
            next[index] = key;
            Array.Copy(old, index, next, index + 1, old.Length - index);
            m_Keys = next;
            return index;
        }

        // Hermite interpolation between neighbouring keys; the end values hold outside the key range.
        public float Evaluate(float time)
        {
            Keyframe[] k = m_Keys;
            if (k == null || k.Length == 0) return 0f;
            if (k.Length == 1 || float.IsNaN(time) || time <= k[0].m_Time) return k[0].m_Value;
            int last = k.Length - 1;
            if (time >= k[last].m_Time) return k[last].m_Value;

            int lo = 0, hi = last;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (k[mid].m_Time <= time) lo = mid; else hi = mid;
            }

            Keyframe a = k[lo], b = k[hi];
            float dt = b.m_Time - a.m_Time;
            if (dt <= 0f) return b.m_Value;
            // Only the tangents are read, so weighted keys evaluate as plain Hermite segments,
            // unlike Unity, which also applies tangent weights.
            float m0 = a.m_OutTangent, m1 = b.m_InTangent;
            if (float.IsInfinity(m0) || float.IsInfinity(m1)) return a.m_Value; // stepped

            float t = (time - a.m_Time) / dt;
            float t2 = t * t, t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            return h00 * a.m_Value + h10 * m0 * dt + h01 * b.m_Value + h11 * m1 * dt;
        }

        public bool Equals(AnimationCurve other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            int n = length;
            if (n != other.length) return false;
            for (int i = 0; i < n; i++)
            {
                Keyframe p = m_Keys[i], q = other.m_Keys[i];
                if (p.m_Time != q.m_Time || p.m_Value != q.m_Value || p.m_InTangent != q.m_InTangent
                    || p.m_OutTangent != q.m_OutTangent) return false;
            }
            return true;
        }

        public override bool Equals(object o) => o is AnimationCurve c && Equals(c);

        public override int GetHashCode()
        {
            int h = 17;
            if (m_Keys != null)
                foreach (var key in m_Keys) h = h * 31 + key.m_Time.GetHashCode() ^ key.m_Value.GetHashCode();
            return h;
        }
    }
}
