// Plain stand-in for the Unity engine: Gradient, GradientColorKey, GradientAlphaKey.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient : IEquatable<Gradient>
    {
        // Public so a reflection copy of public fields keeps the keys; kept sorted by time.
        public GradientColorKey[] m_ColorKeys;
        public GradientAlphaKey[] m_AlphaKeys;

        // Like Unity: a new gradient is opaque white from 0 to 1.
        public Gradient()
        {
            m_ColorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
            m_AlphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        }

        public GradientColorKey[] colorKeys
        {
            get => m_ColorKeys == null ? new GradientColorKey[0] : (GradientColorKey[])m_ColorKeys.Clone();
            set => m_ColorKeys = SortedColors(value);
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => m_AlphaKeys == null ? new GradientAlphaKey[0] : (GradientAlphaKey[])m_AlphaKeys.Clone();
            set => m_AlphaKeys = SortedAlphas(value);
        }

        /// <summary>
        /// Any number of keys is kept here, unlike Unity, which allows at most eight color keys and
        /// eight alpha keys.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = SortedColors(colorKeys);
            m_AlphaKeys = SortedAlphas(alphaKeys);
        }

        static GradientColorKey[] SortedColors(GradientColorKey[] keys)
        {
            var copy = keys == null ? new GradientColorKey[0] : (GradientColorKey[])keys.Clone();
            for (int i = 1; i < copy.Length; i++)
            {
                var k = copy[i]; int j = i - 1;
                while (j >= 0 && copy[j].time > k.time) { copy[j + 1] = copy[j]; j--; }
                copy[j + 1] = k;
            }
            return copy;
        }

        static GradientAlphaKey[] SortedAlphas(GradientAlphaKey[] keys)
        {
            var copy = keys == null ? new GradientAlphaKey[0] : (GradientAlphaKey[])keys.Clone();
            for (int i = 1; i < copy.Length; i++)
            {
                var k = copy[i]; int j = i - 1;
                while (j >= 0 && copy[j].time > k.time) { copy[j + 1] = copy[j]; j--; }
                copy[j + 1] = k;
            }
            return copy;
        }

        // Linear blend between keys; the end keys hold outside their range. No keys: white / opaque.
        public Color Evaluate(float time)
        {
            Color rgb = Color.white;
            var ck = m_ColorKeys;
            if (ck != null && ck.Length > 0)
            {
                if (time <= ck[0].time || ck.Length == 1 || float.IsNaN(time)) rgb = ck[0].color;
                else if (time >= ck[ck.Length - 1].time) rgb = ck[ck.Length - 1].color;
                else
                {
                    int i = 1;
                    while (ck[i].time < time) i++;
                    float span = ck[i].time - ck[i - 1].time;
                    float t = span > 0f ? (time - ck[i - 1].time) / span : 1f;
                    rgb = Color.LerpUnclamped(ck[i - 1].color, ck[i].color, t);
                }
            }

            float alpha = 1f;
            var ak = m_AlphaKeys;
            if (ak != null && ak.Length > 0)
            {
                if (time <= ak[0].time || ak.Length == 1 || float.IsNaN(time)) alpha = ak[0].alpha;
                else if (time >= ak[ak.Length - 1].time) alpha = ak[ak.Length - 1].alpha;
                else
                {
                    int i = 1;
                    while (ak[i].time < time) i++;
                    float span = ak[i].time - ak[i - 1].time;
                    float t = span > 0f ? (time - ak[i - 1].time) / span : 1f;
                    alpha = ak[i - 1].alpha + (ak[i].alpha - ak[i - 1].alpha) * t;
                }
            }

            return new Color(rgb.r, rgb.g, rgb.b, alpha);
        }

        public bool Equals(Gradient other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            var a = colorKeys; var b = other.colorKeys;
            var c = alphaKeys; var d = other.alphaKeys;
            if (a.Length != b.Length || c.Length != d.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (!a[i].color.Equals(b[i].color) || a[i].time != b[i].time) return false;
            for (int i = 0; i < c.Length; i++)
                if (c[i].alpha != d[i].alpha || c[i].time != d[i].time) return false;
            return true;
        }

        public override bool Equals(object o) => o is Gradient g && Equals(g);
        public override int GetHashCode() => (m_ColorKeys?.Length ?? 0) * 31 + (m_AlphaKeys?.Length ?? 0);
    }
}
