/*
 * Holds an OBJECT IDENTIFIER as an array of arcs, parsed from dotted text or decoded from DER at
 * the block's Location. Encode merges the first two arcs into one value and writes every arc in
 * base-128 groups, high group first, with the top bit set on all but the last; Decode reverses
 * this.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorreTor.UtilAsn1Codec
{
    /// <summary>
    /// An OBJECT IDENTIFIER held as its arcs. The named identifiers are new instances on every
    /// read, so decoding into one never changes another.
    /// </summary>
    public class ObjectId : IAsn1Serializable
    {
        private int[] m_Arcs = new int[0];

        public static ObjectId Sha1 => new ObjectId("1.3.14.3.2.26");
        public static ObjectId Sha256 => new ObjectId("2.16.840.1.101.3.4.2.1");
        public static ObjectId RsaWithSha1 => new ObjectId("1.2.840.113549.1.1.5");
        public static ObjectId RsaWithSha256 => new ObjectId("1.2.840.113549.1.1.11");
        public static ObjectId RsaWithSha512 => new ObjectId("1.2.840.113549.1.1.13");
        public static ObjectId OcspBasic => new ObjectId("1.3.6.1.5.5.7.48.1.1");

        public ObjectId()
        {
        }

        public ObjectId(int[] arcs)
        {
            if (arcs == null || arcs.Length < 2 || arcs[0] > 2 || arcs.Any(a => a < 0))
                throw new Asn1Exception("Invalid object identifier");
            // Cloned so later changes to the caller's array do not reach this identifier.
            m_Arcs = (int[])arcs.Clone();
        }

        public ObjectId(string dotted) : this(ParseDotted(dotted))
        {
        }

        private static int[] ParseDotted(string dotted)
        {
            try
            {
                return dotted.Split('.').Select(int.Parse).ToArray();
            }
            catch (Exception)
            {
                throw new Asn1Exception("Invalid object identifier: {0}", dotted);
            }
        }

        public void Encode(Asn1Block buf)
        {
            var content = new List<byte>();
            // Long keeps the merged value from overflowing; e.g. 1.3 gives 43 and 2.16 gives 96.
            AddArc(content, m_Arcs[0] * 40L + m_Arcs[1]);
            for (int i = 2; i < m_Arcs.Length; i++)
                AddArc(content, m_Arcs[i]);
            buf.AddTaggedData(Asn1Tag.OID, content.ToArray());
        }

        private static void AddArc(List<byte> content, long arc)
        {
            var groups = new Stack<byte>();
            // The low seven bits are pushed first so they come out last, without the continuation
            // bit; e.g. 840 pushes 0x48, then 0x86, giving 86 48.
            groups.Push((byte)(arc & 0x7F));
            for (arc >>= 7; arc > 0; arc >>= 7)
                groups.Push((byte)(0x80 | (arc & 0x7F)));
            content.AddRange(groups);
        }

        public void Decode(Asn1Block buf)
        {
            var content = buf.Read(Asn1Tag.OID);
            var arcs = new List<int>();
            long value = 0;
            for (int i = 0; i < content.Length; i++)
            {
                value = (value << 7) | (content[i] & 0x7FL);
                // The bound leaves room for the merged first value, which has up to 80 taken off
                // before it is stored.
                if (value > int.MaxValue + 80L)
                    throw new Asn1Exception("Object identifier arc too large");
                if ((content[i] & 0x80) != 0)
                    continue;
                if (arcs.Count == 0)
                {
                    // Values below 80 split into value/40 and the rest; from 80 up the first arc
                    // is 2, e.g. 96 gives 2.16.
                    int first = value < 80 ? (int)(value / 40) : 2;
                    arcs.Add(first);
                    value -= first * 40;
                }
                arcs.Add((int)value);
                value = 0;
            }
            // Refuses fewer than two arcs, which covers empty content, and a last byte whose
            // continuation bit is still set.
            if (arcs.Count < 2 || (content[content.Length - 1] & 0x80) != 0)
                throw new Asn1Exception("Invalid object identifier encoding");
            m_Arcs = arcs.ToArray();
        }

        public override bool Equals(object obj) => obj is ObjectId other && m_Arcs.SequenceEqual(other.m_Arcs);

        public override int GetHashCode() => ToString().GetHashCode();

        public override string ToString() => string.Join(".", m_Arcs);
    }
}
