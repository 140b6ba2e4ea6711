using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DorreTor.UtilAsn1Codec
{
    /// <summary>
    /// A DER buffer that is either written (every Add/Start/End appends at the end, and Location
    /// follows the end) or read (every Read/Skip moves Location past what it took).
    /// Start*/MarkFixup open an element whose length is written by the matching End*/PatchTagSize;
    /// they nest like brackets.
    /// </summary>
    public class Asn1Block
    {
        public enum BitStringReadBehavour
        {
            /// <summary>The content including its leading unused-bits byte.</summary>
            ReturnWholeBlock
        }

        private byte[] m_Data;
        private int m_Size;
        private readonly Stack<int> m_Open = new Stack<int>();

        /// <summary>
        /// Current read position; while writing, the end of the data.
        /// </summary>
        public int Location { get; set; }

        public int DataSize => m_Size;

        public Asn1Block()
        {
            m_Data = new byte[256];
        }

        public Asn1Block(byte[] data, int size)
        {
            if (data == null || size < 0 || size > data.Length)
                throw new Asn1Exception("Invalid buffer size {0}", size);
            m_Data = data;
            m_Size = size;
        }

        /// <summary>
        /// A copy of the DataSize bytes held.
        /// </summary>
        public byte[] GetBuffer() => GetBytes(0, m_Size);

        public byte[] GetBytes(int start, int length)
        {
            if (start < 0 || length < 0 || start + length > m_Size)
                throw new Asn1Exception("Range {0}+{1} is outside the data ({2} bytes)", start, length, m_Size);
            var res = new byte[length];
            Array.Copy(m_Data, start, res, 0, length);
            return res;
        }

        #region Writing

        private void Append(byte[] bytes, int offset, int count)
        {
            Reserve(count);
            Array.Copy(bytes, offset, m_Data, m_Size, count);
            m_Size += count;
            Location = m_Size;
        }

        private void Append(params byte[] bytes) => Append(bytes, 0, bytes.Length);

        private void Reserve(int count)
        {
            if (m_Size + count > m_Data.Length)
                Array.Resize(ref m_Data, Math.Max(m_Data.Length * 2, m_Size + count));
        }

        private static byte[] EncodeLength(int length)
        {
            if (length < 0x80)
                return new[] { (byte)length };
            var bytes = new List<byte>();
            for (; length > 0; length >>= 8)
                bytes.Insert(0, (byte)length);
            bytes.Insert(0, (byte)(0x80 | bytes.Count));
            return bytes.ToArray();
        }

        public void AddTaggedData(Asn1Tag tag, byte[] data, int offset, int count)
        {
            Append((byte)tag);
            Append(EncodeLength(count));
            Append(data, offset, count);
        }

        public void AddTaggedData(Asn1Tag tag, byte[] data) => AddTaggedData(tag, data, 0, data.Length);

        public void AddTaggedData(Asn1Tag tag, string text) => AddTaggedData(tag, Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Appends bytes that are already DER, such as a certificate or a name.
        /// </summary>
        public void AddData(byte[] der) => Append(der, 0, der.Length);

        public void AddOctetString(byte[] data) => AddTaggedData(Asn1Tag.OctetString, data);

        public void AddNull() => AddTaggedData(Asn1Tag.Null, new byte[0]);

        public void AddBoolean(bool value) => AddTaggedData(Asn1Tag.BOOLEAN, new[] { value ? (byte)0xFF : (byte)0 });

        public void AddOid(ObjectId oid) => oid.Encode(this);

        /// <summary>
        /// Writes the bytes as the INTEGER's content unchanged.
        /// </summary>
        public void AddInteger(byte[] raw) => AddTaggedData(Asn1Tag.Integer, raw);

        /// <summary>
        /// Shortest two's complement form, e.g. 128 as 00 80 and -1 as FF.
        /// </summary>
        public void AddInteger(long value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)value);
                value >>= 8;
            } while (!(value == 0 && (bytes[0] & 0x80) == 0) && !(value == -1 && (bytes[0] & 0x80) != 0));
            AddInteger(bytes.ToArray());
        }

        public void AddGeneralizedTime(DateTime time)
        {
            if (time.Kind == DateTimeKind.Local)
                time = time.ToUniversalTime();
            AddTaggedData(Asn1Tag.GeneralizedTime, Encoding.ASCII.GetBytes(time.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z"));
        }

        public void AddBitString(byte[] bits, int unusedBits)
        {
            var content = new byte[bits.Length + 1];
            content[0] = (byte)unusedBits;
            Array.Copy(bits, 0, content, 1, bits.Length);
            AddTaggedData(Asn1Tag.BitString, content);
        }

        /// <summary>
        /// A named-bit string: bit n of the value is bit n of the string (bit 0 is the first bit
        /// sent), for n from 0 to lastBit; trailing zero bits are dropped as DER asks.
        /// </summary>
        public void AddBitString(int value, int lastBit)
        {
            int used = 0;
            for (int n = 0; n <= lastBit && n < 32; n++)
                if ((value & (1 << n)) != 0)
                    used = n + 1;
            var bits = new byte[(used + 7) / 8];
            for (int n = 0; n < used; n++)
                if ((value & (1 << n)) != 0)
                    bits[n / 8] |= (byte)(0x80 >> (n % 8));
            AddBitString(bits, bits.Length * 8 - used);
        }

        /// <summary>
        /// Writes a tag whose length is set by PatchTagSize; see MarkFixup.
        /// </summary>
        public void AddTag(Asn1Tag tag) => Append((byte)tag, 0);

        /// <summary>
        /// Marks the element that starts here (written next by AddTag or any Add) so that
        /// PatchTagSize can make its length cover everything written after its header.
        /// </summary>
        public void MarkFixup() => m_Open.Push(m_Size);

        public void PatchTagSize()
        {
            if (m_Open.Count == 0)
                throw new Asn1Exception("No open element to close");
            int start = m_Open.Pop();
            int lengthStart = start + 1;
            int oldLengthSize = (m_Data[lengthStart] & 0x80) == 0 ? 1 : 1 + (m_Data[lengthStart] & 0x7F);
            int contentStart = lengthStart + oldLengthSize;
            var length = EncodeLength(m_Size - contentStart);
            int shift = length.Length - oldLengthSize;
            if (shift != 0)
            {
                Reserve(shift);
                Array.Copy(m_Data, contentStart, m_Data, contentStart + shift, m_Size - contentStart);
                m_Size += shift;
                Location = m_Size;
            }
            Array.Copy(length, 0, m_Data, lengthStart, length.Length);
        }

        public void StartSequence() => StartExplicit(Asn1Tag.Sequence);

        public void EndSequence() => PatchTagSize();

        public void StartExplicit(Asn1Tag tag)
        {
            MarkFixup();
            AddTag(tag);
        }

        public void EndExplicit() => PatchTagSize();

        /// <summary>
        /// Marks the single element written next; EndImplicit replaces its tag.
        /// </summary>
        public void StartImplicit() => m_Open.Push(m_Size);

        public void EndImplicit(Asn1Tag tag)
        {
            if (m_Open.Count == 0)
                throw new Asn1Exception("No open element to close");
            m_Data[m_Open.Pop()] = (byte)tag;
        }

        #endregion

        #region Reading

        /// <summary>
        /// Reads the header at Location without moving: the tag, where the content starts and how
        /// long it is. Only definite lengths are accepted, and the content must lie in the data.
        /// </summary>
        private void DecodeHeader(out Asn1Tag tag, out int contentStart, out int length)
        {
            int pos = Location;
            if (pos < 0 || pos + 2 > m_Size)
                throw new Asn1Exception("Unexpected end of data at {0}", pos);
            tag = (Asn1Tag)m_Data[pos++];
            int first = m_Data[pos++];
            if (first < 0x80)
            {
                length = first;
            }
            else
            {
                int count = first & 0x7F;
                if (count == 0 || count > 4 || pos + count > m_Size)
                    throw new Asn1Exception("Invalid length encoding at {0}", Location);
                long value = 0;
                for (int i = 0; i < count; i++)
                    value = (value << 8) | m_Data[pos++];
                if (value > int.MaxValue)
                    throw new Asn1Exception("Invalid length encoding at {0}", Location);
                length = (int)value;
            }
            contentStart = pos;
            if (length > m_Size - contentStart)
                throw new Asn1Exception("Length {0} at {1} runs past the end of the data", length, Location);
        }

        private static void CheckTag(Asn1Tag expected, Asn1Tag found, int at)
        {
            if (expected != found)
                throw new Asn1Exception("Expected tag 0x{0:X2} at {1}, found 0x{2:X2}", (int)expected, at, (int)found);
        }

        /// <summary>
        /// The tag at Location, or 0 at the end of the data.
        /// </summary>
        public Asn1Tag PeekTag() => Location < m_Size ? (Asn1Tag)m_Data[Location] : 0;

        /// <summary>
        /// Moves past the whole element at Location; start and length give its content.
        /// </summary>
        public void DecodeNext(out Asn1Tag tag, out int start, out int length)
        {
            DecodeHeader(out tag, out start, out length);
            Location = start + length;
        }

        public void Skip() => DecodeNext(out _, out _, out _);

        public void Get(Asn1Tag tag, out int start, out int length)
        {
            int at = Location;
            DecodeNext(out var found, out start, out length);
            CheckTag(tag, found, at);
        }

        /// <summary>
        /// Moves into the element at Location (to its content) and returns its tag.
        /// </summary>
        public Asn1Tag SkipTag()
        {
            DecodeHeader(out var tag, out int start, out _);
            Location = start;
            return tag;
        }

        public void SkipTag(Asn1Tag tag) => SkipTag(tag, out _);

        internal void SkipTag(Asn1Tag tag, out int length)
        {
            DecodeHeader(out var found, out int start, out length);
            CheckTag(tag, found, Location);
            Location = start;
        }

        /// <summary>
        /// The content of the element at Location, which must carry the given tag.
        /// </summary>
        public byte[] Read(Asn1Tag tag)
        {
            Get(tag, out int start, out int length);
            return GetBytes(start, length);
        }

        /// <summary>
        /// The whole element at Location, header included.
        /// </summary>
        public byte[] ReadWithTag(Asn1Tag tag)
        {
            int at = Location;
            Get(tag, out _, out _);
            return GetBytes(at, Location - at);
        }

        public byte[] ReadOctetString() => Read(Asn1Tag.OctetString);

        public string ReadAsString(Asn1Tag tag) => Encoding.UTF8.GetString(Read(tag));

        public bool ReadBoolean()
        {
            var content = Read(Asn1Tag.BOOLEAN);
            if (content.Length != 1)
                throw new Asn1Exception("Invalid BOOLEAN length {0}", content.Length);
            return content[0] != 0;
        }

        public long ReadInteger()
        {
            var content = Read(Asn1Tag.Integer);
            if (content.Length == 0 || content.Length > 8)
                throw new Asn1Exception("INTEGER of {0} bytes does not fit a long", content.Length);
            long value = (sbyte)content[0];
            for (int i = 1; i < content.Length; i++)
                value = (value << 8) | content[i];
            return value;
        }

        public ObjectId ReadOid()
        {
            var oid = new ObjectId();
            oid.Decode(this);
            return oid;
        }

        public DateTime ReadGeneralTime()
        {
            var text = Encoding.ASCII.GetString(Read(Asn1Tag.GeneralizedTime));
            if (DateTime.TryParseExact(text, new[] { "yyyyMMddHHmmss'Z'", "yyyyMMddHHmmss.FFFFFFF'Z'" }, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time))
                return time;
            throw new Asn1Exception("Invalid GeneralizedTime '{0}'", text);
        }

        /// <summary>
        /// A named-bit string as a value where bit n of the string is bit n of the result.
        /// </summary>
        public int ReadBitString()
        {
            var content = Read(Asn1Tag.BitString);
            if (content.Length == 0)
                throw new Asn1Exception("Invalid BIT STRING");
            int value = 0;
            for (int n = 0; n < (content.Length - 1) * 8 && n < 32; n++)
                if ((content[1 + n / 8] & (0x80 >> (n % 8))) != 0)
                    value |= 1 << n;
            return value;
        }

        public byte[] ReadBitString(BitStringReadBehavour behaviour) => Read(Asn1Tag.BitString);

        #endregion
    }
}
