// Stand-in for the engine (UnityEngine): CPU-side 2D textures with real pixels (row 0 is the bottom row).
using System;

namespace UnityEngine
{
    public class Texture2D : Texture
    {
        static Texture2D _white;
        readonly bool _alpha = true;

        public Texture2D(int width, int height) : base(width, height) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
            => _alpha = textureFormat != TextureFormat.RGB24;

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4);
                for (int i = 0; i < _white.Pixels.Length; i++) _white.Pixels[i] = Color.white;
                return _white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < W && y < H) Pixels[y * W + x] = color;
        }

        /// <summary>Driver: reads a pixel (coordinates clamped to the texture).</summary>
        public Color GetPixel(int x, int y)
        {
            Color c = Pixels[Math.Max(0, Math.Min(y, H - 1)) * W + Math.Max(0, Math.Min(x, W - 1))];
            return _alpha ? c : new Color(c.r, c.g, c.b, 1f);
        }

        // The pixels live on the CPU side only, so there is nothing to upload.
        public void Apply() { }

        // Copies the source rectangle of RenderTexture.active (bottom-left origin) to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null) return;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int x = sx + i, y = sy + j, dx = destX + i, dy = destY + j;
                    if (x < 0 || y < 0 || x >= rt.W || y >= rt.H || dx < 0 || dy < 0 || dx >= W || dy >= H) continue;
                    Pixels[dy * W + dx] = rt.Pixels[y * rt.W + x];
                }
        }
    }
}
