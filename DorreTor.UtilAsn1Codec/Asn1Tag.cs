/*
 * Names the one-byte identifiers that Asn1Block writes and checks; 0xA0 to 0xA2 are constructed
 * context-specific tags 0 to 2.
 */
namespace DorreTor.UtilAsn1Codec
{
    /// <summary>
    /// Single-byte DER identifiers.
    /// </summary>
    public enum Asn1Tag
    {
        BOOLEAN = 0x01,
        Integer = 0x02,
        BitString = 0x03,
        OctetString = 0x04,
        Null = 0x05,
        OID = 0x06,
        Enumerated = 0x0A,
        Utf8String = 0x0C,
        GeneralizedTime = 0x18,
        Sequence = 0x30,
        Set = 0x31,
        Cons0 = 0xA0,
        Cons1 = 0xA1,
        Cons2 = 0xA2
    }
}
