using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    /// <summary>
    /// The textures that materials refer to by index: an HEO scene's texture list, or the images
    /// of a glTF file's "textures".
    /// </summary>
    public class HEOTextureListReader
    {
        private readonly List<Texture2D> _textures = new List<Texture2D>();

        public List<Texture2D> Textures => _textures;

        /// <summary>
        /// [texture リスト]
        /// 1. 個数: int32
        /// 2. ファイル名: utf8 string, the image lying in tex/ beside the scene file
        /// </summary>
        public void Read(BinaryReader reader, string directory)
        {
            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                var texName = reader.ReadNullTerminatedString();
                _textures.Add(BinaryHelper.GetTexture(Path.Combine(directory, "tex", texName)));
            }
        }

        /// <summary>
        /// One texture per glTF texture, in order, decoded from the buffer view of its source image.
        /// </summary>
        public void ReadVRM(VRMChunk chunk, VRMParserCore core)
        {
            foreach (var texture in chunk.textures)
            {
                var image = chunk.images[texture.source];
                var tex = new Texture2D(2, 2) { name = image.name };
                tex.LoadImage(core.GetBytesWithBufferView(image.bufferView));
                _textures.Add(tex);
            }
        }

        public Texture2D GetTexture(int index)
        {
            return _textures[index];
        }
    }
}
