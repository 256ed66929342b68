namespace ALVERIX.SolvaZo.AssetGenerator.VRMSpecification
{
    /// <summary>
    /// A glTF accessor: count elements of type (SCALAR, VEC2, ...) made of componentType values,
    /// starting byteOffset bytes into its buffer view.
    /// </summary>
    public class Accessors
    {
        public int bufferView;
        public int byteOffset;
        public int count;
        public string type;
        public int componentType;
    }

    /// <summary>
    /// A glTF buffer view: byteLength bytes from byteOffset of buffer.
    /// </summary>
    public class BufferView
    {
        public int buffer;
        public int byteOffset;
        public int byteLength;
    }
}
