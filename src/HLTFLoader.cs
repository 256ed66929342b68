using System;
using System.IO;
using System.Text;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    /// <summary>
    /// Reads what follows the four header characters of an HRM./HLTF file: a GLB container (version,
    /// total length, JSON and BIN chunks) under another magic.
    /// </summary>
    public class HLTFLoader
    {
        private readonly BinaryReader _reader;
        private byte[] _data;

        public HLTFLoader(BinaryReader reader)
        {
            _reader = reader;
        }

        /// <summary>
        /// Reads the rest of the file; false when it holds no JSON chunk that parses as a JSON object.
        /// </summary>
        public bool ReadJson()
        {
            var rest = _reader.ReadBytes((int)(_reader.BaseStream.Length - _reader.BaseStream.Position));
            _data = new byte[rest.Length + 4];
            Encoding.ASCII.GetBytes("glTF").CopyTo(_data, 0);
            rest.CopyTo(_data, 4);
            try
            {
                return new VRMParserCore(new MemoryStream(_data)).GetJSONChunk() != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The GLB bytes, with the "glTF" magic in front.
        /// </summary>
        public byte[] GetData()
        {
            return _data;
        }
    }
}
