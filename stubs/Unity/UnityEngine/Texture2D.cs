// Stand-in for UnityEngine.Texture2D: a texture holding its real pixel bytes in its format (RGBA32, RGB24,
// R8/Alpha8, RG16, RGBAHalf, RGBAFloat); images are encoded and decoded through ImageConversion.
using System;
using Unity.Collections;

namespace UnityEngine
{
    public sealed class Texture2D : Texture
    {
        internal byte[] m_Data;
        public TextureFormat format { get; private set; }
        /// <summary>
        /// Always true in this stub, even after Apply with makeNoLongerReadable set, which in Unity
        /// stops script reads.
        /// </summary>
        public bool isReadable => true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored: one level is kept, unlike Unity, which builds a mip
        /// chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Reinitialize(width, height, textureFormat, mipChain);
        }

        /// <summary>
        /// Any unlisted format, compressed ones included, is stored and read here as four RGBA
        /// bytes per pixel, not in Unity's own layout.
        /// </summary>
        static int BytesPerPixel(TextureFormat f) => f switch
        {
            TextureFormat.RGB24 => 3, TextureFormat.R8 => 1, TextureFormat.Alpha8 => 1, TextureFormat.RG16 => 2,
            TextureFormat.R16 => 2, TextureFormat.RGBAHalf => 8, TextureFormat.RGBAFloat => 16, _ => 4,
        };

        static Texture2D Filled(Color c)
        {
            var t = new Texture2D(4, 4);
            for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++) t.SetPixel(x, y, c);
            return t;
        }
        static Texture2D s_White;
        public static Texture2D whiteTexture => s_White ??= Filled(Color.white);

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, false);
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            m_Width = width; m_Height = height; this.format = format;
            m_Data = new byte[Math.Max(0, width * height) * BytesPerPixel(format)];
            return true;
        }

        Color Read(int i)
        {
            int bpp = BytesPerPixel(format), o = i * bpp;
            switch (format)
            {
                case TextureFormat.RGB24: return new Color32(m_Data[o], m_Data[o + 1], m_Data[o + 2], 255);
                case TextureFormat.R8: return new Color(m_Data[o] / 255f, 0f, 0f, 1f);
                case TextureFormat.Alpha8: return new Color(1f, 1f, 1f, m_Data[o] / 255f);
                case TextureFormat.RG16: return new Color(m_Data[o] / 255f, m_Data[o + 1] / 255f, 0f, 1f);
                case TextureFormat.R16: return new Color(BitConverter.ToUInt16(m_Data, o) / 65535f, 0f, 0f, 1f);
                case TextureFormat.RGBAHalf:
                    return new Color((float)BitConverter.ToHalf(m_Data, o), (float)BitConverter.ToHalf(m_Data, o + 2), (float)BitConverter.ToHalf(m_Data, o + 4), (float)BitConverter.ToHalf(m_Data, o + 6));
                case TextureFormat.RGBAFloat:
                    return new Color(BitConverter.ToSingle(m_Data, o), BitConverter.ToSingle(m_Data, o + 4), BitConverter.ToSingle(m_Data, o + 8), BitConverter.ToSingle(m_Data, o + 12));
                default: return new Color32(m_Data[o], m_Data[o + 1], m_Data[o + 2], m_Data[o + 3]);
            }
        }

        void Write(int i, Color c)
        {
            int bpp = BytesPerPixel(format), o = i * bpp;
            Color32 b = c;
            switch (format)
            {
                case TextureFormat.RGB24: m_Data[o] = b.r; m_Data[o + 1] = b.g; m_Data[o + 2] = b.b; break;
                case TextureFormat.R8: m_Data[o] = b.r; break;
                case TextureFormat.Alpha8: m_Data[o] = b.a; break;
                case TextureFormat.RG16: m_Data[o] = b.r; m_Data[o + 1] = b.g; break;
                case TextureFormat.R16: BitConverter.TryWriteBytes(new Span<byte>(m_Data, o, 2), (ushort)(Mathf.Clamp01(c.r) * 65535f)); break;
                case TextureFormat.RGBAHalf:
                    for (int k = 0; k < 4; k++) BitConverter.TryWriteBytes(new Span<byte>(m_Data, o + 2 * k, 2), (Half)c[k]);
                    break;
                case TextureFormat.RGBAFloat:
                    for (int k = 0; k < 4; k++) BitConverter.TryWriteBytes(new Span<byte>(m_Data, o + 4 * k, 4), c[k]);
                    break;
                default: m_Data[o] = b.r; m_Data[o + 1] = b.g; m_Data[o + 2] = b.b; m_Data[o + 3] = b.a; break;
            }
        }

        // Whole runs of pixels (index i on) to and from a Color array, the common formats converted in one loop.
        internal void ReadRow(int i, Color[] dst, int at, int count)
        {
            if (format == TextureFormat.RGBA32)
                for (int k = 0, o = i * 4; k < count; k++, o += 4)
                    dst[at + k] = new Color(m_Data[o] / 255f, m_Data[o + 1] / 255f, m_Data[o + 2] / 255f, m_Data[o + 3] / 255f);
            else for (int k = 0; k < count; k++) dst[at + k] = Read(i + k);
        }
        internal void WriteRow(int i, Color[] src, int at, int count)
        {
            int bpp = BytesPerPixel(format);
            if (format == TextureFormat.RGBA32 || format == TextureFormat.RGB24)
                for (int k = 0, o = i * bpp; k < count; k++, o += bpp)
                {
                    Color32 b = src[at + k];
                    m_Data[o] = b.r; m_Data[o + 1] = b.g; m_Data[o + 2] = b.b;
                    if (bpp == 4) m_Data[o + 3] = b.a;
                }
            else for (int k = 0; k < count; k++) Write(i + k, src[at + k]);
        }

        public Color GetPixel(int x, int y)
        {
            if (m_Width == 0 || m_Height == 0) return Color.clear;
            x = wrapMode == TextureWrapMode.Repeat ? ((x % m_Width) + m_Width) % m_Width : Math.Clamp(x, 0, m_Width - 1);
            y = wrapMode == TextureWrapMode.Repeat ? ((y % m_Height) + m_Height) % m_Height : Math.Clamp(y, 0, m_Height - 1);
            return Read(y * m_Width + x);
        }
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * m_Width - 0.5f, y = v * m_Height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color a = Color.LerpUnclamped(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            Color b = Color.LerpUnclamped(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.LerpUnclamped(a, b, fy);
        }
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            Write(y * m_Width + x, color);
        }
        public Color[] GetPixels()
        {
            var result = new Color[m_Width * m_Height];
            for (int i = 0; i < result.Length; i++) result[i] = Read(i);
            return result;
        }
        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < Math.Min(colors.Length, m_Width * m_Height); i++) Write(i, colors[i]);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        /// <summary>
        /// The mip level is ignored; level 0 is always returned.
        /// </summary>
        public Color32[] GetPixels32(int miplevel) => GetPixels32();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) result[j * blockWidth + i] = GetPixel(x + i, y + j);
            return result;
        }
        public void SetPixels32(Color32[] colors, int miplevel) { if (miplevel == 0) SetPixels32(colors); }
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public Color32[] GetPixels32()
        {
            var result = new Color32[m_Width * m_Height];
            for (int i = 0; i < result.Length; i++) result[i] = Read(i);
            return result;
        }
        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < Math.Min(colors.Length, m_Width * m_Height); i++) Write(i, colors[i]);
        }

        public byte[] GetRawTextureData() => (byte[])m_Data.Clone();
        public NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            if (typeof(T) == typeof(byte)) return new NativeArray<T>((T[])(object)m_Data);
            // For any element type but byte this is a copy, so writes to it miss the texture,
            // unlike Unity's view of texture memory.
            return new NativeArray<T>(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(m_Data).ToArray());
        }
        /// <summary>
        /// Data shorter than the texture fills only its start, where Unity throws for too little
        /// data.
        /// </summary>
        public void LoadRawTextureData(byte[] data) => Array.Copy(data, m_Data, Math.Min(data.Length, m_Data.Length));
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            ReadOnlySpan<byte> bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, sourceDataStartIndex, data.Length - sourceDataStartIndex));
            bytes.Slice(0, Math.Min(bytes.Length, m_Data.Length)).CopyTo(m_Data);
        }
        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct =>
            SetPixelData(data.m_Array, mipLevel, sourceDataStartIndex);

        /// <summary>
        /// Apply does nothing, as pixels are read straight from m_Data; Unity uploads them to the
        /// GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Reads the active render texture's pixels (rect, from its bottom left) into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, false);
        /// <summary>
        /// With no active render texture every pixel becomes black, while Unity reads the screen;
        /// recalculateMipMaps is ignored.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width;
            int x0 = Math.Max(0, -destX), x1 = Math.Min(w, m_Width - destX);
            for (int y = 0; y < (int)source.height; y++)
            {
                if (destY + y < 0 || destY + y >= m_Height || x1 <= x0) continue;
                if (rt != null && sy + y >= 0 && sy + y < rt.height && sx + x0 >= 0 && sx + x1 <= rt.width)
                    WriteRow((destY + y) * m_Width + destX + x0, rt.Pixels, (sy + y) * rt.width + sx + x0, x1 - x0);
                else
                    for (int x = x0; x < x1; x++) SetPixel(destX + x, destY + y, rt != null ? rt.GetPixel(sx + x, sy + y) : Color.black);
            }
        }
    }
}
