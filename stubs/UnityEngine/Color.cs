// Stand-in for the Unity engine (not Unity's code): colours as floats (0..1) and bytes.
using System;

namespace UnityEngine
{
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            a = 1f;
        }

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static Color black { get { return new Color(0f, 0f, 0f, 1f); } }
        public static Color clear { get { return new Color(0f, 0f, 0f, 0f); } }

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        /// <summary>Hue, saturation and value (each 0..1) to an opaque colour.</summary>
        public static Color HSVToRGB(float H, float S, float V)
        {
            if (S <= 0f) return new Color(V, V, V, 1f);
            float h = (H - (float)Math.Floor(H)) * 6f;
            int sector = (int)Math.Floor(h) % 6;
            float f = h - (float)Math.Floor(h);
            float p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            switch (sector)
            {
                case 0: return new Color(V, t, p, 1f);
                case 1: return new Color(q, V, p, 1f);
                case 2: return new Color(p, V, t, 1f);
                case 3: return new Color(p, q, V, 1f);
                case 4: return new Color(t, p, V, 1f);
                default: return new Color(V, p, q, 1f);
            }
        }

        public static Color operator *(Color a, float b)
        {
            return new Color(a.r * b, a.g * b, a.b * b, a.a * b);
        }

        public static implicit operator Color32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        internal static byte ToByte(float f)
        {
            return (byte)Math.Round(Mathf.Clamp01(f) * 255f);
        }

        public override bool Equals(object other) { return other is Color c && c.r == r && c.g == g && c.b == b && c.a == a; }
        public override int GetHashCode() { return r.GetHashCode() ^ (g.GetHashCode() << 2) ^ (b.GetHashCode() >> 2) ^ (a.GetHashCode() >> 1); }
    }

    /// <summary>
    /// Unlike Unity's Color32, whose byte fields and constructor are public and which converts
    /// implicitly back to Color, this stub keeps them internal and offers only the internal
    /// ToColor, so game code can't read or build one directly.
    /// </summary>
    public struct Color32
    {
        internal byte r;
        internal byte g;
        internal byte b;
        internal byte a;

        internal Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        internal Color ToColor()
        {
            return new Color(r / 255f, g / 255f, b / 255f, a / 255f);
        }
    }

    public static class ColorUtility
    {
        /// <summary>"RRGGBB" in upper-case hex.</summary>
        public static string ToHtmlStringRGB(Color color)
        {
            return Color.ToByte(color.r).ToString("X2") + Color.ToByte(color.g).ToString("X2") + Color.ToByte(color.b).ToString("X2");
        }
    }
}
