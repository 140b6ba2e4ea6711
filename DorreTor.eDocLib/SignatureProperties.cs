namespace DorreTor.eDocLib
{
    /// <summary>
    /// Kind of a signature; General is a plain signature with no commitment type.
    /// </summary>
    public enum SignatureType
    {
        General
    }

    /// <summary>
    /// Properties of a new signature beyond its certificates.
    /// </summary>
    public class SignatureProperties
    {
        public SignatureProperties(SignatureType type)
        {
            Type = type;
        }

        public SignatureType Type { get; }
    }
}
