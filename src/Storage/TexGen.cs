using System;

namespace Meldador.Storage
{
    /// <summary>Simple RGBA pixel buffer (stored top-down).</summary>
    public class RgbaImage
    {
        public int W, H;
        public byte[] Px;   // w*h*4
        public RgbaImage(int w, int h) { W = w; H = h; Px = new byte[w * h * 4]; }
        public void Set(int x, int y, float r, float g, float b, float a)
        {
            if (x < 0 || y < 0 || x >= W || y >= H) return;
            int i = (y * W + x) * 4;
            // Colour arrives as 0-255 but alpha as 0-1, so only alpha is scaled; B rounds and
            // clamps.
            Px[i] = B(r); Px[i + 1] = B(g); Px[i + 2] = B(b); Px[i + 3] = B(a * 255f);
        }
        static byte B(float v) { return (byte)(v < 0 ? 0 : v > 255 ? 255 : v + 0.5f); }
    }

    /// <summary>Generates the minable vein field: dark fill that is lighter near the top,
    /// a lit rim along the edge, and soft rounded-rectangle alpha. No texture asset needed.</summary>
    public static class TexGen
    {
        static float Clamp01(float v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }

        /// <summary>Signed distance from a rounded-rect edge (>0 outside).</summary>
        static float RoundRectDist(float x, float y, float w, float h, float r)
        {
            float dx = Math.Abs(x - w / 2) - (w / 2 - r);
            float dy = Math.Abs(y - h / 2) - (h / 2 - r);
            float a = Math.Max(dx, 0), b = Math.Max(dy, 0);
            // Outside it measures to the rounded corner; inside, the nearest side gives negative
            // values.
            return (float)Math.Sqrt(a * a + b * b) + Math.Min(Math.Max(dx, dy), 0) - r;
        }

        public static RgbaImage Field()
        {
            int W = 64, H = 32;
            var img = new RgbaImage(W, H);
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float sd = RoundRectDist(x + .5f, y + .5f, W, H, 3f);
                    // Edge alpha ramps over one pixel: sd 0 gives 0.5; sd -0.5 or less gives full
                    // coverage.
                    float sm = Clamp01(-sd + .5f);
                    if (sm <= 0) continue;
                    float dist = -sd;                                   // depth inside, in px
                    // H/4 is integer 8, so top falls from 1 at y=0 to 0 at y=8; fill red goes 6.4
                    // to 16.
                    float top = Clamp01(1 - y / (float)(H / 4));
                    float t = top * 0.6f;
                    float r = 16 * (1 - t), g = 11 * (1 - t), b = 7 * (1 - t);
                    if (dist < 1.2f) { r = 110; g = 82; b = 50; }       // lit rim
                    img.Set(x, y, r, g, b, 0.95f * sm);
                }
            return img;
        }
    }
}
