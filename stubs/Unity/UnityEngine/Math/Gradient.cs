// Stand-in for Unity's UnityEngine.Gradient with GradientColorKey, GradientAlphaKey and GradientMode (keys evaluated by blending or fixed steps).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unity's GradientMode also has PerceptualBlend. This stub offers only Blend and Fixed, so
    /// Sample blends linearly for every mode other than Fixed.
    /// </summary>
    public enum GradientMode { Blend = 0, Fixed = 1 }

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
    public class Gradient
    {
        GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; } = GradientMode.Blend;

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_ColorKeys.Clone(); set => SetKeys(value, m_AlphaKeys); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_AlphaKeys.Clone(); set => SetKeys(m_ColorKeys, value); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = colorKeys == null ? new GradientColorKey[0] : (GradientColorKey[])colorKeys.Clone();
            m_AlphaKeys = alphaKeys == null ? new GradientAlphaKey[0] : (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(m_ColorKeys, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(m_AlphaKeys, (a, b) => a.time.CompareTo(b.time));
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            int n = m_ColorKeys.Length;
            if (n > 0)
            {
                Vector4 v = Sample(n, i => m_ColorKeys[i].time, i => m_ColorKeys[i].color, time);
                c.r = v.x; c.g = v.y; c.b = v.z;
            }
            if (m_AlphaKeys.Length > 0)
                c.a = Sample(m_AlphaKeys.Length, i => m_AlphaKeys[i].time, i => new Vector4(m_AlphaKeys[i].alpha, 0f, 0f, 0f), time).x;
            return c;
        }

        // Blend: linear between the keys around t. Fixed: each key's value holds from the previous key up to it.
        Vector4 Sample(int n, Func<int, float> timeOf, Func<int, Vector4> valueOf, float t)
        {
            if (t <= timeOf(0)) return valueOf(0);
            if (t > timeOf(n - 1)) return valueOf(n - 1);
            int i = 1;
            while (timeOf(i) < t) i++;
            if (mode == GradientMode.Fixed) return valueOf(i);
            float t0 = timeOf(i - 1), t1 = timeOf(i);
            float s = t1 > t0 ? (t - t0) / (t1 - t0) : 1f;
            Vector4 a = valueOf(i - 1), b = valueOf(i);
            return a + (b - a) * s;
        }
    }
}
