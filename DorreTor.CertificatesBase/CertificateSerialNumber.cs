/*
 * Holds a certificate serial number as a byte array that can come from a hex string, from raw
 * bytes or from an ASN.1 INTEGER, and turns it back into hex text or an INTEGER. GetBytes and the
 * byte-array constructor share the caller's array rather than copying it, so changes to that array
 * show through.
 */
using DorreTor.UtilAsn1Codec;

namespace DorreTor.CertificatesBase
{
    public class CertificateSerialNumber : IAsn1Serializable
    {
        private byte[] m_RawData;

        public byte[] GetBytes()
        {
            return m_RawData;
        }

        public CertificateSerialNumber()
        {
        }

        public CertificateSerialNumber(string hexEncoding)
        {
            ParseHex(hexEncoding);
        }

        /// <summary>
        /// Turns a value from 0 to 15 into one digit: 0-9 become '0'-'9' and 10-15 become 'A'-'F',
        /// so 11 gives 'A' + 1 = 'B'.
        /// </summary>
        private char HexDigit(int a)
        {
            if (a < 0xA)
            {
                return (char)('0' + a);
            }
            else
            {
                return (char)('A' + a - 0xA);
            }
        }

        /// <summary>
        /// Accepts upper- and lower-case letters; any other character throws Asn1Exception naming
        /// it.
        /// </summary>
        private int HexDigit(char c)
        {
            if (c >= '0' && c <= '9')
            {
                return c - '0';
            }
            else if (c >= 'A' && c <= 'F')
            {
                return c - 'A' + 0xA;
            }
            else if (c >= 'a' && c <= 'f')
            {
                return c - 'a' + 0xA;
            }
            else
            {
                throw new Asn1Exception("Error parsing a hex string: {0} is not a valid hexadecimal digit", c);
            }
        }

        private void ParseHex(string src)
        {
            // Spaces are stripped first, then each pair of characters forms one byte, high digit
            // first: "0a 1F" becomes {0x0A, 0x1F}.
            src = src.Replace(" ", "");
            m_RawData = new byte[src.Length / 2];
            int pos = 0;
            for (int i = 0; i < m_RawData.Length; i++)
            {
                m_RawData[i] = (byte)(HexDigit(src[pos]) * 0x10 + HexDigit(src[pos + 1]));
                pos += 2;
            }
        }

        public CertificateSerialNumber(byte[] rawData)
        {
            m_RawData = rawData;
        }

        public override string ToString()
        {
            var res = new char[m_RawData.Length * 2];
            int pos = 0;
            foreach (var i in m_RawData)
            {
                // Each byte gives two characters, high nibble then low nibble: 0x3C looks up index
                // 3 and then index 12.
                res[pos++] = Asn1Util.HEX_DIGITS[i >> 4];
                res[pos++] = Asn1Util.HEX_DIGITS[i & 0xF];
            }
            return new string(res);
        }

        public void Encode(Asn1Block buf)
        {
            buf.AddInteger(m_RawData);
        }

        public void Decode(Asn1Block buf)
        {
            m_RawData = buf.Read(Asn1Tag.Integer);
        }
    }
}
