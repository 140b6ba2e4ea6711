/*
 * Holds the digest of the message to be time-stamped and the identifier of the algorithm that
 * produced it, and writes or reads them as a sequence made of an algorithm sequence and an octet
 * string. Callers either build an instance from a precomputed hash, or create an empty one and
 * fill it with Decode, as TsaRequest and TsaSignedData do.
 */
using LogManager;
using DorreTor.UtilAsn1Codec;
using static AlgorithmManagerLayer.AlgorithmManager;

namespace DorreTor.TsaBase
{
  public class TsaMessageImprint : IAsn1Serializable
  {
    /// <summary>
    /// Constructors that take no OID keep this default from AlgorithmManager.
    /// </summary>
    ObjectId m_AlgorithmId = NewGeneratedRequiredAlgorithmObjectId;
    byte[] m_HashedMessage;

    public TsaMessageImprint()
    {

    }

    public TsaMessageImprint(byte[] hashedMessage)
    {
      m_HashedMessage = hashedMessage;
      // Logs the default algorithm, which this constructor leaves in place.
      LoggerFormat.StoreLogs($"AlgorithmManager.RequiredAlgorithmObjectId: {m_AlgorithmId}", LogLevel.DEBUG);
    }

    public TsaMessageImprint(byte[] hashedMessage, int[] oidArray)
    {
      m_HashedMessage = hashedMessage;
      m_AlgorithmId = new ObjectId(oidArray);
    }

    public ObjectId AlgorithmId {
      get => m_AlgorithmId;
      set=>m_AlgorithmId = value;
    }

    public byte[] HashedMessage {
      get => m_HashedMessage;
      set => m_HashedMessage = value;
    }

    #region IAsn1Serializable Members

    public void Decode(Asn1Block buf)
    {
      var imprintSeq = new Asn1SequenceDecoder(buf);
      // The algorithm identifier is a sequence nested inside the imprint sequence. Only its OID is
      // read before its decoder is closed.
      var algorithmSeq = new Asn1SequenceDecoder(buf);
      m_AlgorithmId = buf.ReadOid();
      algorithmSeq.End();
      m_HashedMessage = buf.ReadOctetString();
      imprintSeq.End();
    }

    public void Encode(Asn1Block buf)
    {
      buf.StartSequence();
      // Only the OID goes into the algorithm sequence; no parameters are written.
      buf.StartSequence();
      buf.AddOid(m_AlgorithmId);
      buf.EndSequence();
      buf.AddOctetString(m_HashedMessage);
      buf.EndSequence();
    }

    #endregion
  }
}
