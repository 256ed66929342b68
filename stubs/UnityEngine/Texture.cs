// Plain stand-in for the game engine's scripting API (not the engine): Texture, Texture2D, TextureFormat, ImageConversion,
// Cubemap, CubemapFace, LightmapData, LightmapSettings, ReceiveGI.
using System;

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

        // Channel layout of each uncompressed format: one letter a channel, one byte each.
        static string Layout(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.RGBA32: return "rgba";
                default: return null;
            }
        }

        internal static int BytesPerPixel(TextureFormat f)
        {
            return Layout(f).Length;
        }

        static string ReadableLayout(TextureFormat f)
        {
            var l = Layout(f);
            if (l == null) throw new InvalidOperationException("Unsupported texture format " + f + " for reading or writing pixels.");
            return l;
        }

        Color Decode(int pixel)
        {
            string ch = ReadableLayout(m_Format);
            int o = pixel * ch.Length;
            var c = new Color(0, 0, 0, 1);
            for (int i = 0; i < ch.Length; i++, o++)
            {
                float v = m_Data[o] / 255f;
                switch (ch[i]) { case 'r': c.r = v; break; case 'g': c.g = v; break; case 'b': c.b = v; break; default: c.a = v; break; }
            }
            return c;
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
        readonly Color[][] m_Faces = new Color[6][];

        public Cubemap(int width, TextureFormat format, bool mipChain)
        {
            if (width <= 0) throw new ArgumentException("Cubemap width must be greater than zero.");
            m_Width = m_Height = width;
            for (int i = 0; i < 6; i++) m_Faces[i] = new Color[width * width];
        }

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
    }

    public class LightmapData
    {
        public Texture2D lightmapColor { get; set; }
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
