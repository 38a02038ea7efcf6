// Stand-in for UnityEngine.ImageConversion: EncodeToPNG/EncodeToJPG and LoadImage on a texture's pixels, handed on to StbImageWriteSharp and StbImageSharp (rows flipped: a texture's row 0 is its bottom).
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        static byte[] Rows(Texture2D tex, int channels)
        {
            Color32[] px = tex.GetPixels32();
            int w = tex.width, h = tex.height;
            var data = new byte[w * h * channels];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[(h - 1 - y) * w + x];
                    int i = (y * w + x) * channels;
                    data[i] = c.r; data[i + 1] = c.g; data[i + 2] = c.b;
                    if (channels == 4) data[i + 3] = c.a;
                }
            return data;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool alpha = tex.format != TextureFormat.RGB24;
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(Rows(tex, alpha ? 4 : 3), tex.width, tex.height,
                alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue, stream);
            return stream.ToArray();
        }

        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            using var stream = new MemoryStream();
            new ImageWriter().WriteJpg(Rows(tex, 3), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlue, stream, quality);
            return stream.ToArray();
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// markNonReadable is ignored here, so the pixels stay readable, whereas Unity makes the
        /// texture non-readable when it is true.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            // StbImageSharp also decodes formats other than PNG and JPG, which Unity's LoadImage
            // does not load.
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            // The texture always becomes RGBA32 without mipmaps here, while Unity loads PNG data
            // as ARGB32 and JPG data as RGB24.
            tex.Reinitialize(image.Width, image.Height, TextureFormat.RGBA32, false);
            var px = new Color32[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int i = (y * image.Width + x) * 4;
                    px[(image.Height - 1 - y) * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            tex.SetPixels32(px);
            return true;
        }
    }
}
