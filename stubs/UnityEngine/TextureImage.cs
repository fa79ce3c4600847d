// Stand-in for the engine (UnityEngine): PNG/JPEG decoding and JPEG encoding of textures with ImageSharp.
using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;

namespace UnityEngine
{
    public static class ImageConversion
    {
        static readonly Configuration Decoders = new Configuration(new PngConfigurationModule(), new JpegConfigurationModule());

        // The texture takes the image's size and pixels; false (texture unchanged) on data that is no PNG/JPEG.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            Image<RgbaVector> img;
            try { img = Image.Load<RgbaVector>(Decoders, data); }
            catch (Exception) { return false; }
            using (img)
            {
                tex.SetSize(img.Width, img.Height);
                PixelImage.CopyTo(img, tex);
            }
            return true;
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            using (var img = PixelImage.ToImage(tex))
            using (var rgb = img.CloneAs<Rgb24>())
            using (var ms = new MemoryStream())
            {
                rgb.SaveAsJpeg(ms, new JpegEncoder { Quality = Math.Max(1, Math.Min(100, quality)) });
                return ms.ToArray();
            }
        }
    }

    // Texture pixels (row 0 at the bottom) to and from ImageSharp images (row 0 at the top).
    internal static class PixelImage
    {
        internal static Image<RgbaVector> ToImage(Texture tex)
        {
            var img = new Image<RgbaVector>(tex.W, tex.H);
            Color[] px = tex.Pixels;
            int w = tex.W, h = tex.H;
            img.ProcessPixelRows(a =>
            {
                for (int r = 0; r < h; r++)
                {
                    Span<RgbaVector> row = a.GetRowSpan(r);
                    int o = (h - 1 - r) * w;
                    for (int x = 0; x < w; x++) { Color c = px[o + x]; row[x] = new RgbaVector(c.r, c.g, c.b, c.a); }
                }
            });
            return img;
        }

        internal static void CopyTo(Image<RgbaVector> img, Texture tex)
        {
            Color[] px = tex.Pixels;
            int w = tex.W, h = tex.H;
            img.ProcessPixelRows(a =>
            {
                for (int r = 0; r < h; r++)
                {
                    Span<RgbaVector> row = a.GetRowSpan(r);
                    int o = (h - 1 - r) * w;
                    for (int x = 0; x < w; x++) { RgbaVector v = row[x]; px[o + x] = new Color(v.R, v.G, v.B, v.A); }
                }
            });
        }
    }
}
