using System.Text;

namespace DorreTor.UtilAsn1Codec
{
    public static class Asn1Util
    {
        public static readonly char[] HEX_DIGITS = "0123456789ABCDEF".ToCharArray();

        /// <summary>
        /// Upper-case hex, two digits a byte. Formatted output puts a space between bytes and
        /// starts a new line every 16 bytes; unformatted output has no separators.
        /// </summary>
        public static string BytesToString(byte[] bytes, bool formatted = true)
        {
            if (bytes == null)
                return string.Empty;
            var res = new StringBuilder(bytes.Length * 3);
            for (int i = 0; i < bytes.Length; i++)
            {
                if (formatted && i > 0)
                    res.Append(i % 16 == 0 ? "\r\n" : " ");
                res.Append(HEX_DIGITS[bytes[i] >> 4]).Append(HEX_DIGITS[bytes[i] & 0xF]);
            }
            return res.ToString();
        }
    }
}
