namespace ALVERIX.SolvaZo.AssetGenerator
{
    /// <summary>
    /// The format version that an HEO file states in its header, compared with the named versions
    /// whose fields come and go. Unused is given to the readers fed from glTF JSON.
    /// </summary>
    public readonly struct HEOVersion
    {
        public static readonly HEOVersion Unused = new HEOVersion(0);
        public static readonly HEOVersion Version32 = new HEOVersion(32);
        public static readonly HEOVersion Version33 = new HEOVersion(33);
        public static readonly HEOVersion Version34 = new HEOVersion(34);
        public static readonly HEOVersion Version36 = new HEOVersion(36);
        public static readonly HEOVersion Version38 = new HEOVersion(38);
        public static readonly HEOVersion Version39 = new HEOVersion(39);
        public static readonly HEOVersion Version40 = new HEOVersion(40);
        public static readonly HEOVersion Version41 = new HEOVersion(41);
        public static readonly HEOVersion Version42 = new HEOVersion(42);
        public static readonly HEOVersion Version43 = new HEOVersion(43);

        private readonly int _value;

        public HEOVersion(int value)
        {
            _value = value;
        }

        public static bool operator <(HEOVersion left, HEOVersion right) => left._value < right._value;

        public static bool operator >(HEOVersion left, HEOVersion right) => left._value > right._value;

        public override string ToString() => _value.ToString();
    }
}
