/*
 * Produces the inputs the loader tests read from disk: a fresh temporary folder per call, a path
 * under the test data folder, PNG images drawn from a pixel function, and GLB containers.
 * GlbBuilder collects glTF JSON in its public Json object while appending every buffer view to one
 * in-memory binary buffer. Callers add views, accessors and textures and call Build last, which
 * frames the JSON and BIN as the two chunks behind a caller-chosen magic.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json.Linq;

namespace AssetGenerator.Tests
{
    /// <summary>
    /// Makes the files the tests read: a folder of their own, PNG images and GLB containers.
    /// </summary>
    internal static class TestFiles
    {
        public static string NewFolder()
        {
            // A GUID keeps repeated or parallel runs from writing into the same folder.
            var dir = Path.Combine(Path.GetTempPath(), "assetgen-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string DataPath(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

        /// <summary>An RGBA PNG whose pixel (x, y), y counted from the top, is pixel(x, y).</summary>
        public static byte[] Png(int width, int height, Func<int, int, uint> pixel)
        {
            var raw = new MemoryStream();
            for (var y = 0; y < height; y++)
            {
                // Each scanline starts with filter type 0, so the rows are stored unfiltered.
                raw.WriteByte(0);
                for (var x = 0; x < width; x++)
                {
                    var rgba = pixel(x, y);
                    // The pixel value is read as 0xRRGGBBAA, so 0xFF0000FF gives the bytes FF 00
                    // 00 FF, which is opaque red.
                    raw.Write(new[] { (byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba });
                }
            }
            var idat = new MemoryStream();
            // Disposing the zlib stream flushes its last block, and leaveOpen true keeps idat
            // usable for ToArray below.
            using (var z = new ZLibStream(idat, CompressionLevel.Fastest, true)) raw.WriteTo(z);

            var png = new MemoryStream();
            // These eight bytes are the PNG file signature.
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            // Bit depth 8 and colour type 6 (RGBA); the last three header bytes stay zero for the
            // default compression, filter and interlace methods.
            header[8] = 8;
            header[9] = 6;
            PngChunk(png, "IHDR", header);
            PngChunk(png, "IDAT", idat.ToArray());
            PngChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void PngChunk(Stream png, string type, byte[] data)
        {
            // A chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, so the empty
            // IEND chunk is 12 bytes.
            var chunk = new byte[data.Length + 12];
            WriteBigEndian(chunk, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type).CopyTo(chunk, 4);
            data.CopyTo(chunk, 8);
            var crc = 0xFFFFFFFFu;
            // The CRC-32 covers the type and the data but not the length field, which is why i
            // starts at 4; the mask built from -(crc & 1) applies the reflected polynomial only
            // when the low bit is set.
            for (var i = 4; i < data.Length + 8; i++)
            {
                crc ^= chunk[i];
                for (var k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
            }
            // CRC-32 requires the register to be complemented at the end.
            WriteBigEndian(chunk, data.Length + 8, ~crc);
            png.Write(chunk);
        }

        private static void WriteBigEndian(byte[] bytes, int at, uint value)
        {
            bytes[at] = (byte)(value >> 24);
            bytes[at + 1] = (byte)(value >> 16);
            bytes[at + 2] = (byte)(value >> 8);
            bytes[at + 3] = (byte)value;
        }
    }

    /// <summary>
    /// Builds a GLB: JSON made by the test, one BIN buffer of the accessors' and images' bytes.
    /// </summary>
    internal sealed class GlbBuilder
    {
        public readonly JObject Json = new JObject { ["asset"] = new JObject { ["version"] = "2.0" } };
        private readonly MemoryStream _bin = new MemoryStream();

        public JArray Array(string name)
        {
            // Returns the existing array under name or creates one; a value under that key that is
            // not an array is replaced.
            if (!(Json[name] is JArray array)) Json[name] = array = new JArray();
            return array;
        }

        public int BufferView(byte[] bytes)
        {
            while (_bin.Length % 4 != 0) _bin.WriteByte(0);
            var views = Array("bufferViews");
            views.Add(new JObject { ["buffer"] = 0, ["byteOffset"] = _bin.Length, ["byteLength"] = bytes.Length });
            _bin.Write(bytes);
            return views.Count - 1;
        }

        /// <summary>Floats as VEC2/VEC3/VEC4/SCALAR; returns the accessor index.</summary>
        public int Floats(string type, params float[] values)
        {
            var bytes = new byte[values.Length * 4];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            // 5126 is the glTF float component type, and the count is in elements, so nine floats
            // as VEC3 give a count of 3.
            return Accessor(BufferView(bytes), 5126, type, values.Length / Components(type));
        }

        /// <summary>Unsigned shorts (5123): indices as SCALAR, joints as VEC4.</summary>
        public int UShorts(string type, params ushort[] values)
        {
            var bytes = new byte[values.Length * 2];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return Accessor(BufferView(bytes), 5123, type, values.Length / Components(type));
        }

        public int Accessor(int bufferView, int componentType, string type, int count)
        {
            var accessors = Array("accessors");
            accessors.Add(new JObject
            {
                ["bufferView"] = bufferView, ["componentType"] = componentType, ["count"] = count, ["type"] = type,
            });
            return accessors.Count - 1;
        }

        /// <summary>An image in the BIN buffer and a texture of it; returns the texture index.</summary>
        public int Texture(string name, byte[] png)
        {
            var images = Array("images");
            images.Add(new JObject { ["name"] = name, ["bufferView"] = BufferView(png), ["mimeType"] = "image/png" });
            var textures = Array("textures");
            textures.Add(new JObject { ["source"] = images.Count - 1 });
            return textures.Count - 1;
        }

        /// <summary>
        /// VEC2, VEC3 and VEC4 yield their last digit, and SCALAR yields 1.
        /// </summary>
        private static int Components(string type) => type == "SCALAR" ? 1 : type[3] - '0';

        /// <summary>The GLB bytes under the given four-character magic.</summary>
        public byte[] Build(string magic = "glTF")
        {
            var json = Encoding.UTF8.GetBytes(Json.ToString(Newtonsoft.Json.Formatting.None));
            // Chunk lengths are rounded up to a multiple of four, so 101 bytes become 104. The
            // JSON is padded with spaces and the BIN with zeros.
            var jsonLength = (json.Length + 3) / 4 * 4;
            var bin = _bin.ToArray();
            var binLength = (bin.Length + 3) / 4 * 4;
            var glb = new MemoryStream();
            var writer = new BinaryWriter(glb);
            writer.Write(Encoding.ASCII.GetBytes(magic));
            writer.Write(2u);
            // The total length is the 12-byte header plus two 8-byte chunk headers plus both
            // padded chunks; BinaryWriter writes these integers little-endian.
            writer.Write((uint)(12 + 8 + jsonLength + 8 + binLength));
            writer.Write((uint)jsonLength);
            // This is the JSON chunk type, and 0x004E4942 further down is the BIN chunk type.
            writer.Write(0x4E4F534Au);
            writer.Write(json);
            for (var i = json.Length; i < jsonLength; i++) writer.Write((byte)' ');
            writer.Write((uint)binLength);
            writer.Write(0x004E4942u);
            writer.Write(bin);
            for (var i = bin.Length; i < binLength; i++) writer.Write((byte)0);
            return glb.ToArray();
        }
    }
}
