namespace ALVERIX.SolvaZo.AssetGenerator
{
    using System;

    /// <summary>
    /// WebGL definitions for a buffer view data type.
    /// See: https://www.khronos.org/registry/webgl/specs/latest/1.0/#5.14.4
    /// </summary>
    public enum WebComponentType
    {
        /// <summary>
        /// Values are the WebGL data type constants used in accessor componentType.
        /// </summary>
        Byte = 5120,
        UnsignedByte = 5121,
        Short = 5122,
        UnsignedShort = 5123,
        UnsignedInt = 5125,
        Float = 5126,
    }
}
