namespace DorreTor.UtilAsn1Codec
{
    /// <summary>
    /// Enters a constructed element (a SEQUENCE unless another tag is given) and remembers where
    /// it ends; End() moves past whatever of the element the caller did not read.
    /// </summary>
    public class Asn1SequenceDecoder
    {
        private readonly Asn1Block m_Block;

        public int EndLocation { get; }

        public Asn1SequenceDecoder(Asn1Block buf, Asn1Tag tag = Asn1Tag.Sequence)
        {
            m_Block = buf;
            buf.SkipTag(tag, out int length);
            EndLocation = buf.Location + length;
        }

        public void End()
        {
            if (m_Block.Location > EndLocation)
                throw new Asn1Exception("Read past the end of the element ending at {0}", EndLocation);
            m_Block.Location = EndLocation;
        }
    }
}
