namespace DorreTor.UtilAsn1Codec
{
    /// <summary>
    /// A value that writes itself to and reads itself from a DER block at the block's location.
    /// </summary>
    public interface IAsn1Serializable
    {
        void Encode(Asn1Block buf);
        void Decode(Asn1Block buf);
    }
}
