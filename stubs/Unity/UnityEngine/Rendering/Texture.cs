// Stand-in for Unity's UnityEngine.Texture and Texture2D (pixels kept in memory, read and written exactly).
using System;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white;

        public Texture2D(int width, int height)
        {
            this.width = Math.Max(0, width); this.height = Math.Max(0, height);
            pixels = new Color[this.width * this.height];
        }

        // A 4x4 all-white texture, as Unity provides.
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; Array.Fill(white.pixels, Color.white); }
                return white;
            }
        }

        // Coordinates outside the texture are clamped to its edge.
        public Color GetPixel(int x, int y) => width == 0 || height == 0 ? default : pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];

        // Bilinear sample at normalized coordinates, texel centers at (i + 0.5) / size.
        public Color GetPixelBilinear(float u, float v)
        {
            if (width == 0 || height == 0) return default;
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            Color b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(a, b, fy);
        }
    }
}
