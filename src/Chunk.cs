using System.IO;

namespace ALVERIX.SolvaZo.AssetGenerator
{
	/// <summary>
	/// Base class for JSON and BIN portions of the GLB
	/// </summary>
	public abstract class Chunk
	{
		public virtual bool ReadSucceed { get; internal set; }

		/// <summary>
		/// Chunk type tags from the GLB chunk header.
		/// </summary>
		private const uint TYPE_JSON = 0x4E4F534A; //JSON in ASCII as a little-endian uint
		private const uint TYPE_BIN = 0x004E4942; //BIN in ASCII as a little-endian uint

		internal byte[] BaseBinaryData { get; private set; }

		/// <summary>
		/// Reads exactly length bytes and hands them to the subclass; a short stream yields fewer
		/// bytes.
		/// </summary>
		internal Chunk(BinaryReader reader, uint length)
		{
			ReadSucceed = true;
			// Chunk lengths above int.MaxValue wrap to a negative count in this cast.
			BaseBinaryData = reader.ReadBytes((int)length);
			ReadData(BaseBinaryData);
		}

		internal abstract void ReadData(byte[] BinaryData);

		public static Chunk Generate(BinaryReader reader)
		{
			// Each chunk header is a length then a type, both little-endian uints, and the payload
			// follows.
			uint length = reader.ReadUInt32();
			uint type = reader.ReadUInt32();

			if (type == TYPE_BIN)
				return new BinaryChunk(reader, length);
			else if (type == TYPE_JSON)
				return new JSONChunk(reader, length);
			// Unknown chunk types stop parsing, since their length cannot be trusted to skip.
			throw new System.Exception($"No such chunk type {type}");
		}
	}
}
