namespace ALVERIX.SolvaZo.VRM
{
    /// <summary>
    /// One glTF mesh primitive, as far as the merged mesh reader needs it.
    /// </summary>
    public class PrimitiveChunk
    {
        public AttributeChunk attributes;
    }

    /// <summary>
    /// Accessor indices of a primitive's vertex attributes; -1 marks an absent attribute.
    /// </summary>
    public class AttributeChunk
    {
        public int POSITION = -1;
        public int NORMAL = -1;
        public int COLOR_0 = -1;
        public int JOINTS_0 = -1;
        public int WEIGHTS_0 = -1;
    }
}
