// Plain stand-in for the game engine's scripting API (not the engine): Texture, Texture2D, TextureFormat, ImageConversion,
// Cubemap, CubemapFace, LightmapData, LightmapSettings, ReceiveGI.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20
    }

    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }

    public enum ReceiveGI { Lightmaps = 1, LightProbes = 2 }

    public class Texture : Object
    {
        internal int m_Width, m_Height;

        public virtual int width { get { return m_Width; } }
        public virtual int height { get { return m_Height; } }
    }

    public class Texture2D : Texture
    {
        TextureFormat m_Format;
        byte[] m_Data;   // raw pixels of mip level 0 in m_Format, row 0 is the bottom row

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D width and height must be greater than zero.");
            Reset(width, height, textureFormat);
        }

        internal void Reset(int width, int height, TextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            m_Format = format;
            m_Data = new byte[width * height * BytesPerPixel(format)];
        }

        public TextureFormat format { get { return m_Format; } }

        // Channel layout of each uncompressed format: one letter a channel; size 1 = byte, 2 = ushort, 'h' = half, 4 = float.
        static (string channels, char size) Layout(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: return ("a", '1');
                case TextureFormat.RGB24: return ("rgb", '1');
                case TextureFormat.RGBA32: return ("rgba", '1');
                case TextureFormat.ARGB32: return ("argb", '1');
                case TextureFormat.BGRA32: return ("bgra", '1');
                case TextureFormat.R16: return ("r", '2');
                case TextureFormat.RHalf: return ("r", 'h');
                case TextureFormat.RGHalf: return ("rg", 'h');
                case TextureFormat.RGBAHalf: return ("rgba", 'h');
                case TextureFormat.RFloat: return ("r", '4');
                case TextureFormat.RGFloat: return ("rg", '4');
                case TextureFormat.RGBAFloat: return ("rgba", '4');
                default: return (null, '0');
            }
        }

        internal static int BytesPerPixel(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.ARGB4444: case TextureFormat.RGBA4444: case TextureFormat.RGB565: return 2;
                case TextureFormat.DXT1: case TextureFormat.DXT5: return 1;   // block-compressed; size kept approximate
            }
            var (ch, size) = Layout(f);
            return ch.Length * (size == '1' ? 1 : size == '4' ? 4 : 2);
        }

        static (string, char) ReadableLayout(TextureFormat f)
        {
            var l = Layout(f);
            if (l.Item1 == null) throw new InvalidOperationException("Unsupported texture format " + f + " for reading or writing pixels.");
            return l;
        }

        Color Decode(int pixel)
        {
            var (ch, size) = ReadableLayout(m_Format);
            int step = size == '1' ? 1 : size == '4' ? 4 : 2;
            int o = pixel * ch.Length * step;
            var c = new Color(0, 0, 0, 1);
            if (ch == "a") c = new Color(1, 1, 1, 1);
            for (int i = 0; i < ch.Length; i++, o += step)
            {
                float v = size == '1' ? m_Data[o] / 255f
                        : size == '2' ? BitConverter.ToUInt16(m_Data, o) / 65535f
                        : size == 'h' ? (float)BitConverter.ToHalf(m_Data, o)
                        : BitConverter.ToSingle(m_Data, o);
                switch (ch[i]) { case 'r': c.r = v; break; case 'g': c.g = v; break; case 'b': c.b = v; break; default: c.a = v; break; }
            }
            return c;
        }

        void Encode(int pixel, Color c)
        {
            var (ch, size) = ReadableLayout(m_Format);
            int step = size == '1' ? 1 : size == '4' ? 4 : 2;
            int o = pixel * ch.Length * step;
            for (int i = 0; i < ch.Length; i++, o += step)
            {
                float v = ch[i] == 'r' ? c.r : ch[i] == 'g' ? c.g : ch[i] == 'b' ? c.b : c.a;
                if (size == '1') m_Data[o] = (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
                else if (size == '2') BitConverter.TryWriteBytes(new Span<byte>(m_Data, o, 2), (ushort)Math.Round(Math.Clamp(v, 0f, 1f) * 65535f));
                else if (size == 'h') BitConverter.TryWriteBytes(new Span<byte>(m_Data, o, 2), (Half)v);
                else BitConverter.TryWriteBytes(new Span<byte>(m_Data, o, 4), v);
            }
        }

        // Row by row, starting with the bottom row.
        public Color[] GetPixels()
        {
            var result = new Color[m_Width * m_Height];
            for (int i = 0; i < result.Length; i++) result[i] = Decode(i);
            return result;
        }

        // Coordinates wrap around (the default repeat wrap mode); y = 0 is the bottom row.
        public Color GetPixel(int x, int y)
        {
            x = ((x % m_Width) + m_Width) % m_Width;
            y = ((y % m_Height) + m_Height) % m_Height;
            return Decode(y * m_Width + x);
        }

        public Color32[] GetPixels32()
        {
            Color[] c = GetPixels();
            var result = new Color32[c.Length];
            for (int i = 0; i < c.Length; i++) result[i] = c[i];
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != m_Width * m_Height)
                throw new ArgumentException("Texture2D.SetPixels: the array must hold width * height (" + (m_Width * m_Height) + ") colours.");
            for (int i = 0; i < colors.Length; i++) Encode(i, colors[i]);
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        // The raw bytes of the pixels reinterpreted as T (for RGBA32, four bytes a pixel).
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            if (mipLevel != 0) throw new ArgumentException("Only mip level 0 is kept by this stand-in.", nameof(mipLevel));
            T[] data = MemoryMarshal.Cast<byte, T>(m_Data).ToArray();
            return new NativeArray<T>(data, Allocator.None);
        }

        internal void SetRaw(int width, int height, TextureFormat format, byte[] data)
        {
            m_Width = width;
            m_Height = height;
            m_Format = format;
            m_Data = data;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) { return LoadImage(tex, data, false); }

        // Decodes PNG or JPEG bytes; the texture takes the image's size and pixels in RGBA32.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length < 4) return false;
            bool png = data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47;
            bool jpg = data[0] == 0xFF && data[1] == 0xD8;
            if (!png && !jpg) return false;
            StbImageSharp.ImageResult img;
            try
            {
                img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            int w = img.Width, h = img.Height, row = w * 4;
            var pixels = new byte[row * h];
            // The decoder gives the top row first; the engine's textures start at the bottom row.
            for (int y = 0; y < h; y++) Buffer.BlockCopy(img.Data, (h - 1 - y) * row, pixels, y * row, row);
            tex.SetRaw(w, h, TextureFormat.RGBA32, pixels);
            return true;
        }
    }

    public class Cubemap : Texture
    {
        readonly TextureFormat m_Format;
        readonly Color[][] m_Faces = new Color[6][];

        public Cubemap(int width, TextureFormat format, bool mipChain)
        {
            if (width <= 0) throw new ArgumentException("Cubemap width must be greater than zero.");
            m_Width = m_Height = width;
            m_Format = format;
            for (int i = 0; i < 6; i++) m_Faces[i] = new Color[width * width];
        }

        public TextureFormat format { get { return m_Format; } }

        static int FaceIndex(CubemapFace face)
        {
            if (face < CubemapFace.PositiveX || face > CubemapFace.NegativeZ) throw new ArgumentException("Invalid cubemap face " + face + ".");
            return (int)face;
        }

        public void SetPixels(Color[] colors, CubemapFace face, int miplevel = 0)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (miplevel != 0) throw new ArgumentException("Only mip level 0 is kept by this stand-in.", nameof(miplevel));
            if (colors.Length != m_Width * m_Width)
                throw new ArgumentException("Cubemap.SetPixels: the array must hold width * width (" + (m_Width * m_Width) + ") colours, it holds " + colors.Length + ".");
            m_Faces[FaceIndex(face)] = (Color[])colors.Clone();
        }

        public Color[] GetPixels(CubemapFace face, int miplevel = 0)
        {
            if (miplevel != 0) throw new ArgumentException("Only mip level 0 is kept by this stand-in.", nameof(miplevel));
            return (Color[])m_Faces[FaceIndex(face)].Clone();
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public class LightmapData
    {
        public Texture2D lightmapColor { get; set; }
        public Texture2D lightmapDir { get; set; }
        public Texture2D shadowMask { get; set; }
    }

    public static class LightmapSettings
    {
        static LightmapData[] s_Lightmaps = new LightmapData[0];

        public static LightmapData[] lightmaps
        {
            get { return s_Lightmaps; }
            set { s_Lightmaps = value ?? new LightmapData[0]; }
        }
    }
}
