// Stand-in for the engine (UnityEngine): render textures that hold real pixels, and Graphics.Blit (real scaling
// with ImageSharp).
using System;
using SixLabors.ImageSharp.Processing;

namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : base(width, height) { }

        public static RenderTexture active { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }

        public bool Create() => true;

        // Frees the contents: the texture reads back as clear until drawn into again.
        public void Release() => Array.Clear(Pixels, 0, Pixels.Length);

        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);

        public static void ReleaseTemporary(RenderTexture temp) => temp?.Release();
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            if (source.W == dest.W && source.H == dest.H)
            {
                Array.Copy(source.Pixels, dest.Pixels, dest.Pixels.Length);
                return;
            }
            using (var img = PixelImage.ToImage(source))
            {
                img.Mutate(c => c.Resize(dest.W, dest.H));
                PixelImage.CopyTo(img, dest);
            }
        }
    }
}
