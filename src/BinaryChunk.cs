using System.IO;

namespace ALVERIX.SolvaZo.AssetGenerator
{
	/// <summary>
	/// Class that represents the BIN portion of the GLB
	/// </summary>
	public class BinaryChunk : Chunk
	{
		public byte[] binaryData { get; private set; }

		public BinaryChunk(BinaryReader reader, uint length) : base(reader, length) { }

		internal override void ReadData(byte[] BinaryData)
		{
			binaryData = BinaryData;
		}
	}
}
