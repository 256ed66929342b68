/*
 * Four unsigned 16-bit components in a plain holder with no conversions.
 */
namespace ALVERIX.SolvaZo.AssetGenerator
{
	public struct Vector4UShort
	{
		public ushort x;
		public ushort y;
		public ushort z;
		public ushort w;
	}
}
